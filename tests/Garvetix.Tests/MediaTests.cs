using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Garvetix.Gui;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>
	/// The jobs that leave the program's window: screenshots, GIFs and mods saved through the system's save
	/// dialog (Windows Forms, shown here under Xvfb), a mod installed through its open dialog, and the restart
	/// hotkey (which starts the program again and ends this process). Each runs in a process of its own: this test assembly, started
	/// with <see cref="Switch"/> (see Program.cs).
	/// </summary>
	public class MediaTests
	{
		internal const string Switch = "--hud-process";

		[Fact]
		public void ScreenshotsAndGifsAreSavedWhereTheSaveDialogSays()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "garvetix-media-" + Guid.NewGuid().ToString("N"))).FullName;
			try
			{
				// A home of its own: the save dialog starts in the folder it last saved to, kept in the home's settings.
				string home = Directory.CreateDirectory(Path.Combine(folder, "home")).FullName;
				var (code, output) = RunProcess("env", "HOME=" + home, "xvfb-run", "-a", "-s", "-screen 0 1280x1024x24", "mono", Self, "--nosteam", Switch, "media", folder);
				Assert.True(code == 0, output);
				foreach (var name in new[] { "exterior", "interior", "blueprints" })
					Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(folder, name + ".png")).Take(4));
				// The screenshot taken after JPEG was chosen in the Settings dialog is a JPEG.
				Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, File.ReadAllBytes(Path.Combine(folder, "screen.jpg")).Take(3));
				Assert.Equal("GIF89a", new string(File.ReadAllBytes(Path.Combine(folder, "capture.gif")).Take(6).Select(b => (char)b).ToArray()));
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void AModIsInstalledFromAZipThroughTheOpenDialog() => Scenario("modzip");

		[Fact]
		public void AModIsSavedAsAZipThroughTheSaveDialogWithNoDesktopFolder() => Scenario("modpackage", folder =>
		{
			ZipFile.ExtractToDirectory(Path.Combine(folder, "Packed.zip"), Path.Combine(folder, "unzipped"));
			Assert.Equal(new[] { "mod.rules" }, Directory.GetFileSystemEntries(Path.Combine(folder, "unzipped")).Select(Path.GetFileName));
		});

		// The loaded layer, saved again, is the layer first saved.
		[Fact]
		public void AParticleLayerSavedInTheEditorLoadsBackAsItWasSaved() => Scenario("particlelayer", folder =>
			Assert.Equal(File.ReadAllText(Path.Combine(folder, "layer.rules")), File.ReadAllText(Path.Combine(folder, "again.rules"))));

		/// <summary>
		/// Runs the scenario in a process of its own under Xvfb with a folder of its own, then the check on the folder. The
		/// process has a home of its own, with no Desktop folder: the system's dialogs start in the folder they last used,
		/// kept in the home's settings.
		/// </summary>
		static void Scenario(string name, Action<string>? check = null)
		{
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "garvetix-media-" + Guid.NewGuid().ToString("N"))).FullName;
			try
			{
				string home = Directory.CreateDirectory(Path.Combine(folder, "home")).FullName;
				var (code, output) = RunProcess("env", "HOME=" + home, "xvfb-run", "-a", "-s", "-screen 0 1280x1024x24", "mono", Self, "--nosteam", Switch, name, folder);
				Assert.True(code == 0, output);
				check?.Invoke(folder);
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void TheRestartHotkeyStartsTheProgramAgain()
		{
			string marker = Path.Combine(Path.GetTempPath(), "garvetix-restart-" + Guid.NewGuid().ToString("N"));
			try
			{
				var (code, output) = RunProcess("mono", Self, "--nosteam", Switch, "restart", marker);
				// The first process is ended by the program once it has started the second.
				Assert.True(code != 0 || output.Contains("restarting"), output);
				var end = DateTime.UtcNow + TimeSpan.FromSeconds(60);
				while (!(File.Exists(marker) && File.ReadAllText(marker).Contains("restarted")) && DateTime.UtcNow < end)
					Thread.Sleep(100);
				Assert.Equal("restarted with --nosteam --hud-process restart " + marker, File.ReadAllText(marker));
			}
			finally
			{
				File.Delete(marker);
			}
		}

		static string Self => new Uri(typeof(MediaTests).Assembly.CodeBase!).LocalPath;

		static (int Code, string Output) RunProcess(string file, params string[] args)
		{
			var info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = TestApp.Root,
			};
			using var process = Process.Start(info)!;
			var error = process.StandardError.ReadToEndAsync();
			string output = process.StandardOutput.ReadToEnd();
			Assert.True(process.WaitForExit(180_000));
			return (process.ExitCode, output + error.Result);
		}

		/// <summary>In the process started with <see cref="Switch"/>: runs the scenario its arguments name.</summary>
		internal static int Run(string[] args)
		{
			try
			{
				if (args[2] == "restart")
					return Restart(args[3]);
				if (args[2] == "modzip")
					return ModZip(args[3]);
				if (args[2] == "modpackage")
					return ModPackage(args[3]);
				if (args[2] == "particlelayer")
					return ParticleLayer(args[3]);
				return Media(args[3]);
			}
			catch (Exception ex)
			{
				Console.WriteLine("failed " + ex);
				return 1;
			}
		}

		/// <summary>
		/// The first process presses the restart keys in a started program; the second (its restart, with the same
		/// command line) writes the marker file.
		/// </summary>
		static int Restart(string marker)
		{
			if (File.Exists(marker))
			{
				File.WriteAllText(marker, "restarted with " + string.Join(" ", Environment.GetCommandLineArgs().Skip(1)));
				return 0;
			}
			File.WriteAllText(marker, "");
			using var game = new GameFixture();
			Console.WriteLine("restarting");
			Console.Out.Flush();
			Press(game, ViKey.Shift, ViKey.Grave, ViKey.Escape);
			game.WaitForExit(TimeSpan.FromSeconds(60));
			// Main starts the program again and ends this process; reaching here means it did not.
			return 2;
		}

		/// <summary>
		/// A play-tested ship's exterior, interior and blueprint screenshots from the ship card's menu, the
		/// screenshot hotkey (with JPEG chosen as the screenshots' format in the Settings dialog's Misc tab) and the GIF
		/// hotkey; each save dialog is answered with a file of the folder.
		/// </summary>
		static int Media(string folder)
		{
			using var game = new GameFixture();
			Hud.PlayTest(game, "Gunboat");
			SaveAs(game, Path.Combine(folder, "exterior.png"), () => ClickScreenshotItem(game, "Hud/ScreenshotExterior"));
			SaveAs(game, Path.Combine(folder, "interior.png"), () => ClickScreenshotItem(game, "Hud/ScreenshotInterior"));
			SaveAs(game, Path.Combine(folder, "blueprints.png"), () => ClickScreenshotItem(game, "Hud/ScreenshotBlueprints"));
			SettingsEffectsTests.ChangeInGame(game, "Misc", () => SettingsEffectsTests.Pick("Settings/Misc/ScreenshotFormatTip", "Settings/Misc/Jpeg"));
			SaveAs(game, Path.Combine(folder, "screen.jpg"), () => Press(game, ViKey.Control, ViKey.Alt, ViKey.C));
			// With the recorder on (its setting), the last seconds are kept; the hotkey saves them.
			game.Run(() => Settings.EnableGifRecorder = true);
			game.Frames(30);
			SaveAs(game, Path.Combine(folder, "capture.gif"), () => Press(game, ViKey.Control, ViKey.Alt, ViKey.G));
			return 0;
		}

		/// <summary>Title, Mods, Install from Zip: the zip chosen in the open dialog is installed and listed.</summary>
		static int ModZip(string folder)
		{
			string mod = Directory.CreateDirectory(Path.Combine(folder, "Zipped")).FullName;
			File.WriteAllText(Path.Combine(mod, "mod.rules"), "ID = \"tester.zipped\"; Name = Zipped; Author = Tester; Description = \"A mod.\";");
			ZipFile.CreateFromDirectory(mod, Path.Combine(folder, "Zipped.zip"));
			using var game = new GameFixture();
			game.Run(() => (App.Director.PeekState() as OneButtonDialog)?.Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TitleScreen);
			game.Run(() => Assert.True(TestWidgets.FindButton(((TitleScreen)App.Director.PeekState()!).RootWidget, "TitleScreen/Mods").PerformClick()));
			game.WaitFor(() => App.Director.PeekState() is ModsDialog);
			Choose(Path.Combine(folder, "Zipped.zip"), () => game.Run(() => Assert.True(TestWidgets.FindButton(((ModsDialog)App.Director.PeekState()!).RootWidget, "Mods/InstallMod").PerformClick())));
			game.WaitFor(() => App.Director.PeekState() is OneButtonDialog d && d.Message == Localization.Strings.GetText("Mods/ModInstalled"));
			Assert.True(File.Exists(Paths.UserModsFolder / "Zipped" / "mod.rules"));
			game.Run(() => ((OneButtonDialog)App.Director.PeekState()!).Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() is ModsDialog m && m.RootWidget.Descendants.OfType<ListItem>().Any(i => i.Text.Contains("Zipped")));
			return 0;
		}

		/// <summary>Title, Mods, a user's mod's menu, Save as Zip: the mod's folder is saved as the zip the save dialog names.</summary>
		static int ModPackage(string folder)
		{
			using var game = new GameFixture(Array.Empty<string>(), user =>
				File.WriteAllText(Directory.CreateDirectory(Path.Combine(user, "Mods", "Packed")).FullName + "/mod.rules", "ID = \"tester.packed\"; Name = Packed; Author = Tester; Description = \"A mod.\";"));
			game.Run(() => (App.Director.PeekState() as OneButtonDialog)?.Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TitleScreen);
			game.Run(() => Assert.True(TestWidgets.FindButton(((TitleScreen)App.Director.PeekState()!).RootWidget, "TitleScreen/Mods").PerformClick()));
			game.WaitFor(() => App.Director.PeekState() is ModsDialog);
			var dialog = game.Run(() => (ModsDialog)App.Director.PeekState()!);
			game.Run(() => Assert.True(dialog.RootWidget.Descendants.OfType<ListItem>().Single(i => i.Text.Contains("Packed")).ParentWidget!.PerformAltClick(Input.Inputs.General.UIAltClick)));
			Choose(Path.Combine(folder, "Packed.zip"), () => game.Run(() => Assert.True(dialog.DropTargets.OfType<ContextMenu>().Single(m => m.IsShown).Descendants.OfType<MenuItem>()
				.Single(i => i.TextProvider is Localization.KeyString { Key: "Mods/CreatePackage" }).PerformClick())));
			game.WaitFor(() => App.Director.PeekState() is OneButtonDialog d && d.Message == Localization.Strings.GetText("Mods/CreatePackageSuccessful"));
			return 0;
		}

		/// <summary>
		/// Developer mode, Editors, Particle Effect: File, Save Current Layer As, then Layers, Load of that file, and the
		/// loaded layer (chosen in Layers) saved again.
		/// </summary>
		static int ParticleLayer(string folder)
		{
			using var game = new GameFixture(new[] { "--devmode" });
			game.Run(() => (App.Director.PeekState() as OneButtonDialog)?.Button.PerformClick());
			game.Run(() => DevToolsTests.ClickMenu(App.Dev.MenuBar, "Editors", "Particle Effect"));
			game.WaitFor(() => App.Director.PeekState() is Editors.ParticleEffectEditor);
			game.Frames(2);
			var editor = Editors.ParticleEffectEditor.Instance.RootWidget;
			Choose(Path.Combine(folder, "layer.rules"), () => game.Run(() => DevToolsTests.ClickMenu(editor, "File", "Save Current Layer As")));
			game.WaitFor(() => File.Exists(Path.Combine(folder, "layer.rules")));
			Choose(Path.Combine(folder, "layer.rules"), () => game.Run(() => DevToolsTests.ClickMenu(editor, "Layers", "Load")));
			game.WaitFor(() => editor.Descendants.OfType<MenuToggleItem>().Any(i => i.Text == "layer") || App.Director.PeekState() is OneButtonDialog);
			Assert.Null(game.Run(() => (App.Director.PeekState() as OneButtonDialog)?.Message));
			game.Run(() => DevToolsTests.ClickMenu(editor, "Layers", "layer"));
			game.Frames(2);
			Choose(Path.Combine(folder, "again.rules"), () => game.Run(() => DevToolsTests.ClickMenu(editor, "File", "Save Current Layer As")));
			game.WaitFor(() => File.Exists(Path.Combine(folder, "again.rules")));
			return 0;
		}

		static void ClickScreenshotItem(GameFixture game, string key) => game.Run(() =>
		{
			var card = Hud.Root.Gui.ShipGui.ShipsCard;
			Assert.True(card.Menu.PerformClick());
			Assert.True(card.ScreenshotMenu.PerformClick());
			Assert.True(TestWidgets.FindButton(card.ScreenshotMenu.MenuBox, key).PerformClick());
		});

		static void Press(GameFixture game, params ViKey[] keys)
		{
			game.Run(() => { foreach (var k in keys) App.Keyboard.SetKeyDown(k, true); });
			game.Frames(2);
			game.Run(() => { foreach (var k in keys) App.Keyboard.SetKeyDown(k, false); });
			game.Frames(2);
		}

		/// <summary>Does the action, which opens the save dialog, and answers the dialog with the path, as a user would.</summary>
		static void SaveAs(GameFixture game, string path, Action action)
		{
			Choose(path, action);
			game.WaitFor(() => File.Exists(path) && !SaveMediaDialog.IsDisplayed);
			Console.WriteLine("saved " + Path.GetFileName(path));
		}

		/// <summary>Does the action, which opens a save or open dialog, and answers the dialog with the path, as a user would.</summary>
		static void Choose(string path, Action action)
		{
			var answerer = new Thread(() => AnswerFileDialog(path)) { IsBackground = true };
			answerer.Start();
			action();
			Assert.True(answerer.Join(TimeSpan.FromSeconds(60)), "No file dialog came.");
		}

		/// <summary>
		/// Waits for the save or open dialog's window, types the path as its file name and clicks Save or Open (through
		/// reflection: Windows Forms is the game's reference, not the tests').
		/// </summary>
		static void AnswerFileDialog(string path)
		{
			var forms = typeof(SaveMediaDialog).Assembly.GetReferencedAssemblies().Where(a => a.Name == "System.Windows.Forms").Select(System.Reflection.Assembly.Load).Single();
			var openForms = forms.GetType("System.Windows.Forms.Application")!.GetProperty("OpenForms")!;
			var end = DateTime.UtcNow + TimeSpan.FromSeconds(60);
			while (DateTime.UtcNow < end)
			{
				Thread.Sleep(100);
				var form = ((System.Collections.IEnumerable)openForms.GetValue(null)!).Cast<object>().FirstOrDefault();
				var fileDialog = forms.GetType("System.Windows.Forms.FileDialog")!;
				var owner = form == null ? null : NonPublic(form.GetType(), "owner", form);
				// The window is answered once it is shown and has listed its folder (Mono's dialog lists it on a thread of
				// its own, which fails if the window is closed before it is done).
				if (form == null || !(bool)form.GetType().GetProperty("IsHandleCreated")!.GetValue(form)! || !(bool)form.GetType().GetProperty("Visible")!.GetValue(form)!
					|| !(NonPublic(fileDialog, "vfs", owner) is { } vfs)
					|| NonPublic(vfs.GetType(), "worker", vfs) is not Thread { IsAlive: false })
					continue;
				Action answer = () =>
				{
					var name = NonPublic(fileDialog, "fileNameComboBox", owner)!;
					name.GetType().GetProperty("Text")!.SetValue(name, path);
					var button = NonPublic(fileDialog, "openSaveButton", owner)!;
					button.GetType().GetMethod("PerformClick")!.Invoke(button, null);
				};
				try
				{
					form.GetType().GetMethod("Invoke", new[] { typeof(Delegate) })!.Invoke(form, new object[] { answer });
					return;
				}
				catch (System.Reflection.TargetInvocationException)
				{
					// The window of the last dialog, closing as it was found: the next look finds this one's.
				}
			}
		}

		static object? NonPublic(Type type, string field, object? target)
			=> target == null ? null : type.GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(target);
	}
}
