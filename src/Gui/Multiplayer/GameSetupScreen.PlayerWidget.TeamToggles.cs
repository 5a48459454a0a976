using Halfling.Gui;

namespace Garvetix.Gui.Multiplayer;

partial class GameSetupScreen
{
	private partial class PlayerWidget
	{
		/// <summary>
		/// Adds to the host's menu of a player the radio entry that moves the player to a team
		/// (-5: the observers). It is selected while the player is on that team; its text,
		/// visibility and input follow the mode in RefreshTeamToggles.
		/// </summary>
		private static void AddTeamToggle(PlayerWidget playerWidget, int team, GameSetupScreen gss, MenuCategory menu)
		{
			MenuToggleItem toggle = null!;
			toggle = menu.AddToggleItem(MenuToggleItem.Style.Radio, (Halfling.Gui.Components.Text.ITextProvider?)null, playerWidget.Team == team,
				onClick: (_, _) =>
				{
					if (playerWidget.Team != team)
						gss._setTeamRpc.Invoke(playerWidget.PlayerID, team);
					// The team setter selects the toggle of the team the player ends up on; a
					// click on the current team keeps its toggle selected.
					toggle.IsSelected = playerWidget.Team == team;
				});
			playerWidget._teamToggles.Add(team, toggle);
		}
	}
}
