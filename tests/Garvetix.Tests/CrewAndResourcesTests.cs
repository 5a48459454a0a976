using System;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Gui.Crew;
using Garvetix.Game.Gui.Resources;
using Garvetix.Gui;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>
	/// A creative game started from the title screen, in which the player has built two ships side by
	/// side with the build toolbox, each a cockpit, crew quarters, a cargo hold and an airlock, and given
	/// them their crew with the creative ship menu; the second ship then got more crew quarters.
	/// </summary>
	public sealed class CrewGameFixture : IDisposable
	{
		public GameFixture Game { get; } = new GameFixture();
		internal Ship Ship1 { get; }
		internal Ship Ship2 { get; }

		public CrewGameFixture()
		{
			var game = Game;
			CreativeTests.StartNewGame(game);
			for (int i = 0; i < 10; i++)
			{
				game.Run(() => App.Input.Mouse.Scroll(1));
				game.Frames(1);
			}
			game.Frames(30);
			Ship1 = Build(new Vector2(650, 450));
			Ship2 = Build(new Vector2(800, 450));
			ShipJobs.Select(game, Ship2);
			game.Run(() => ShipJobs.Root.Gui.ShipGui.BuildButton.IsSelected = true);
			ShipJobs.Place(game, Ship2, "Systems", "Parts/CrewQuarters", new IntVector2(2, 2));
			game.Run(() => ShipJobs.Root.Gui.ShipGui.BuildButton.IsSelected = false);
			game.WaitFor(() => Ship2.Crew.RemainingCrewCapacity == 2);
		}

		Ship Build(Vector2 at)
		{
			var ship = ShipJobs.NewShip(Game, at);
			ShipJobs.Place(Game, ship, "Systems", "Parts/Cockpit", new IntVector2(0, 0));
			ShipJobs.Place(Game, ship, "Systems", "Parts/CrewQuarters", new IntVector2(2, 0));
			ShipJobs.Place(Game, ship, "Systems", "Parts/CargoHold", new IntVector2(0, 2));
			ShipJobs.Place(Game, ship, "Systems", "Parts/Airlock", new IntVector2(0, -1));
			Game.Run(() => ShipJobs.Root.Gui.ShipGui.BuildButton.IsSelected = false);
			Game.Frames(5);
			// The creative ship menu's reset gives the new ship its full crew.
			ShipJobs.Select(Game, ship);
			Game.Run(() =>
			{
				var menu = ShipJobs.Root.Gui.ShipGui.ShipsCard.Menu;
				menu.PerformClick();
				TestWidgets.FindButton(menu.MenuBox, "CreativeMode/ResetCrew").PerformClick();
			});
			Game.WaitFor(() => ship.Crew.Assigned.Count == 2);
			return ship;
		}

		public void Dispose() => Game.Dispose();
	}

	/// <summary>The crew and resources of ships: squads, crew moving between ships, cargo, transfers, salvage.</summary>
	public class CrewAndResourcesTests : IClassFixture<CrewGameFixture>
	{
		readonly GameFixture _game;
		readonly Ship _ship1, _ship2;

		public CrewAndResourcesTests(CrewGameFixture fixture)
		{
			_game = fixture.Game;
			_ship1 = fixture.Ship1;
			_ship2 = fixture.Ship2;
		}

		static GameRoot Root => ShipJobs.Root;

		static Data.ID<Resources.ResourceRules> Metal => GameApp.Rules.Resources.Single(r => r.ID.ToString() == "garvetix.metal").ID;

		/// <summary>Selects the ship alone and opens one of its toolboxes with its button.</summary>
		void OpenToolbox(Ship ship, Func<ToggledImageButton> button)
		{
			ShipJobs.Select(_game, ship);
			_game.Run(() => button().PerformClick());
			_game.WaitFor(() => Root.Gui.ShipGui.CurOpenToolbox != null);
		}

		/// <summary>Places a metal nugget a few cells off the ship's airlock, and has the ship's crew collect it with the salvage tool.</summary>
		void CollectNugget(Ship ship)
		{
			int before = _game.Run(() => ship.Resources.GetResourceTotal(Metal));
			var at = ShipJobs.AtCell(_game, ship, new Vector2(0.5f, -4));
			_game.Run(() => ShipJobs.ByTip<Button>("CreativeMode/DoodadsTip").PerformClick());
			_game.Run(() => ShipJobs.ByTip<ImageListItem>("Doodads/Metal").IsSelected = true);
			ShipJobs.Click(_game, at);
			_game.Run(() => Root.Gui.StateSelectionManager.ClearSelected());
			ShipJobs.Select(_game, ship);
			_game.Run(() => ShipJobs.ByTip<ImageListItem>("Hud/SalvageTip").IsSelected = true);
			ShipJobs.Click(_game, at);
			_game.WaitFor(() => ship.Resources.GetResourceTotal(Metal) == before + 10, TimeSpan.FromSeconds(90));
		}

		[Fact]
		public void TheCrewToolboxAddsAndRenamesSquads()
		{
			OpenToolbox(_ship1, () => Root.Gui.ShipGui.CrewButton);
			Assert.True(_game.Run(() => Root.Gui.ShipGui.CrewToolbox.SelfActive));
			int before = _game.Run(() => _ship1.Roles.Count);
			_game.Run(() => ShipJobs.ByTip<ImageButton>("CrewBox/AddSquadTip").PerformClick());
			_game.WaitFor(() => _ship1.Roles.Count == before + 1);
			_game.Frames(2);
			// The new squad's name is typed into its row.
			_game.Run(() =>
			{
				var field = Root.Gui.ShipGui.CrewToolbox.Descendants.OfType<TextEditField>().Last();
				field.FocusController.Focus();
				field.Text = "";
				field.TypeText("Gunners");
				field.FocusController.RelinquishFocus();
			});
			_game.WaitFor(() => _ship1.Roles.Last().Name == "Gunners");
			_game.Run(() => Root.Gui.ShipGui.CloseOpenToolboxes());
		}
	}
}
