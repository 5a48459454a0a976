using System;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Localization;
using Halfling.Gui;

namespace Garvetix.Modes.Career.Missions
{
	/// <summary>
	/// The career log's page of the player's standing with each faction: its reputation and the
	/// title that goes with it, kept current as reputations change.
	/// </summary>
	internal class ReputationTab
	{
		public ReputationTab(ScrollBox pageBox, GameRoot game)
		{
			if (pageBox == null) throw new ArgumentNullException(nameof(pageBox));
			if (game == null) throw new ArgumentNullException(nameof(game));

			var career = (CareerGameModeManager)game.Mode;
			pageBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

			foreach (FactionRules faction in GameApp.Rules.Factions)
			{
				var label = new Label();
				label.TextRenderer.XmlFormatting = true;
				label.AutoSize.AutoHeightMode = AutoSizeMode.ContentSize;
				label.BeforeFrameInput += (s, e) => label.TextProvider = Strings.KeyStringFmt("ReputationLog/FactionFmt",
					faction.TextIconXml + faction.NameKey.Text,
					career.GetFactionReputation(faction.ID),
					career.GetCurrentReputationTitle(faction.ID).NameKey);
				pageBox.AddChild(label);
			}
		}
	}
}
