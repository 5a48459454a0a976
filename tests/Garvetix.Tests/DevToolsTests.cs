using System;
using System.IO;
using System.Linq;
using Garvetix.Backgrounds;
using Garvetix.Editors;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Textures;
using Garvetix.Gui;
using Garvetix.Ships;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>The program in developer mode (--devmode), up to its title screen, shared by the tests of its developer tools.</summary>
	public sealed class DevGameFixture : IDisposable
	{
		public GameFixture Game { get; } = new GameFixture(new[] { "--devmode" });

		public DevGameFixture()
		{
			// Without Steam the title screen first tells so; the notice is closed like any dialog.
			Game.WaitFor(() => App.Director.PeekState() is OneButtonDialog);
			Game.Run(() => ((OneButtonDialog)App.Director.PeekState()!).Button.PerformClick());
			Game.WaitFor(() => App.Director.PeekState() is TitleScreen);
		}

		public void Dispose() => Game.Dispose();
	}

	public class DevToolsTests : IClassFixture<DevGameFixture>
	{
		readonly GameFixture _game;

		public DevToolsTests(DevGameFixture fixture)
		{
			_game = fixture.Game;
		}

		/// <summary>Clicks a menu's entry as a player does: the category (and sub-category) opens, then the entry is clicked.</summary>
		internal static void ClickMenu(Widget root, params string[] path)
		{
			Widget box = root;
			foreach (string category in path.Take(path.Length - 1))
			{
				var c = box.Descendants.OfType<MenuCategory>().First(w => w.Text == category);
				c.PerformClick();
				box = c.MenuBox;
			}
			Assert.True(box.Descendants.OfType<MenuItem>().First(w => w.Text == path.Last()).PerformClick());
		}

		[Fact]
		public void TheDeveloperMenusRunTheirCommands()
		{
			_game.Run(() =>
			{
				Assert.StartsWith("Garvetix (DEVELOPER MODE, PID:", App.Window.Caption);
				// The overlay's shell knows the app, its rules and its assets.
				Assert.Same(GameApp.Instance, App.Dev.ShellVariables["gameapp"]);
				Assert.Same(GameApp.Rules, App.Dev.ShellVariables["rules"]);
				Assert.Same(GameApp.Assets, App.Dev.ShellVariables["assets"]);
				// No test game saved yet: its entry takes no click.
				Assert.False(App.Dev.MenuBar.Descendants.OfType<MenuItem>().First(w => w.Text == "Load Test Game").PerformClick());
				ClickMenu(App.Dev.MenuBar, "Garvetix", "Edit Rules");
			});
			_game.Frames(2);
			Assert.True(_game.Run(() => App.Dev.EditedObjects.Contains(GameApp.Rules)));

			// The chosen initial state is kept in the settings file.
			_game.Run(() => ClickMenu(App.Dev.MenuBar, "Garvetix", "Initial State", "BackgroundEditor"));
			_game.Frames(2);
			Assert.Contains("InitState = BackgroundEditor", File.ReadAllText(Paths.SettingsFile));
			_game.Run(() => ClickMenu(App.Dev.MenuBar, "Garvetix", "Initial State", "MainMenu"));
			_game.Frames(2);
			Assert.Contains("InitState = MainMenu", File.ReadAllText(Paths.SettingsFile));

			// Recording turns on, with its auto-load choice; Save Settings keeps both.
			_game.Run(() => ClickMenu(App.Dev.MenuBar, "Garvetix", "Record Single-Player"));
			_game.Frames(2);
			_game.Run(() => ClickMenu(App.Dev.MenuBar, "Garvetix", "Auto-Load After Save"));
			_game.Frames(2);
			_game.Run(() => ClickMenu(App.Dev.MenuBar, "Garvetix", "Save Settings"));
			_game.Frames(2);
			string settings = File.ReadAllText(Paths.SettingsFile);
			Assert.Contains("DevModeSPRecording = true", settings);
			Assert.Contains("DevModeSPRecordingAutoLoad = true", settings);
			_game.Run(() => ClickMenu(App.Dev.MenuBar, "Garvetix", "Record Single-Player"));
			_game.Frames(2);
			Assert.False(_game.Run(() => Settings.DevModeSPRecording));
		}

		[Fact]
		public void TheTextureGeneratorMakesItsTextureAndExits()
		{
			_game.Run(() => ClickMenu(App.Dev.MenuBar, "Editors", "Texture Generator"));
			_game.WaitFor(() => App.Director.PeekState() is TextureGeneratorEditor);
			// The generated texture is shown over the whole screen.
			_game.WaitFor(() => TextureGeneratorEditor.Instance.RootWidget.Children.OfType<Image>().Single().Sprite.Texture != null);
			_game.Run(() => ClickMenu(TextureGeneratorEditor.Instance.RootWidget, "File", "Exit Editor"));
			_game.WaitFor(() => App.Director.PeekState() is TitleScreen);
		}

		[Fact]
		public void TheBackgroundEditorDrawsItsStyleAndExits()
		{
			_game.Run(() => ClickMenu(App.Dev.MenuBar, "Editors", "Background"));
			_game.WaitFor(() => App.Director.PeekState() is BackgroundEditor);
			// The background of the first style is drawn in the editor's scene.
			_game.WaitFor(() => BackgroundEditor.Instance.RootWidget.Descendants.OfType<SceneViewportWidget>().Single()
				.Viewport!.Camera!.Node!.Components.OfType<BackgroundRenderer>().Any());
			_game.Run(() => ClickMenu(BackgroundEditor.Instance.RootWidget, "Background", "Exit Editor"));
			_game.WaitFor(() => App.Director.PeekState() is TitleScreen);
		}

		[Fact]
		public void ThePlanetGeneratorMakesItsPlanetAndExits()
		{
			_game.Run(() => ClickMenu(App.Dev.MenuBar, "Editors", "Planet Generator"));
			_game.WaitFor(() => App.Director.PeekState() is PlanetGeneratorEditor);
			_game.Frames(2);
			// A new seed builds the planet again.
			_game.Run(() => Assert.True(PlanetGeneratorEditor.Instance.RootWidget.Descendants.OfType<Button>().First(b => b.Text == "Seed++").PerformClick()));
			_game.Frames(5);
			_game.Run(() => ClickMenu(PlanetGeneratorEditor.Instance.RootWidget, "Planet", "Exit Editor"));
			_game.WaitFor(() => App.Director.PeekState() is TitleScreen);
		}

		[Fact]
		public void TheParticleEffectEditorEmitsAndExits()
		{
			_game.Run(() => ClickMenu(App.Dev.MenuBar, "Editors", "Particle Effect"));
			_game.WaitFor(() => App.Director.PeekState() is ParticleEffectEditor);
			_game.Frames(2);
			_game.Run(() => Assert.True(ParticleEffectEditor.Instance.RootWidget.Descendants.OfType<Button>().First(b => b.Text == "Emit One-Shot").PerformClick()));
			// A second layer can be made, and then closed.
			_game.Run(() => ClickMenu(ParticleEffectEditor.Instance.RootWidget, "Layers", "New"));
			_game.Frames(2);
			_game.Run(() => ClickMenu(ParticleEffectEditor.Instance.RootWidget, "File", "Close Current Layer"));
			_game.Frames(2);
			Assert.False(_game.Run(() => ParticleEffectEditor.Instance.RootWidget.Descendants.OfType<MenuItem>().Any(i => i.Text == "Close Current Layer")));
			_game.Run(() => ClickMenu(ParticleEffectEditor.Instance.RootWidget, "File", "Exit Editor"));
			_game.WaitFor(() => App.Director.PeekState() is TitleScreen);
		}

		[Fact]
		public void TheHiddenLibraryToolSetsAsideWhatIsNoShip()
		{
			// The saved ships library (its folder is fixed for the process).
			var folder = Directory.CreateDirectory(ShipLibrary.SavedShips.Folder!).FullName;
			File.Copy(Path.Combine(TestApp.Root, "Data", "blank.png"), Path.Combine(folder, "junk.png"), true);
			File.Copy(Path.Combine(TestApp.Root, "Data", "blank.png"), Path.Combine(folder, "Kept.ship.png"), true);
			_game.Run(() => TestWidgets.FindButton(((TitleScreen)App.Director.PeekState()!).RootWidget, "TitleScreen/ShipLibrary").PerformClick());
			_game.WaitFor(() => App.Director.PeekState() is ShipLibraryDialog);
			// Its entry is in the saved ships folder's context menu while Shift and ` are held.
			_game.Run(() =>
			{
				App.Keyboard.SetKeyDown(Halfling.Input.ViKey.Shift, true);
				App.Keyboard.SetKeyDown(Halfling.Input.ViKey.Grave, true);
			});
			_game.Frames(2);
			_game.Run(() =>
			{
				try
				{
					var dialog = (ShipLibraryDialog)App.Director.PeekState()!;
					var saved = dialog.RootWidget.Descendants.OfType<ShipFolderItem>().First(f => f.LibraryParams == ShipLibrary.SavedShips);
					Assert.True(saved.Item.PerformAltClick(Input.Inputs.General.UIAltClick));
					var menu = dialog.DropTargets.OfType<ContextMenu>().Single(m => m.SelfActive);
					Assert.True(menu.Descendants.OfType<MenuItem>().First(i => i.Text == "Process Unnamed Ships").PerformClick());
				}
				finally
				{
					App.Keyboard.SetKeyDown(Halfling.Input.ViKey.Shift, false);
					App.Keyboard.SetKeyDown(Halfling.Input.ViKey.Grave, false);
				}
			});
			_game.WaitFor(() => App.Director.PeekState() is ShipLibraryDialog && !File.Exists(Path.Combine(folder, "junk.png")));
			Assert.True(File.Exists(Path.Combine(folder, "ERRORS", "junk.png")));
			Assert.True(File.Exists(Path.Combine(folder, "Kept.ship.png")));
			_game.Run(() => App.Director.PopState(App.Director.PeekState()!));
			_game.WaitFor(() => App.Director.PeekState() is TitleScreen);
		}
	}

	/// <summary>The start states of developer mode (Settings.InitState), each in a program of its own.</summary>
	public class DevStartTests
	{
		static GameFixture Start(string settings, params string[] args)
			=> new GameFixture(args, folder => File.WriteAllText(Path.Combine(folder, "settings.rules"), $"GameSettings = {{ {settings} }};"));

		[Fact]
		public void TheChosenEditorOpensAtStartInDeveloperModeOnly()
		{
			using (var game = Start("InitState = TextureGeneratorEditor;", "--devmode"))
				game.WaitFor(() => App.Director.States.Any(s => s is TextureGeneratorEditor));
			using (var game = Start("InitState = TextureGeneratorEditor;"))
			{
				game.Frames(5);
				Assert.False(game.Run(() => App.Director.States.Any(s => s is TextureGeneratorEditor)));
			}
		}

		[Fact]
		public void ARecordedCreativeGameStartsAndIsRecorded()
		{
			using var game = Start("InitState = NewGameCreativeMode; DevModeSPRecording = true;", "--devmode");
			game.WaitFor(() => App.Director.PeekState() is GameRoot);
			Assert.IsType<RecordableSPManager>(game.Run(() => ((GameRoot)App.Director.PeekState()!).NetManager));
			game.Frames(10);
			// Leaving the game ends the recording: it starts with the game's version, and then holds its ticks.
			game.Run(() => App.Director.PopState(App.Director.PeekState()!));
			game.WaitFor(() => App.Director.PeekState() is not GameRoot);
			string recording = Directory.GetFiles(Paths.MPRecordingsFolder, "*.rec").Single();
			using var reader = new BinaryReader(File.OpenRead(recording));
			Assert.Equal("0.25.2", reader.ReadString());
			Assert.True(reader.BaseStream.Length > 100);
		}

		[Fact]
		public void InAGameTheDebugKeyAndMenuOpenThePartDebugger()
		{
			using var game = Start("InitState = NewGameCreativeMode;", "--devmode");
			game.WaitFor(() => App.Director.PeekState() is GameRoot);
			game.Frames(2);
			// Ctrl+Shift+P opens the part debugger on the overlay.
			game.Run(() =>
			{
				foreach (var key in new[] { Halfling.Input.ViKey.Control, Halfling.Input.ViKey.Shift, Halfling.Input.ViKey.P })
					App.Keyboard.SetKeyDown(key, true);
			});
			game.WaitFor(() => App.Dev.Children.OfType<Garvetix.Ships.Parts.PartDebugger>().Any(d => d.SelfActive));
			game.Run(() =>
			{
				foreach (var key in new[] { Halfling.Input.ViKey.Control, Halfling.Input.ViKey.Shift, Halfling.Input.ViKey.P })
					App.Keyboard.SetKeyDown(key, false);
				App.Dev.Children.OfType<Garvetix.Ships.Parts.PartDebugger>().Single().SelfActive = false;
			});
			// The overlay's Game menu, shown while the game is on top, opens it again and sets the game's debug switches.
			game.Run(() => DevToolsTests.ClickMenu(App.Dev.MenuBar, "Game", "Show Ship Bounds"));
			game.Frames(2);
			game.Run(() => DevToolsTests.ClickMenu(App.Dev.MenuBar, "Game", "Part Debugger"));
			game.Frames(2);
			Assert.True(game.Run(() => ((GameRoot)App.Director.PeekState()!).DebugTools!.ShowShipBounds));
			Assert.True(game.Run(() => App.Dev.Children.OfType<Garvetix.Ships.Parts.PartDebugger>().Single().SelfActive));
		}
	}
}
