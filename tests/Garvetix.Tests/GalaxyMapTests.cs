using System;
using System.Linq;
using System.Reflection;
using Garvetix.GalaxyMap;
using Garvetix.Game;
using Halfling;
using Halfling.Geometry;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>The galaxy map of a career, as its player sees it.</summary>
	public class GalaxyMapTests : IClassFixture<CareerGame>
	{
		readonly GameFixture _game;

		public GalaxyMapTests(CareerGame career) => _game = career.Game;

		static GameRoot Root => CareerGame.Current!;

		/// <summary>The text the map draws beside a node.</summary>
		static string NodeText(MapNode node) => ((Halfling.Graphics.Text.TextRenderer)typeof(MapNode).GetField("_tr", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(node)!).Text;

		/// <summary>Opens the galaxy map of the game and waits until it is shown in full.</summary>
		internal static void ShowMap(GameFixture game)
		{
			game.Run(() => ShipJobs.Root.Gui.ToggleMapButton.PerformClick());
			game.WaitFor(() => ShipJobs.Root.ShowMap && ShipJobs.Root.MapDisplayFactor == 1);
		}

		[Fact]
		public void TheNodeUnderTheMouseIsNamedWithItsFactionAndTheUnvisitedNodesShowTheirFog()
		{
			ShowMap(_game);
			var node = _game.Run(() => Root.CurrentMapNode.Connections.First());
			_game.Run(() => App.Input.Mouse.MoveTo((IntVector2)Root.Map.Viewport.TransformScreenPointFromWorld(node.Location)));
			_game.WaitFor(() => NodeText(node).StartsWith(node.Name));
			_game.Run(() =>
			{
				// The node's name, and under it the faction that holds it.
				var faction = GameApp.Rules.GetFactionRules(node.ControllingFaction!.Value);
				Assert.Equal($"{node.Name}{Environment.NewLine}{faction.TextIconXml}<s16><gray>{faction.NameKey.Text}</gray></s16>", NodeText(node));
				// The players are at the start node: it is clear, the others are under the fog of the unvisited.
				Assert.False(CareerGame.Career.ShowNodeUnvisited(Root.CurrentMapNode));
				Assert.All(Root.Map.Nodes.Where(n => n != Root.CurrentMapNode), n => Assert.True(CareerGame.Career.ShowNodeUnvisited(n)));
				Root.Gui.ToggleMapButton.PerformClick();
			});
			_game.WaitFor(() => !Root.ShowMap && Root.MapDisplayFactor == 0);
		}
	}
}
