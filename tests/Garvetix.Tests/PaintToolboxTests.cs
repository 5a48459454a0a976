using System;
using System.Linq;
using Garvetix.Game;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Input;
using Xunit;
using static Garvetix.Tests.PaintJobs;

namespace Garvetix.Tests
{
	/// <summary>What the player does in the paint toolbox of the selected ship.</summary>
	static class PaintJobs
	{
		/// <summary>The paint toolbox of the ship, opened anew (with its default tool), and its decals cleared.</summary>
		public static void Open(GameFixture game)
		{
			game.Run(() => { Hud.Root.Gui.ShipGui.CloseOpenToolboxes(); Hud.Root.Gui.ShipGui.PaintButton.PerformClick(); });
			game.WaitFor(() => Hud.Root.Gui.ShipGui.PaintToolbox.SelfActive);
			game.Frames(2);
			game.Run(() => Hud.ByTip<Button>("PaintBox/ClearDecalsTip").PerformClick());
		}

		/// <summary>The widget of the paint toolbox whose text or tooltip is this key, formatted with this layer.</summary>
		public static T ByLayer<T>(string key, int layer) where T : Widget => Hud.Root.Gui.ShipGui.PaintToolbox.Descendants.OfType<T>().Single(w =>
			new[] { (w as Button)?.TextProvider, w.ToolTips.TextProvider }.Any(p => p is Localization.FormattedKeyString f && f.Key == key && (int)f.Args[0]! == layer));

		public static void ChooseLayer(GameFixture game, int layer) => game.Run(() => ByLayer<ListItem>("PaintBox/LayerFmt", layer).PerformClick());

		public static void ClickLayerButton(GameFixture game, string key, int layer) => game.Run(() => ByLayer<Button>(key + "TipFmt", layer).PerformClick());

		/// <summary>Takes up the tool of a decal of the toolbox's group, or the tool with this tooltip key.</summary>
		public static void TakeTool(GameFixture game, string decalOrTip) => game.Run(() => Hud.Root.Gui.ShipGui.PaintToolbox.Descendants.OfType<ImageListItem>()
			.Single(i => i.ToolTips.Text == decalOrTip || i.ToolTips.TextProvider is Localization.KeyString k && k.Key == decalOrTip).IsSelected = true);

		public static void ClickCell(GameFixture game, Ship ship, IntVector2 cell) => Hud.Click(game, ShipJobs.AtCell(game, ship, (Vector2)cell + new Vector2(0.5f, 0.5f)));

		/// <summary>Each layer's decals, as "id@(x, y)" (read on the game's thread).</summary>
		public static string[][] Decals(Ship ship) => ship.DecalLayers.Select(l => l.Select(d => d.ID + "@" + d.Location).ToArray()).ToArray();

		public static string[][] Layers(params string[][] layers) => layers;

		public static string[] Colors(Ship ship) => ship.Metadata.RoofDecalColors.Select(c => c.ToHex()).ToArray();

		/// <summary>Cells of the ship's parts nearest its middle, where decals show.</summary>
		public static IntVector2[] Cells(GameFixture game, Ship ship) => game.Run(() =>
		{
			Vector2 middle = ship.TransformPointFromWorld(ship.WorldCenter);
			return ship.Parts.SelectMany(p => Enumerable.Range(p.Rect.Left, p.Rect.Width).SelectMany(x => Enumerable.Range(p.Rect.Top, p.Rect.Height).Select(y => new IntVector2(x, y))))
				.Distinct().OrderBy(c => ((Vector2)c + new Vector2(0.5f, 0.5f) - middle).Length).Take(3).ToArray();
		});
	}

	/// <summary>
	/// The paint toolbox's decals, layers and roof texture, in the creative game of <see cref="HudFixture"/>
	/// (the built-in Gunboat play-tested): the decals of the roof decal groups laid, erased and moved on
	/// the chosen layer, the layers cleared, swapped and moved, each edit in the ship's paint history.
	/// </summary>
	public class PaintToolboxTests : IClassFixture<HudFixture>
	{
		readonly GameFixture _game;
		readonly Ship _ship;

		public PaintToolboxTests(HudFixture fixture)
		{
			_game = fixture.Game;
			_ship = fixture.Ship;
		}

