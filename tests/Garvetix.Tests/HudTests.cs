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
			game.Run(() => App.Input.Mouse.MoveTo(new IntVector2(800, 450)));
			game.Run(() => ((OneButtonDialog)App.Director.PeekState()!).Button.PerformClick());
			game.WaitFor(() => App.Director.PeekState() is TitleScreen);
			game.Run(() => TestWidgets.FindButton(((TitleScreen)App.Director.PeekState()!).RootWidget, "TitleScreen/ShipLibrary").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is ShipLibraryDialog);
			var dialog = game.Run(() => (ShipLibraryDialog)App.Director.PeekState()!);
			game.Run(() => dialog.RootWidget.Descendants.OfType<ShipFolderItem>().Single(f => (f.TextProvider as Localization.KeyString)?.Key == "ShipLibraries/BuiltIn").PerformClick());
			game.WaitFor(() => dialog.RootWidget.Descendants.OfType<ImageListItem>().Any(i => i.Text == "Gunboat"));
			game.Run(() => dialog.RootWidget.Descendants.OfType<ImageListItem>().Single(i => i.Text == "Gunboat").PerformClick());
			game.Run(() => TestWidgets.FindButton(dialog.RootWidget, "ShipLibrary/OkayPlaytest").PerformClick());
			game.WaitFor(() => App.Director.PeekState() is GameRoot);
			Ship = game.Run(() => Hud.Root.Sim.PlayerInput.SelectedShips.Single());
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

	static class Hud
	{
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

		[Fact]
		public void ThePartsCardControlsTheSelectedParts()
		{
			var cannon = SelectPart(new Vector2(1.5f, -1));
			Assert.Equal("garvetix.cannon", cannon.Rules.ID.ToString());
			var weapon = _game.Run(() => Ships.Parts.Weapons.Weapon.GetAllOnPart(cannon).Single());
			Assert.True(_game.Run(() => weapon.IsOperational));

			// The cannon's power switch: off, the cannon is not operational; on again, it is.
			var btn = _game.Run(() => Hud.ByTip<Button>("PartCommands/CannonOnTip"));
			var toggle = _game.Run(() => Ships.Parts.UI.PartUIToggle.GetOnPart(cannon, new Data.ID<PartToggleGuiRules>("garvetix.cannon_power")));
			string dbg = _game.Run(() => $"active {btn.IsActive} {btn.SelfInputActive} click {btn.PerformClick()} mode {toggle.Mode} op {toggle.IsOperational} type {btn.GetType().Name}");
			_game.Frames(10);
			dbg += _game.Run(() => $" after mode {toggle.Mode} weapon {weapon.IsOperational}");
			Assert.Fail(dbg);
			_game.Run(() => Hud.ByTip<Button>("PartCommands/CannonOffTip").PerformClick());
			_game.WaitFor(() => weapon.IsOperational);
		}
	}
}
