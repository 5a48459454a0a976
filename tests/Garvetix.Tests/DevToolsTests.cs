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
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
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
		public void APlanetBuiltOnSeveralThreadsWhoseBuildIsCancelledIsEmpty()
		{
			_game.Run(() =>
			{
				// A style with a heightmap, as the planet generator lets one add.
				var style = new Generators.Planets.PlanetStyleRules { HeightMaps = { new HeightMapGenerator() } };
				using var cancel = new System.Threading.CancellationTokenSource();
				cancel.Cancel();
				long draws = App.Graphics.DrawCalls;
				using (var planet = new Generators.Planets.Planet(style, new IntVector2(16, 16), 1, cancel.Token))
					planet.Draw(new RotRect(Vector2.Zero, new Vector2(16, 16), Direction.Zero), new Vector3(-1, -1, 1), App.Clock.Time);
				Assert.Equal(draws, App.Graphics.DrawCalls);
			});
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

	/// <summary>
	/// A creative game in developer mode, in a program that reads its data from a copy of Data (one a test run,
	/// deleted at its end): the developer tools save their rules there.
	/// </summary>
	public sealed class CreativeDevGameOnDataCopyFixture : IDisposable
	{
		static readonly string s_copy = Path.Combine(Path.GetTempPath(), "garvetix-data-" + Guid.NewGuid().ToString("N"));

		public GameFixture Game { get; }

		public CreativeDevGameOnDataCopyFixture()
		{
			Game = new GameFixture(new[] { "--devmode" }, _ =>
			{
				// The strings folder is taken from the working folder once a process: the project's.
				System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Localization.Strings).TypeHandle);
				if (!Directory.Exists(s_copy))
				{
					foreach (string file in Directory.GetFiles(Path.Combine(TestApp.Root, "Data"), "*", SearchOption.AllDirectories))
					{
						string to = Path.Combine(s_copy, file.Substring(TestApp.Root.Length + 1));
						Directory.CreateDirectory(Path.GetDirectoryName(to)!);
						File.Copy(file, to);
					}
					EventHandler delete = (_, _) =>
					{
						try
						{
							Directory.Delete(s_copy, true);
						}
						catch (IOException)
						{
							// Gone already, or a file still held: the temporary folder goes with the system's cleanup.
						}
					};
					// The runner runs the tests in an application domain of its own, unloaded at their end (else in the process's).
					AppDomain.CurrentDomain.DomainUnload += delete;
					AppDomain.CurrentDomain.ProcessExit += delete;
				}
				Directory.SetCurrentDirectory(s_copy);
			});
			CreativeTests.StartNewGame(Game);
			// Zoomed in, so that a cell of a ship is some pixels wide and the debug keys' mouse lands in the cell it aims at.
			for (int i = 0; i < 10; i++)
			{
				Game.Run(() => App.Input.Mouse.Scroll(1));
				Game.Frames(1);
			}
			Game.Frames(30);
		}

		public static string DataFolder => Path.Combine(s_copy, "Data");

		public void Dispose() => Game.Dispose();
	}

	/// <summary>The developer tools of a game: the ship generator's editor and the debug keys.</summary>
	public class InGameDevToolsTests : IClassFixture<CreativeDevGameOnDataCopyFixture>
	{
		readonly GameFixture _game;

		public InGameDevToolsTests(CreativeDevGameOnDataCopyFixture fixture) => _game = fixture.Game;

		internal static GameRoot Root => (GameRoot)App.Director.States.Last(s => s is GameRoot);

		internal static T ByTip<T>(Widget root, string key) where T : Widget
			=> root.Descendants.OfType<T>().First(w => w.ToolTips.TextProvider is Localization.KeyString k && k.Key == key);

		static void ClickAt(GameFixture game, Vector2 point)
		{
			game.Run(() => App.Input.Mouse.MoveTo((IntVector2)point));
			game.Frames(2);
			game.Run(() => App.Input.Mouse.SetButtonDown(MouseButton.Left, true));
			game.Frames(2);
			game.Run(() => App.Input.Mouse.SetButtonDown(MouseButton.Left, false));
			game.Frames(2);
		}

		static string[] PartIDs(Ship ship) => ship.Parts.Select(p => p.Rules.ID.ToString()).OrderBy(id => id).ToArray();

		[Fact]
		public void TheShipGeneratorEditorEditsItsStagesGeneratesAndSaves()
		{
			_game.Run(() => Root.NetManager.EnqueueInput(new Modes.Creative.MPInputs.MPClearObjectsInput(Modes.Creative.MPInputs.MPClearObjectsInput.ObjectTypes.All)));
			_game.WaitFor(() => !Root.Sim.Ships.Any());
			// In the doodads toolbox, the generated ship's doodad alt-clicked opens the editor of its generator.
			_game.Run(() => ByTip<Button>(Root.Gui.RootWidget, "CreativeMode/DoodadsTip").PerformClick());
			_game.Run(() => Root.Gui.RootWidget.Descendants.OfType<ToggleButton>().Single(t => t.TextProvider is Localization.KeyString k && k.Key == "Doodads/Ships").IsSelected = true);
			var item = _game.Run(() => ByTip<ImageListItem>(Root.Gui.RootWidget, "Doodads/GeneratedShip"));
			_game.Run(() => App.Input.Mouse.MoveTo(new IntVector2(800, 450)));
			_game.Frames(2);
			Assert.True(_game.Run(() => item.PerformAltClick(Input.Inputs.General.UIAltClick)));
			var editor = _game.Run(() => Root.Gui.RootWidget.Descendants.OfType<Generators.Ships.Editor.ShipGeneratorEditor>().Single());
			_game.Frames(2);
			var generate = _game.Run(() => editor.Descendants.OfType<Button>().First(b => b.Text == " GENERATE! "));
			// With no ship selected, there is nothing to replace.
			Assert.False(_game.Run(() => generate.PerformClick()));
			// The doodad is selected too: a click in space places a generated ship, which comes selected.
			_game.WaitFor(() => ((Modes.Creative.SelectionStates.PlaceShipState)Root.Gui.SelectionStates[item]).ShipPrototype != null);
			ClickAt(_game, new Vector2(300, 300));
			_game.WaitFor(() => Root.Sim.Ships.Count() == 1 && Root.Sim.PlayerInput.SelectedShips.Count == 1);
			_game.Run(() => Root.Gui.StateSelectionManager.ClearSelected());
			_game.Frames(2);
			Label Row(string name) => editor.Descendants.OfType<Label>().Single(l => l.Text.StartsWith($"<b>{name}</b>"));
			// A stage's menu (a right click on its row) runs one of its entries.
			void StageMenu(string name, string entry)
			{
				_game.Run(() =>
				{
					Assert.True(Row(name).PerformAltClick());
					Assert.True(Root.Gui.DropTargets.OfType<ContextMenu>().Single(m => m.IsShown).Descendants.OfType<MenuItem>().First(i => i.Text == entry).PerformClick());
				});
				_game.Frames(2);
			}
			string[] Stages() => _game.Run(() => editor.Descendants.OfType<Label>().Where(l => l.Text.StartsWith("<b>")).Select(l => l.Text.Substring(3, l.Text.IndexOf("</b>") - 3)).ToArray());
			// Generate replaces the selected ship; step by step, the sim is paused and the window takes no input meanwhile.
			Ship Generate(bool stepByStep = false)
			{
				var old = _game.Run(() => Root.Sim.PlayerInput.SelectedShips.Single());
				_game.Run(() =>
				{
					Assert.True(generate.PerformClick());
					Assert.Equal(stepByStep, !editor.SelfInputActive && Root.Sim.IsPaused.Displayed);
				});
				_game.WaitFor(() => Root.Sim.PlayerInput.SelectedShips.Count == 1 && Root.Sim.PlayerInput.SelectedShips.Single() != old && editor.SelfInputActive);
				Assert.Equal(1, _game.Run(() => Root.Sim.Ships.Count()));
				return _game.Run(() => Root.Sim.PlayerInput.SelectedShips.Single());
			}

			// The cockpit's stage turned off, the selected ship is replaced by the block of structure alone.
			Assert.Equal(new[] { "ModularStructureStage", "PlacePartStage" }, Stages());
			StageMenu("PlacePartStage", "Enabled");
			var structure = Generate();
			Assert.All(_game.Run(() => PartIDs(structure)), id => Assert.Equal("garvetix.structure", id));
			// Moved up, and then deleted.
			StageMenu("PlacePartStage", "Move Up");
			Assert.Equal(new[] { "PlacePartStage", "ModularStructureStage" }, Stages());
			StageMenu("PlacePartStage", "Delete");
			Assert.Equal(new[] { "ModularStructureStage" }, Stages());
			// A stage's fields are edited in its section, opened with its button.
			_game.Run(() => Assert.True(editor.Descendants.OfType<Button>().First(b => b.Text == "+").PerformClick()));
			_game.Frames(2);
			_game.Run(() => editor.Descendants.OfType<TextEditField>().Single(f => f.Text == "ModularStructureStage").Text = "Hull");
			_game.Frames(2);
			Assert.Equal(new[] { "Hull" }, Stages());
			_game.Run(() => Assert.True(editor.Descendants.OfType<Button>().First(b => b.Text == "-").PerformClick()));

			// The seed is set in the options menu; each generation counts it up first.
			var options = _game.Run(() => editor.TitleBox.DockedChildren.OfType<MenuCategory>().Single());
			_game.Run(() => options.PerformClick());
			_game.Frames(2);
			_game.Run(() => options.MenuBox.Descendants.OfType<TextEditField>().Single().Text = "41");
			_game.Frames(2);
			Generate();
			_game.Frames(2);
			Assert.Equal("42", _game.Run(() => options.MenuBox.Descendants.OfType<TextEditField>().Single().Text));

			// Step by step, the ship is whole in the end, and the sim as it was.
			if (!_game.Run(() => options.MenuBox.SelfActive))
				_game.Run(() => options.PerformClick());
			_game.Run(() => Assert.True(options.MenuBox.Descendants.OfType<MenuToggleItem>().Single(i => i.Text == "Show Steps").PerformClick()));
			_game.Frames(2);
			bool paused = _game.Run(() => Root.Sim.IsPaused.Displayed);
			Ship stepped = Generate(true);
			Assert.NotEmpty(_game.Run(() => PartIDs(stepped)));
			Assert.Equal(paused, _game.Run(() => Root.Sim.IsPaused.Displayed));

			// New adds a stage of the type chosen in the list beside it.
			_game.Run(() => editor.Descendants.OfType<DropList>().Single().Select(editor.Descendants.OfType<DropList>().Single().ListBox.Children.OfType<ListItem>().Single(i => i.Text == "PlacePartStage")));
			_game.Frames(2);
			_game.Run(() => Assert.True(editor.Descendants.OfType<Button>().First(b => b.Text == " New ").PerformClick()));
			_game.Frames(2);
			Assert.Equal(new[] { "Hull", "PlacePartStage" }, Stages());

			// Save writes the generator back to its rules file (in the copy of Data).
			string rules = Path.Combine(CreativeDevGameOnDataCopyFixture.DataFolder, "Rules", "world.rules");
			string before = File.ReadAllText(Path.Combine(CreativeDevGameOnDataCopyFixture.DataFolder, "rules.rules"));
			if (!_game.Run(() => options.MenuBox.SelfActive))
				_game.Run(() => options.PerformClick());
			_game.Run(() => Assert.True(options.MenuBox.Descendants.OfType<MenuItem>().First(i => i.Text == "Save").PerformClick()));
			_game.Frames(2);
			string saved = File.ReadAllText(rules);
			Assert.Contains("Name = \"Hull\";", saved);
			Assert.Contains("Stages.PlacePartStage", saved);
			Assert.DoesNotContain("garvetix.cockpit", saved);
			Assert.Contains("garvetix.generated_ship", saved);
			Assert.Equal(before, File.ReadAllText(Path.Combine(CreativeDevGameOnDataCopyFixture.DataFolder, "rules.rules")));
			_game.Run(() => Assert.True(editor.CloseButton.PerformClick()));
			Assert.False(_game.Run(() => editor.IsActive));
		}

		/// <summary>Places the built-in Scout with the ships toolbox where the player clicks; it comes selected.</summary>
		internal static Ship PlaceScout(GameFixture game, Vector2 screenPoint)
		{
			game.Run(() => ByTip<Button>(Root.Gui.RootWidget, "CreativeMode/ShipLibraryTip").PerformClick());
			game.WaitFor(() => Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().Any(i => i.UserData is ShipFile f && f.ShipName == "Scout"));
			game.Run(() => Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().First(i => i.UserData is ShipFile f && f.ShipName == "Scout").IsSelected = true);
			int before = game.Run(() => Root.Sim.Ships.Count());
			ClickAt(game, screenPoint);
			game.WaitFor(() => Root.Sim.Ships.Count() == before + 1);
			game.Run(() => Root.Gui.StateSelectionManager.ClearSelected());
			return game.Run(() => Root.Sim.Ships.Last());
		}

		/// <summary>Holds the keys (and a mouse button) down with the mouse over the cell of the ship, and lets them go.</summary>
		internal static void PressOver(GameFixture game, Ship ship, IntVector2 cell, params ViKey[] keys) => PressOver(game, ship, cell, null, keys);

		internal static void PressOver(GameFixture game, Ship ship, IntVector2 cell, MouseButton? button, params ViKey[] keys)
		{
			game.Run(() => App.Input.Mouse.MoveTo((IntVector2)Root.Sim.Viewport.TransformScreenPointFromWorld(ship.TransformPointToWorld(new Vector2(cell.X + 0.5f, cell.Y + 0.5f)))));
			game.Frames(2);
			game.Run(() => { foreach (var key in keys) App.Keyboard.SetKeyDown(key, true); if (button != null) App.Input.Mouse.SetButtonDown(button.Value, true); });
			game.Frames(2);
			game.Run(() => { foreach (var key in keys) App.Keyboard.SetKeyDown(key, false); if (button != null) App.Input.Mouse.SetButtonDown(button.Value, false); });
			game.Frames(2);
		}

		[Fact]
		public void TheDebugKeysDestroyAPartToggleAFireAndRaiseTheDebugEvent()
		{
			_game.Run(() => Root.NetManager.EnqueueInput(new Modes.Creative.MPInputs.MPClearObjectsInput(Modes.Creative.MPInputs.MPClearObjectsInput.ObjectTypes.All)));
			_game.WaitFor(() => !Root.Sim.Ships.Any());
			var ship = PlaceScout(_game, new Vector2(800, 450));

			// Shift+`+D destroys the part under the cursor.
			var armor = _game.Run(() => ship.Parts.Single(p => p.Location == new IntVector2(-1, 0)));
			PressOver(_game, ship, armor.Location, ViKey.Shift, ViKey.Grave, ViKey.D);
			Assert.True(_game.Run(() => armor.IsDestroyed));

			// Shift+`+F starts a fire on the crew quarters' cell under the cursor, and puts it out again.
			var cell = new IntVector2(0, 3);
			PressOver(_game, ship, cell, ViKey.Shift, ViKey.Grave, ViKey.F);
			Assert.True(_game.Run(() => ship.Fires.HasFireAt(cell) && ship.Fires.FireCount == 1));
			PressOver(_game, ship, cell, ViKey.Shift, ViKey.Grave, ViKey.F);
			Assert.Equal(0, _game.Run(() => ship.Fires.FireCount));
			// Structure does not burn.
			PressOver(_game, ship, new IntVector2(0, 0), ViKey.Shift, ViKey.Grave, ViKey.F);
			Assert.Equal(0, _game.Run(() => ship.Fires.FireCount));
			// A destroyed part takes its fires with it.
			PressOver(_game, ship, cell, ViKey.Shift, ViKey.Grave, ViKey.F);
			PressOver(_game, ship, new IntVector2(1, 4), ViKey.Shift, ViKey.Grave, ViKey.F);
			Assert.Equal(2, _game.Run(() => ship.Fires.FireCount));
			PressOver(_game, ship, cell, ViKey.Shift, ViKey.Grave, ViKey.D);
			Assert.Equal(0, _game.Run(() => ship.Fires.FireCount));

			// Shift+` with the middle button opens the part under the cursor in the overlay's editor.
			var cockpit = _game.Run(() => ship.Parts.Single(p => p.Location == new IntVector2(1, 0)));
			PressOver(_game, ship, cockpit.Location, MouseButton.Middle, ViKey.Shift, ViKey.Grave);
			Assert.True(_game.Run(() => App.Dev.EditedObjects.Contains(cockpit)));

			// Ctrl+Shift+E raises the game's debug event.
			int events = 0;
			_game.Run(() => Root.EventHub.DebugEvent += (_, _) => events++);
			PressOver(_game, ship, cell, ViKey.Control, ViKey.Shift, ViKey.E);
			Assert.Equal(1, _game.Run(() => events));
		}
	}

	/// <summary>A game of a program started without --devmode.</summary>
	public class NoDevToolsTests
	{
		[Fact]
		public void WithoutDeveloperModeTheGeneratorEditorAndTheDebugKeysAreNotThere()
		{
			using var game = new GameFixture();
			CreativeTests.StartNewGame(game);
			var root = game.Run(() => InGameDevToolsTests.Root);
			// The generated ship's doodad takes no alt-click.
			game.Run(() => InGameDevToolsTests.ByTip<Button>(root.Gui.RootWidget, "CreativeMode/DoodadsTip").PerformClick());
			game.Run(() => root.Gui.RootWidget.Descendants.OfType<ToggleButton>().Single(t => t.TextProvider is Localization.KeyString k && k.Key == "Doodads/Ships").IsSelected = true);
			game.Frames(2);
			Assert.False(game.Run(() => InGameDevToolsTests.ByTip<ImageListItem>(root.Gui.RootWidget, "Doodads/GeneratedShip").PerformAltClick(Input.Inputs.General.UIAltClick)));
			// Shift+`+D and Shift+`+F leave the part under the cursor as it was.
			var ship = InGameDevToolsTests.PlaceScout(game, new Vector2(800, 450));
			var cell = new IntVector2(0, 3);
			InGameDevToolsTests.PressOver(game, ship, cell, ViKey.Shift, ViKey.Grave, ViKey.D);
			InGameDevToolsTests.PressOver(game, ship, cell, ViKey.Shift, ViKey.Grave, ViKey.F);
			Assert.False(game.Run(() => ship.Parts[cell]!.IsDestroyed));
			Assert.Equal(0, game.Run(() => ship.Fires.FireCount));
		}
	}

	/// <summary>The start states of developer mode (Settings.InitState), each in a program of its own.</summary>
	public class DevStartTests
	{
		internal static GameFixture Start(string settings, params string[] args)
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