		[Fact]
		public void DecalsAreLaidOnTheChosenLayerErasedAndMovedWithTheGrabToolAndUndoneAndRedone()
		{
			Open(_game);
			// The toolbox opens with the grab tool, as the Designer tab's default paint tool says.
			Assert.True(_game.Run(() => Hud.ByTip<ImageListItem>("PaintBox/GrabTip").IsSelected));
			var c = Cells(_game, _ship);
			string a = "blank@" + c[0], b = "blank@" + c[1];

			ChooseLayer(_game, 1);
			TakeTool(_game, "blank");
			ClickCell(_game, _ship, c[0]);
			ChooseLayer(_game, 2);
			ClickCell(_game, _ship, c[1]);
			_game.WaitFor(() => Decals(_ship)[1].Length == 1);
			Assert.Equal(Layers(new[] { a }, new[] { b }, new string[0]), _game.Run(() => Decals(_ship)));

			// The eraser takes the decal off the chosen layer; Ctrl+Z puts it back, Ctrl+Y takes it off again.
			TakeTool(_game, "PaintBox/EraseTip");
			ClickCell(_game, _ship, c[1]);
			_game.WaitFor(() => Decals(_ship)[1].Length == 0);
			Hud.Press(_game, ViKey.LeftControl, ViKey.Z);
			_game.WaitFor(() => Decals(_ship)[1].SequenceEqual(new[] { b }));
			Hud.Press(_game, ViKey.LeftControl, ViKey.Y);
			_game.WaitFor(() => Decals(_ship)[1].Length == 0);

			// The grab tool picks the first layer's decal up and lays it on the next click.
			ChooseLayer(_game, 1);
			TakeTool(_game, "PaintBox/GrabTip");
			ClickCell(_game, _ship, c[0]);
			_game.WaitFor(() => Decals(_ship)[0].Length == 0);
			ClickCell(_game, _ship, c[2]);
			_game.WaitFor(() => Decals(_ship)[0].SequenceEqual(new[] { "blank@" + c[2] }));
		}

		[Fact]
		public void ALayerIsClearedAndTheChosenLayerSwappedAndMovedWithItsColor()
		{
			Open(_game);
			var c = Cells(_game, _ship);
			TakeTool(_game, "blank");
			for (int layer = 1; layer <= 3; layer++)
			{
				ChooseLayer(_game, layer);
				ClickCell(_game, _ship, c[layer - 1]);
			}
			string[] a = { "blank@" + c[0] }, b = { "blank@" + c[1] }, none = new string[0];
			_game.WaitFor(() => Decals(_ship)[2].Length == 1);
			var colors = _game.Run(() => Colors(_ship));

			ClickLayerButton(_game, "PaintBox/ClearLayer", 3);
			_game.WaitFor(() => Decals(_ship)[2].Length == 0);
			Assert.Equal(Layers(a, b, none), _game.Run(() => Decals(_ship)));

			// Layer 1 chosen and swapped with layer 2: their decals and colors trade places, and layer 2 is chosen.
			ChooseLayer(_game, 1);
			ClickLayerButton(_game, "PaintBox/SwapLayer", 2);
			_game.WaitFor(() => Decals(_ship)[0].SequenceEqual(b));
			Assert.Equal(Layers(b, a, none), _game.Run(() => Decals(_ship)));
			Assert.Equal(new[] { colors[1], colors[0], colors[2] }, _game.Run(() => Colors(_ship)));
			Assert.True(_game.Run(() => ByLayer<ListItem>("PaintBox/LayerFmt", 2).IsSelected));

			// Moved to layer 3: the layer between shifts over.
			ClickLayerButton(_game, "PaintBox/MoveLayer", 3);
			_game.WaitFor(() => Decals(_ship)[2].SequenceEqual(a));
			Assert.Equal(Layers(b, none, a), _game.Run(() => Decals(_ship)));
			Assert.Equal(new[] { colors[1], colors[2], colors[0] }, _game.Run(() => Colors(_ship)));
		}

