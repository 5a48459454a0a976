using System;
using System.IO;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>
	/// A program in which the player play-tests the built-in Gunboat from the title screen's ship
	/// library: a creative game with the ship selected, zoomed in so that its cells are some pixels wide.
	/// </summary>
	public sealed class HudFixture : IDisposable
	{
		public GameFixture Game { get; } = new GameFixture();
		internal Ship Ship { get; }

		public HudFixture()
		{
			var game = Game;
			Ship = Hud.PlayTest(game, "Gunboat");
			// Zoomed in, so that a cell of the ship is some pixels wide.
			for (int i = 0; i < 10; i++)
			{
				game.Run(() => App.Input.Mouse.Scroll(1));
				game.Frames(1);
			}
			game.Frames(30);
		}

		public void Dispose() => Game.Dispose();
	}

	/// <summary>What the player does in the game's HUD.</summary>
	static class Hud
	{
		/// <summary>From the title screen: the ship library's built-in ship of this name, play-tested; returns it (selected).</summary>
		public static Ship PlayTest(GameFixture game, string name)
		{
			game.Run(() => App.Input.Mouse.MoveTo(new IntVector2(800, 450)));
			game.Run(() => (App.Director.PeekState() as OneButtonDialog)?.Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TitleScreen);
			game.Run(() => TestWidgets.FindButton(((TitleScreen)App.Director.PeekState()!).RootWidget, "TitleScreen/ShipLibrary").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is ShipLibraryDialog);
			var dialog = game.Run(() => (ShipLibraryDialog)App.Director.PeekState()!);
			game.Run(() => dialog.RootWidget.Descendants.OfType<ShipFolderItem>().Single(f => (f.TextProvider as Localization.KeyString)?.Key == "ShipLibraries/BuiltIn").PerformClick());
			game.WaitFor(() => dialog.RootWidget.Descendants.OfType<ImageListItem>().Any(i => i.Text == name));
			game.Run(() => dialog.RootWidget.Descendants.OfType<ImageListItem>().Single(i => i.Text == name).PerformClick());
			game.Run(() => TestWidgets.FindButton(dialog.RootWidget, "ShipLibrary/OkayPlaytest").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is GameRoot);
			return game.Run(() => Root.Sim.PlayerInput.SelectedShips.Single());
		}

		/// <summary>Presses the keys together for two frames, then lets them go.</summary>
		public static void Press(GameFixture game, params ViKey[] keys)
		{
			game.Run(() => { foreach (var k in keys) App.Keyboard.SetKeyDown(k, true); });
			game.Frames(2);
			game.Run(() => { foreach (var k in keys) App.Keyboard.SetKeyDown(k, false); });
			game.Frames(2);
		}

		/// <summary>Picks a colour in the open colour picker by its hex code, as typed in the picker's menu.</summary>
		public static void PickColor(GameFixture game, string hex)
		{
			var picker = game.Run(() => Root.Gui.FloatingWindows.Descendants.OfType<ColorPicker>().Single());
			game.Run(() =>
			{
				Assert.True(picker.OptionsMenu.PerformClick());
				var sub = picker.OptionsMenu.MenuBox.Children.OfType<MenuSubCategory>().Single(m => ((Localization.KeyString)m.TextProvider!).Key == "ColorPicker/Hex");
				Assert.True(sub.PerformClick());
				var field = sub.MenuBox.Descendants.OfType<TextEditField>().Single();
				field.FocusController.Focus();
				field.Text = "";
				field.TypeText(hex);
				field.FocusController.RelinquishFocus();
			});
		}

		/// <summary>The selected ship's paint toolbox, its roof's swatch, and the colour picked.</summary>
		public static void PaintRoof(GameFixture game, Ship ship, string hex)
		{
			if (!game.Run(() => Root.Gui.ShipGui.PaintToolbox.SelfActive))
				game.Run(() => Root.Gui.ShipGui.PaintButton.PerformClick());
			game.WaitFor(() => Root.Gui.ShipGui.PaintToolbox.SelfActive);
			game.Run(() => ByTip<Button>("PaintBox/RoofColorTip").PerformClick());
			PickColor(game, hex);
			game.WaitFor(() => ship.Metadata.RoofBaseColor == Halfling.Graphics.Color.FromHex(hex + "FF"));
		}

		public static GameRoot Root => (GameRoot)App.Director.States.Last(s => s is GameRoot);
		public static Vector2 ToScreen(Vector2 world) => Root.Sim.Viewport.TransformScreenPointFromWorld(world);

		public static T ByTip<T>(string key) where T : Widget
			=> Root.Gui.RootWidget.Descendants.OfType<T>().First(w => w.ToolTips.TextProvider is Localization.KeyString k && k.Key == key);

		public static void Click(GameFixture game, Vector2 at, MouseButton button = MouseButton.Left)
		{
			game.Run(() => App.Input.Mouse.MoveTo((IntVector2)at));
			game.Frames(2);
			game.Run(() => App.Input.Mouse.SetButtonDown(button, true));
			game.Frames(2);
			game.Run(() => App.Input.Mouse.SetButtonDown(button, false));
			game.Frames(2);
		}
	}

	public class HudTests : IClassFixture<HudFixture>
	{
		readonly GameFixture _game;
		readonly Ship _ship;

		public HudTests(HudFixture fixture)
		{
			_game = fixture.Game;
			_ship = fixture.Ship;
		}

		/// <summary>The point of the screen at a point of the ship, in cells.</summary>
		Vector2 AtCell(Vector2 cell) => _game.Run(() => Hud.ToScreen(_ship.TransformPointToWorld(cell)));

		/// <summary>The ship selected alone, a Ctrl+click on one of its parts selects that part.</summary>
		Part SelectPart(Vector2 cell)
		{
			_game.Run(() => { Hud.Root.Sim.PlayerInput.ClearSelectedParts(); Hud.Root.Gui.ShipGui.CloseOpenToolboxes(); });
			var at = _game.Run(() => Hud.ToScreen(_ship.WorldCenter));
			Hud.Click(_game, at);
			_game.WaitFor(() => Hud.Root.Sim.PlayerInput.GetSingleSelectedShip() == _ship);
			// Ctrl held, a click selects parts.
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.Control, true));
			Hud.Click(_game, AtCell(cell));
			_game.Run(() => App.Keyboard.SetKeyDown(ViKey.Control, false));
			_game.WaitFor(() => Hud.Root.Sim.PlayerInput.SelectedParts.Count == 1);
			return _game.Run(() => Hud.Root.Sim.PlayerInput.SelectedParts.Single());
		}

		/// <summary>Places the saved Scout with the creative ships toolbox where the player clicks.</summary>
		Ship PlaceScout(Vector2 at)
		{
			_game.Run(() => Hud.Root.Gui.ShipGui.CloseOpenToolboxes());
			_game.Run(() => Hud.ByTip<Button>("CreativeMode/ShipLibraryTip").PerformClick());
			_game.WaitFor(() => Hud.Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().Any(i => i.UserData is ShipFile f && f.ShipName == "Scout"));
			_game.Run(() => Hud.Root.Gui.RootWidget.Descendants.OfType<ImageListItem>().First(i => i.UserData is ShipFile f && f.ShipName == "Scout").IsSelected = true);
			int before = _game.Run(() => Hud.Root.Sim.Ships.Count());
			Hud.Click(_game, at);
			_game.WaitFor(() => Hud.Root.Sim.Ships.Count() == before + 1);
			_game.Run(() => Hud.Root.Gui.StateSelectionManager.ClearSelected());
			return _game.Run(() => Hud.Root.Sim.Ships.Last());
		}

		/// <summary>The entry of the parts card's menu (opened) whose text has this key, with these arguments if formatted.</summary>
		static Button PartsMenuItem(string key, params object[] args)
		{
			var menu = Hud.Root.Gui.ShipGui.PartsCard.Menu;
			if (!menu.IsMenuOpen)
				menu.PerformClick();
			foreach (var sub in menu.MenuBox.Descendants.OfType<MenuSubCategory>())
				if (!sub.IsMenuOpen)
					sub.PerformClick();
			return menu.MenuBox.Descendants.OfType<Button>().Single(b => b.TextProvider is Localization.KeyString k && k.Key == key
				|| b.TextProvider is Localization.FormattedKeyString f && f.Key == key && f.Args.Take(args.Length).SequenceEqual(args));
		}

		[Fact]
		public void ThePartsCardControlsTheSelectedParts()
		{
			var cannon = SelectPart(new Vector2(1.5f, -1));
			Assert.Equal("garvetix.cannon", cannon.Rules.ID.ToString());
			var weapon = _game.Run(() => Ships.Parts.Weapons.Weapon.GetAllOnPart(cannon).Single());
			Assert.True(_game.Run(() => weapon.IsOperational));

			// The cannon's power switch: off, the cannon is not operational; on again, it is.
			_game.Run(() => Hud.ByTip<Button>("PartCommands/CannonOnTip").PerformClick());
			_game.WaitFor(() => !weapon.IsOperational);
			_game.Run(() => Hud.ByTip<Button>("PartCommands/CannonOffTip").PerformClick());
			_game.WaitFor(() => weapon.IsOperational);

			// Its weapon binding, from the card's menu: the first fire key, then none.
			_game.Run(() => PartsMenuItem("Hud/WeaponBindingFmt", 1).PerformClick());
			_game.WaitFor(() => weapon.DirectControlBinding == 0);
			_game.Run(() => PartsMenuItem("Hud/WeaponBindingNone").PerformClick());
			_game.WaitFor(() => weapon.DirectControlBinding == null);

			// The targeter: a click on another ship makes it the cannon's target; its cancel button clears it.
			var scout = PlaceScout(_game.Run(() => Hud.ToScreen(_ship.WorldCenter)) + new Vector2(0, -350));
			cannon = SelectPart(new Vector2(1.5f, -1));
			_game.Run(() => Hud.ByTip<ToggledImageButton>("PartCommands/CannonTargetTip").PerformClick());
			Hud.Click(_game, _game.Run(() => Hud.ToScreen(scout.WorldCenter)));
			_game.WaitFor(() => weapon.ExplicitTargets.CurDisplayedTarget?.Target == scout);
			_game.Run(() => Hud.ByTip<Button>("PartCommands/CancelCannonTargetTip").PerformClick());
			_game.WaitFor(() => weapon.ExplicitTargets.CurDisplayedTarget == null);

			// The fuel tank's vent: a tenth of a full tank goes.
			var tank = SelectPart(new Vector2(2.5f, 3.5f));
			var storage = _game.Run(() => tank.GetComponent<Ships.Parts.Resources.ResourceStorage>(new Data.ID<PartComponentRules>("Storage")));
			_game.Run(() => storage.AddResources(50));
			_game.WaitFor(() => storage.ResourcesReadyToUse == 50);
			_game.Run(() => Hud.ByTip<Button>("PartCommands/VentFuelTip").PerformClick());
			_game.WaitFor(() => storage.ResourcesReadyToUse == 40);

			// Creative's Destroy, once confirmed, takes the selected part away.
			cannon = SelectPart(new Vector2(3.5f, -1));
			_game.Run(() => PartsMenuItem("CreativeMode/PartDestruct").PerformClick());
			_game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			_game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			_game.WaitFor(() => !_ship.Parts.Contains(cannon));
		}

		/// <summary>Selects the ship alone with a click on it, then clicks an entry of the ship card's menu.</summary>
		void ClickShipMenuItem(Ship ship, string key)
		{
			_game.Run(() => { Hud.Root.Sim.PlayerInput.ClearSelectedParts(); Hud.Root.Gui.ShipGui.CloseOpenToolboxes(); });
			Hud.Click(_game, _game.Run(() => Hud.ToScreen(ship.WorldCenter)));
			_game.WaitFor(() => Hud.Root.Sim.PlayerInput.GetSingleSelectedShip() == ship && Hud.Root.Gui.ShipGui.ShipsCard.Menu.IsActive);
			_game.Run(() =>
			{
				var menu = Hud.Root.Gui.ShipGui.ShipsCard.Menu;
				Assert.True(menu.PerformClick());
				Assert.True(TestWidgets.FindButton(menu.MenuBox, key).PerformClick());
			});
		}

		[Fact]
		public void TheShipCardAbandonsAndSelfDestructsShipsOnceConfirmed()
		{
			var center = _game.Run(() => Hud.ToScreen(_ship.WorldCenter));
			var scout = PlaceScout(center + new Vector2(-500, 0));

			// Abandon, answered No, keeps the ship; Yes leaves it to no one, without its crew.
			ClickShipMenuItem(scout, "Hud/AbandonShip");
			_game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			_game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option2Button.PerformClick());
			_game.Frames(5);
			Assert.Equal(_game.Run(() => _ship.Metadata.PlayerIndex), _game.Run(() => scout.Metadata.PlayerIndex));
			ClickShipMenuItem(scout, "Hud/AbandonShip");
			_game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			_game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			_game.WaitFor(() => scout.Metadata.PlayerIndex == -3 && scout.Crew.Assigned.Count == 0);

			// The salvage tool of the player's ship, then a click on a part of the abandoned one: the crew are sent to take it.
			var part = _game.Run(() => scout.Parts.First(p => p.Rules.ID.ToString() == "garvetix.cannon"));
			Hud.Click(_game, center);
			_game.WaitFor(() => Hud.Root.Sim.PlayerInput.GetSingleSelectedShip() == _ship);
			_game.Run(() => Hud.ByTip<ImageListItem>("Hud/SalvageTip").IsSelected = true);
			Hud.Click(_game, _game.Run(() => Hud.ToScreen(part.WorldCenter)));
			_game.WaitFor(() => _ship.Resources.IsSalvaging(part, Game.Multiplayer.MPValueType.Confirmed));

			// Self-destruct, once confirmed, destroys the self-destructible parts of another ship: its command is gone.
			var other = PlaceScout(center + new Vector2(500, 0));
			ClickShipMenuItem(other, "Hud/SelfDestruct");
			_game.WaitFor(() => App.Director.PeekState() is TwoButtonDialog);
			_game.Run(() => ((TwoButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
			_game.WaitFor(() => other.IsSelfDestructing);
			_game.WaitFor(() => !other.Parts.Any(p => p.Rules.IsSelfDestructible), TimeSpan.FromSeconds(60));
			Assert.False(_game.Run(() => other.Commands.CanExecuteCommands));
		}

		[Fact]
		public void ThePaintToolboxPaintsTheShipAndKeepsSchemesInTheSettings()
		{
			_game.Run(() => { Hud.Root.Sim.PlayerInput.ClearSelectedParts(); Hud.Root.Gui.ShipGui.CloseOpenToolboxes(); });
			Hud.Click(_game, _game.Run(() => Hud.ToScreen(_ship.WorldCenter)));
			_game.WaitFor(() => Hud.Root.Sim.PlayerInput.GetSingleSelectedShip() == _ship);

			// The roof's swatch opens a picker; the colour picked paints the roof.
			Hud.PaintRoof(_game, _ship, "FF0000");
			// The first decal layer's swatch paints that layer.
			_game.Run(() => Hud.Root.Gui.RootWidget.Descendants.OfType<Button>().First(b => b.ToolTips.TextProvider is Localization.FormattedKeyString f && f.Key == "PaintBox/DecalColorTipFmt").PerformClick());
			Hud.PickColor(_game, "00FF00");
			_game.WaitFor(() => _ship.Metadata.GetPaintScheme().RoofDecalColors[0] == Halfling.Graphics.Color.FromHex("00FF00FF"));

			// Save Scheme keeps the ship's paint in the settings file; a scheme's swatch paints it back.
			int schemes = _game.Run(() => Settings.PaintSchemes.Count);
			_game.Run(() => TestWidgets.FindButton(Hud.Root.Gui.ShipGui.PaintToolbox, "PaintBox/SaveScheme").PerformClick());
			Assert.Equal(schemes + 1, _game.Run(() => Settings.PaintSchemes.Count));
			Assert.Contains("PaintSchemes", File.ReadAllText(Paths.SettingsFile));
			Hud.PaintRoof(_game, _ship, "0000FF");
			_game.WaitFor(() => Hud.Root.Gui.RootWidget.Descendants.OfType<Button>().Count(b => b.ToolTips.TextProvider is Localization.KeyString k && k.Key == "PaintBox/ApplySchemeTip") == schemes + 1);
			_game.Run(() => Hud.Root.Gui.RootWidget.Descendants.OfType<Button>().Last(b => b.ToolTips.TextProvider is Localization.KeyString k && k.Key == "PaintBox/ApplySchemeTip").PerformClick());
			_game.WaitFor(() => _ship.Metadata.RoofBaseColor == Halfling.Graphics.Color.FromHex("FF0000FF"));

			// Set as Default makes the ship's paint the one of new ships.
			_game.Run(() => TestWidgets.FindButton(Hud.Root.Gui.ShipGui.PaintToolbox, "PaintBox/SetDefault").PerformClick());
			Assert.Equal(_game.Run(() => _ship.Metadata.GetPaintScheme()), Settings.DefaultPaintScheme);
			_game.Run(() => Hud.Root.Gui.ShipGui.CloseOpenToolboxes());
		}

		[Fact]
		public void EachToolboxKeyOpensItsToolboxAndASecondPressClosesIt()
		{
			_game.Run(() => { Hud.Root.Sim.PlayerInput.ClearSelectedParts(); Hud.Root.Gui.ShipGui.CloseOpenToolboxes(); Hud.Root.Gui.StateSelectionManager.ClearSelected(); });
			Hud.Click(_game, _game.Run(() => Hud.ToScreen(_ship.WorldCenter)));
			_game.WaitFor(() => Hud.Root.Sim.PlayerInput.GetSingleSelectedShip() == _ship);
			// The HUD button and the toolbox's close button share the key: the press that opens it doesn't close it too.
			var gui = _game.Run(() => Hud.Root.Gui.ShipGui);
			foreach (var (key, toolbox) in new (ViKey, Widget)[] { (ViKey.P, gui.PaintToolbox), (ViKey.C, gui.CrewToolbox), (ViKey.V, gui.ResourcesToolbox) })
			{
				Hud.Press(_game, key);
				Assert.True(_game.Run(() => toolbox.SelfActive), key + " opens its toolbox");
				Hud.Press(_game, key);
				_game.WaitFor(() => !gui.HasOpenToolbox);
			}
		}

		/// <summary>
		/// A click on the minimap's corner: the mouse over its click catcher, the left button pressed there, and released the
		/// next frame (the camera then goes to the corner's point).
		/// </summary>
		void ClickMinimapCorner(GameGui gui)
		{
			var catcher = _game.Run(() => gui.Minimap.Children.OfType<DynamicWidget>().First(w => w.AnchorRect == AnchorPresets.Fill));
			_game.Run(() => { App.Input.Mouse.MoveTo((IntVector2)(gui.Minimap.ScreenRect.TopLeft + new Vector2(4, 4))); catcher.SetMouseOver(true); });
			_game.Frames(1);
			_game.Run(() => { App.Input.Mouse.SetButtonDown(MouseButton.Left, true); catcher.InputStateController.SetState(InputState.Depressed); });
			_game.Frames(1);
			_game.Run(() => { App.Input.Mouse.SetButtonDown(MouseButton.Left, false); catcher.InputStateController.SetState(InputState.Normal); });
			_game.Frames(2);
			_game.Run(() => catcher.SetMouseOver(false));
		}

		bool ShipInView() => Hud.Root.Sim.WorldViewRect.IntersectsWith(_ship.WorldBoundingCircle);

		[Fact]
		public void TheMinimapMiniviewAndIndicatorsFollowTheSelectedShip()
		{
			_game.Run(() => { Hud.Root.Sim.PlayerInput.ClearSelectedParts(); Hud.Root.Gui.ShipGui.CloseOpenToolboxes(); });
			Hud.Click(_game, _game.Run(() => Hud.ToScreen(_ship.WorldCenter)));
			_game.WaitFor(() => Hud.Root.Sim.PlayerInput.GetSingleSelectedShip() == _ship);
			var gui = _game.Run(() => Hud.Root.Gui);
			// The ship in view: no miniview, and a mark on the minimap.
			_game.Frames(5);
			Assert.False(_game.Run(() => gui.Miniview.SelfActive || gui.HasIndicatorFor(_ship.IndicatorSource, true)));
			var mark = _game.Run(() => gui.Minimap.Children.Single(w => w.GetType().Name == "MinimapWidget"
				&& ((Simulation.ObjectIndicatorSource)w.GetType().GetProperty("Source")!.GetValue(w)!) == _ship.IndicatorSource));
			var markRect = _game.Run(() => mark.Rect);

			// A click on the minimap's corner takes the camera there, away from the ship: an indicator at the screen's
			// edge points at it, the miniview shows it, and its mark moved on the minimap.
			ClickMinimapCorner(gui);
			_game.WaitFor(() => !ShipInView() && gui.HasIndicatorFor(_ship.IndicatorSource, true) && gui.Miniview.SelfActive && gui.Miniview.TrackedShip == _ship);
			Assert.NotEqual(markRect, _game.Run(() => mark.Rect));

			// A click on the miniview brings the camera back to the ship; the miniview and the indicator go.
			_game.Run(() => Assert.True(gui.Miniview.Descendants.OfType<SceneViewportWidget>().Single().PerformAltClick(Input.Inputs.General.UIClick)));
			_game.WaitFor(() => ShipInView() && !gui.Miniview.SelfActive && !gui.HasIndicatorFor(_ship.IndicatorSource, true), TimeSpan.FromSeconds(30));

			// So does a focus click on the indicator.
			ClickMinimapCorner(gui);
			_game.WaitFor(() => !ShipInView() && gui.HasIndicatorFor(_ship.IndicatorSource, true));
			_game.Run(() => Assert.True(gui.GetIndicatorFor(_ship.IndicatorSource, true).PerformAltClick(Input.Inputs.General.UIFocusClick)));
			_game.WaitFor(ShipInView, TimeSpan.FromSeconds(30));
		}

		[Fact]
		public void EscapeClosesTheWindowThenTheToolboxThenDropsThePartsBeforeItOpensTheMenu()
		{
			// No tool chosen (Escape would first put it down), and no window open.
			_game.Run(() =>
			{
				Hud.Root.Sim.PlayerInput.ClearSelectedParts();
				Hud.Root.Gui.ShipGui.CloseOpenToolboxes();
				Hud.Root.Gui.StateSelectionManager.ClearSelected();
				foreach (var window in Hud.Root.Gui.FloatingWindows.Children.Where(w => w.IsActive).ToList())
					window.CloseButton.PerformClick();
			});
			Hud.Click(_game, _game.Run(() => Hud.ToScreen(_ship.WorldCenter)));
			_game.WaitFor(() => Hud.Root.Sim.PlayerInput.GetSingleSelectedShip() == _ship);
			_game.Run(() => Hud.Root.Gui.ShipGui.CrewButton.PerformClick());
			_game.Run(() => Hud.ByTip<Button>("CreativeMode/ShipLibraryTip").PerformClick());
			_game.WaitFor(() => Hud.Root.Gui.ShipGui.CrewToolbox.SelfActive && Hud.Root.Gui.FloatingWindows.Children.Any(w => w.IsActive));
			Hud.Press(_game, ViKey.Escape);
			_game.WaitFor(() => !Hud.Root.Gui.FloatingWindows.Children.Any(w => w.IsActive));
			Assert.True(_game.Run(() => Hud.Root.Gui.ShipGui.CrewToolbox.SelfActive));
			Hud.Press(_game, ViKey.Escape);
			_game.WaitFor(() => !Hud.Root.Gui.ShipGui.HasOpenToolbox);
			SelectPart(new Vector2(1.5f, -1));
			Hud.Press(_game, ViKey.Escape);
			_game.WaitFor(() => Hud.Root.Sim.PlayerInput.SelectedParts.Count == 0);
			Assert.IsType<GameRoot>(_game.Run(() => App.Director.PeekState()));
			Hud.Press(_game, ViKey.Escape);
			_game.WaitFor(() => App.Director.PeekState() is GameMenu);
			Hud.Press(_game, ViKey.Escape);
			_game.WaitFor(() => App.Director.PeekState() is GameRoot);
		}

		[Fact]
		public void TheShipInfoDialogWantsAFileNameAndKeepsTheDefaultAuthorWithoutChangingTheShip()
		{
			var (name, author) = _game.Run(() => (_ship.Metadata.PlainShipName, _ship.Metadata.Author));
			ClickShipMenuItem(_ship, "Hud/EditShipInfo");
			_game.WaitFor(() => App.Director.PeekState() is ShipInfoDialog);
			_game.Run(() =>
			{
				var info = ((ShipInfoDialog)App.Director.PeekState()!).RootWidget;
				var fields = info.Descendants.OfType<TextEditField>().ToList();
				var (nameField, authorField) = (fields.Single(t => t.Text == name), fields.Single(t => t.Text == author));
				var okay = TestWidgets.FindButton(info, "Misc/Okay");
				// A blank name, or one that can't be a file's, can't be taken.
				foreach (var bad in new[] { " ", "Gun/boat" })
				{
					nameField.Text = bad;
					Assert.False(okay.SelfInputActive);
				}
				nameField.Text = "Gunboat II";
				Assert.True(okay.SelfInputActive);
				// Set as Default keeps the author for new ships; Cancel leaves the ship as it was.
				authorField.Text = "Tester";
				Assert.True(TestWidgets.FindButton(info, "ShipInfo/SetDefaultAuthor").PerformClick());
				Assert.True(TestWidgets.FindButton(info, "Misc/Cancel").PerformClick());
			});
			_game.WaitFor(() => App.Director.PeekState() is GameRoot);
			Assert.Equal("Tester", _game.Run(() => Settings.DefaultAuthorName));
			Assert.Equal((name, author), _game.Run(() => (_ship.Metadata.PlainShipName, _ship.Metadata.Author)));
		}

		[Fact]
		public void TheSpeedKeysWorkWithTheHudShownOrHidden()
		{
			// Shown, Space pauses through the speed bar.
			Hud.Press(_game, ViKey.Space);
			_game.WaitFor(() => Hud.Root.Sim.IsPaused.Confirmed);
			// Ctrl+Shift+U hides the HUD; the game still takes Space, PageUp and PageDown.
			Hud.Press(_game, ViKey.Control, ViKey.Shift, ViKey.U);
			Assert.False(_game.Run(() => Hud.Root.Gui.RootWidget.SelfActive));
			Hud.Press(_game, ViKey.Space);
			_game.WaitFor(() => !Hud.Root.Sim.IsPaused.Confirmed);
			Hud.Press(_game, ViKey.PageUp);
			_game.WaitFor(() => Hud.Root.Sim.ClockScale.Confirmed == 2f);
			Hud.Press(_game, ViKey.PageDown);
			_game.WaitFor(() => Hud.Root.Sim.ClockScale.Confirmed == 1f);
			Hud.Press(_game, ViKey.Control, ViKey.Shift, ViKey.U);
			Assert.True(_game.Run(() => Hud.Root.Gui.RootWidget.SelfActive));
		}

		[Fact]
		public void AltEnterTogglesFullscreen()
		{
			Assert.Equal(Halfling.Windows.WindowMode.Windowed, _game.Run(() => App.Window.WindowMode));
			Hud.Press(_game, ViKey.Alt, ViKey.Enter);
			Assert.Equal(Settings.PreferBorderlessWindowToggle ? Halfling.Windows.WindowMode.Borderless : Halfling.Windows.WindowMode.Fullscreen, _game.Run(() => App.Window.WindowMode));
			Hud.Press(_game, ViKey.Alt, ViKey.Enter);
			Assert.Equal(Halfling.Windows.WindowMode.Windowed, _game.Run(() => App.Window.WindowMode));
		}
	}

	/// <summary>A jump on a creative game's map, in a program of its own (the game leaves its start node).</summary>
	public class NodeJumpHudTests
	{
		[Fact]
		public void TheNameOfTheNodeJumpedToShowsAtTheTopOfTheScreen()
		{
			using var game = new GameFixture();
			CreativeTests.StartNewGame(game);
			GalaxyMapTests.ShowMap(game);
			var node = game.Run(() => Hud.Root.CurrentMapNode.Connections.First());
			// A click on the node takes the game there.
			Hud.Click(game, game.Run(() => Hud.Root.Map.Viewport.TransformScreenPointFromWorld(node.Location)));
			game.WaitFor(() => Hud.Root.CurrentMapNode == node && !Hud.Root.IsDoingNodeJump);
			Assert.Contains(game.Run(() => Hud.Root.Gui.RootWidget.Children.OfType<Label>().Select(l => l.Text).ToList()), t => t == node.Name);
		}
	}

	/// <summary>A career whose player hits the station, in a program of its own (its factions hunt the player).</summary>
	public class CareerHudTests
	{
		[Fact]
		public void WhileThePlayerIsWantedABarShowsTheWantedTimeLeft()
		{
			using var career = new CareerGame();
			GameFixture game = career.Game;
			var bar = game.Run(() => CareerGame.Current!.Gui.CurrenciesBox.Children.OfType<ProgressBar>().Single(b => (b.ToolTips.TextProvider as Localization.KeyString)?.Key == "Hud/WantedTip"));
			Assert.False(game.Run(() => bar.SelfActive));
			// A hit of the player's on the station: the factions that see it want the player, and the bar shows the whole time.
			game.Run(() =>
			{
				var sim = CareerGame.Current!.Sim;
				using (sim.PushCurrentActionSourcePlayer(CareerGame.Player.Metadata.PlayerIndex))
					sim.Mode.OnPartDamaged(CareerComms.Station, CareerComms.Station.Parts.First(), 1);
			});
			game.WaitFor(() => bar.SelfActive && bar.Value == 1);
			// Once no ship of the player's is in their sight, the time runs out.
			CareerGameOverTests.AbandonTheShip(game);
			game.WaitFor(() => bar.SelfActive && bar.Value < 1);
		}
	}

	/// <summary>Orders through the minimap, in a program of its own (the ship flies off).</summary>
	public class MinimapCommandTests
	{
		[Fact]
		public void ARightClickOnTheMinimapSendsTheSelectedShipToThePointThere()
		{
			using var game = new GameFixture();
			var ship = Hud.PlayTest(game, "Scout");
			var minimap = game.Run(() => Hud.Root.Gui.Minimap);
			var at = game.Run(() => minimap.ScreenRect.TopLeft + new Vector2(20, 20));
			game.Run(() => { App.Input.Mouse.MoveTo((IntVector2)at); minimap.SetMouseOver(true); });
			game.Frames(2);
			var point = game.Run(() => minimap.WorldMouseLoc!.Value);
			Hud.Click(game, at, MouseButton.Right);
			game.Run(() => minimap.SetMouseOver(false));
			game.WaitFor(() => ship.Commands.CurDisplayedCommand is Ships.Commands.MoveCommand move && move.Location!.Value.DistanceTo(point) < 1f);
		}
	}

	/// <summary>Lost-ship rescue: a ship with unsaved edits that leaves the sim is saved to the user's Lost Ships, in a program of its own.</summary>
	public class LostShipTests
	{
		[Fact]
		public void AnEditedShipLeftBehindIsSavedToTheLostShips()
		{
			using var game = new GameFixture();
			string folder = game.Run(() => (string)Paths.LostShipsFolder);
			// Twice: a play-tested ship, painted, then the game quit to the title screen; the second is saved beside the first.
			foreach (var (color, file) in new[] { ("FF0000", "Scout.ship.png"), ("00FF00", "Scout (2).ship.png") })
			{
				var ship = Hud.PlayTest(game, "Scout");
				Assert.False(game.Run(() => ship.Metadata.HasUnsavedChanges));
				Hud.PaintRoof(game, ship, color);
				Assert.True(game.Run(() => ship.Metadata.HasUnsavedChanges));
				game.Run(() => Hud.Root.Gui.ShipGui.CloseOpenToolboxes());
				Hud.Press(game, ViKey.Escape);
				game.WaitFor(() => App.Director.PeekState() is GameMenu);
				game.Run(() => TestWidgets.FindButton(((GameMenu)App.Director.PeekState()!).RootWidget, "GameMenu/Quit").PerformClick());
				game.WaitFor(() => App.Director.PeekState() is ThreeButtonDialog);
				game.Run(() => ((ThreeButtonDialog)App.Director.PeekState()!).Option1Button.PerformClick());
				game.WaitFor(() => App.Director.PeekState() is TitleScreen && File.Exists(Path.Combine(folder, file)), TimeSpan.FromSeconds(60));
				var saved = game.Run(() => Ship.Load(Path.Combine(folder, file)));
				Assert.Equal(Halfling.Graphics.Color.FromHex(color + "FF"), saved.Metadata.RoofBaseColor);
			}
			// An unedited ship is not saved.
			Hud.PlayTest(game, "Gunboat");
			game.Run(() => App.Director.PopState(App.Director.PeekState()!));
			game.WaitFor(() => App.Director.PeekState() is TitleScreen);
			game.Frames(10);
			Assert.Equal(2, Directory.GetFiles(folder).Length);
		}
	}
}