		[Fact]
		public void TheRotateAndFlipKeysTurnTheDecalLaid()
		{
			Open(_game);
			var cell = Cells(_game, _ship)[0];
			ChooseLayer(_game, 1);
			TakeTool(_game, "blank");
			// Period turns it a quarter to the right; Ctrl+Period mirrors it across a horizontal line, which keeps a quarter turn.
			Hud.Press(_game, ViKey.Period);
			Hud.Press(_game, ViKey.LeftControl, ViKey.Period);
			ClickCell(_game, _ship, cell);
			_game.WaitFor(() => Decals(_ship)[0].Length == 1);
			Assert.Equal((1, true), _game.Run(() => _ship.DecalLayers[0].Select(d => (d.Rotation, d.FlipX)).Single()));
		}

		[Fact]
		public void TheSelectToolSelectsDecalsAndDeleteTakesThemOff()
		{
			// The toolbox opens with the select tool while the Designer tab's default paint tool is Select.
			_game.Run(() => Settings.DefaultDecalTool = DefaultDecalTool.Select);
			try
			{
				Open(_game);
				Assert.True(_game.Run(() => Hud.ByTip<ImageListItem>("PaintBox/SelectTip").IsSelected));
			}
			finally
			{
				_game.Run(() => Settings.DefaultDecalTool = DefaultDecalTool.Grab);
			}
			var c = Cells(_game, _ship);
			ChooseLayer(_game, 1);
			TakeTool(_game, "blank");
			ClickCell(_game, _ship, c[0]);
			ClickCell(_game, _ship, c[1]);
			TakeTool(_game, "blank2");
			ClickCell(_game, _ship, c[2]);
			_game.WaitFor(() => Decals(_ship)[0].Length == 3);

			// T takes the select tool: a click with Ctrl held selects the decal and the layer's others of its kind, a click alone the decal.
			Hud.Press(_game, ViKey.T);
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.LeftControl, true));
			ClickCell(_game, _ship, c[0]);
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.LeftControl, false));
			Hud.Press(_game, ViKey.Delete);
			_game.WaitFor(() => Decals(_ship)[0].SequenceEqual(new[] { "blank2@" + c[2] }));
			ClickCell(_game, _ship, c[2]);
			Hud.Press(_game, ViKey.Delete);
			_game.WaitFor(() => Decals(_ship)[0].Length == 0);
		}

		[Fact]
		public void UndoOfADecalThatAPastedDesignsPaintTookOffUndoesNothing()
		{
			// A new ship, the built-in scout laid as its design from the ship library, and a decal laid on it.
			_game.Run(() => { Hud.Root.Gui.StateSelectionManager.ClearSelected(); Hud.Root.Gui.ShipGui.CloseOpenToolboxes(); Hud.Root.Sim.PlayerInput.ClearSelectedShips(); });
			var ship = ShipJobs.NewShip(_game, new Vector2(1300, 200));
			void PasteScout()
			{
				_game.Run(() => ShipJobs.ByTip<Button>("CreativeMode/ShipLibraryTip").PerformClick());
				_game.WaitFor(() => Hud.Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().Any(i => i.IsActive && i.UserData is ShipFile f && f.ShipName == "Scout"));
				_game.Run(() => Hud.Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().First(i => i.IsActive && i.UserData is ShipFile f && f.ShipName == "Scout").IsSelected = true);
				_game.WaitFor(() => ShipJobs.ByTip<ImageListItem>("BuildBox/PasteTip").IsSelected);
				ShipJobs.Click(_game, ShipJobs.AtCell(_game, ship, new Vector2(0.5f, 0.5f)));
				_game.WaitFor(() => !ShipJobs.ByTip<ImageListItem>("BuildBox/PasteTip").IsSelected);
				Hud.Press(_game, ViKey.Escape);
			}
			try
			{
				PasteScout();
				Open(_game);
				TakeTool(_game, "blank2");
				ClickCell(_game, ship, Cells(_game, ship)[0]);
				_game.WaitFor(() => Decals(ship)[0].Length == 1);

				// The scout laid again in its place with its paint, as the Designer tab asks, takes the decal off outside the paint history.
				_game.Run(() => { Settings.LoadBlueprintPaint = Settings.LoadBlueprintReplaceInsteadOfAdd = true; Hud.Root.Gui.ShipGui.BuildButton.PerformClick(); });
				PasteScout();
				_game.WaitFor(() => Decals(ship)[0].Length == 0);
				// Ctrl+Z in the paint toolbox: the decal's undo no longer fits the ship, and the game goes on.
				_game.Run(() => Hud.Root.Gui.ShipGui.PaintButton.PerformClick());
				_game.WaitFor(() => Hud.Root.Gui.ShipGui.PaintToolbox.SelfActive);
				Hud.Press(_game, ViKey.LeftControl, ViKey.Z);
				_game.Frames(5);
				Assert.Empty(_game.Run(() => Decals(ship)[0]));
			}
			finally
			{
				_game.Run(() => { Settings.LoadBlueprintPaint = Settings.LoadBlueprintReplaceInsteadOfAdd = false; Hud.Root.Gui.ShipGui.CloseOpenToolboxes(); Hud.Root.Sim.PlayerInput.SelectSingleShip(_ship); });
			}
		}

		[Fact]
		public void WithPaintOverPaintOffADecalLaidOverAnotherIsRefused()
		{
			Open(_game);
			var cell = Cells(_game, _ship)[0];
			ChooseLayer(_game, 1);
			TakeTool(_game, "blank");
			ClickCell(_game, _ship, cell);
			_game.WaitFor(() => Decals(_ship)[0].SequenceEqual(new[] { "blank@" + cell }));
			// Painting over paint (the setting's default): the second decal takes the first one's place.
			TakeTool(_game, "blank2");
			ClickCell(_game, _ship, cell);
			_game.WaitFor(() => Decals(_ship)[0].SequenceEqual(new[] { "blank2@" + cell }));

			_game.Run(() => Settings.PaintAllowOverwrite = false);
			try
			{
				TakeTool(_game, "blank");
				ClickCell(_game, _ship, cell);
				_game.Frames(5);
				Assert.Equal(new[] { "blank2@" + cell }, _game.Run(() => Decals(_ship))[0]);
			}
			finally
			{
				_game.Run(() => Settings.PaintAllowOverwrite = true);
			}
		}
	}

	/// <summary>The paint toolbox's decals and roof texture in a saved game, in a program of its own (a game is loaded).</summary>
	public class PaintToolboxSaveTests
	{
		[Fact]
		public void ASavedGameLoadsWithTheShipsDecalsAndRoofTexture()
		{
			using var fixture = new HudFixture();
			var game = fixture.Game;
			var ship = fixture.Ship;
			Open(game);
			var c = Cells(game, ship);
			TakeTool(game, "blank");
			ClickCell(game, ship, c[0]);
			ChooseLayer(game, 3);
			TakeTool(game, "blank2");
			ClickCell(game, ship, c[1]);
			game.Run(() => Hud.ByTip<ImageButton>("PaintBox/RoofTextureTip").PerformClick());
			var decals = Layers(new[] { "blank@" + c[0] }, new string[0], new[] { "blank2@" + c[1] });
			game.WaitFor(() => Decals(ship).SelectMany(l => l).Count() == 2 && ship.Metadata.RoofBaseTexture != null);
			Assert.Equal(decals, game.Run(() => Decals(ship)));

			// Ctrl+S, then Ctrl+L: the quick save loads as a game of its own, with the ship as it was painted.
			var saved = game.Run(() => Hud.Root);
			string name = game.Run(() => ship.Metadata.PlainShipName);
			Hud.Press(game, ViKey.Control, ViKey.S);
			game.WaitFor(() => saved.LastSaveFile != null && !saved.IsGameSavingBlocked, TimeSpan.FromSeconds(60));
			Hud.Press(game, ViKey.Control, ViKey.L);
			game.WaitFor(() => App.Director.PeekState() is GameRoot loaded && loaded != saved, TimeSpan.FromSeconds(60));
			var loadedShip = game.Run(() => Hud.Root.Sim.Ships.Single(s => s.Metadata.PlainShipName == name));
			Assert.Equal(decals, game.Run(() => Decals(loadedShip)));
			Assert.Equal("blank", game.Run(() => loadedShip.Rules.Roofs.GetRoofTextureName(loadedShip.Metadata.RoofBaseTexture)));
		}
	}
}
