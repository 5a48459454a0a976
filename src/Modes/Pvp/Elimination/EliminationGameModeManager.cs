/*
 * Game-side manager for the elimination mode. It creates the matching sim manager and treats a
 * player as defeated once no ship carries their index. It also adds a health bar with a team label
 * for each team, plus a Health scoreboard column. Both the bars and the scoreboard read the
 * fractions of starting ship value computed by EliminationSimModeManager, and the bars also mark
 * the DestructionGoal threshold from the init.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.GalaxyMap;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Multiplayer;
using Garvetix.Simulation;
using Garvetix.Ships;

namespace Garvetix.Modes.Pvp.Elimination
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "EliminationMode")]
	internal class EliminationGameModeManager : PvpGameModeManager
	{
		public EliminationModeRules Rules { get { return GameApp.Rules.EliminationMode; } }
		
		public EliminationSimModeManager SimMode { get { return (EliminationSimModeManager)Sim.Mode; } }
		
		public new EliminationInit Init { get { return (EliminationInit)base.Init; } }


		public EliminationGameModeManager(GameRoot game, EliminationInit init) : base(game, init) { }

		[GenericConstructor]
		protected EliminationGameModeManager(GenericSerialReader reader) : base(reader) { }


		public override SimModeManager CreateSimMode(SimRoot sim, MapNode mapNode)
		{
			return new EliminationSimModeManager(sim);
		}

		public override bool IsPlayerDefeated(int playerIndex)
		{
			// All is true for an empty ship list, so once no ships are left every player counts as
			// defeated.
			return base.IsPlayerDefeated(playerIndex)
				|| Sim.Ships.All(s => s.Metadata.PlayerIndex != playerIndex);
		}

		protected override void CreateModeSpecificGui()
		{
			base.CreateModeSpecificGui();

			int iTeam = 0;
			foreach (int team in Teams)
			{
				// Even positions fill right to left and odd ones left to right, so neighbouring
				// bars fill in mirrored directions.
				var horizFillMode = (iTeam % 2 == 0) ? HorizontalFillMode.RightToLeft : HorizontalFillMode.LeftToRight;
				Rect rect;
				// With more than two teams, bars are 150 wide in rows of four spaced 40 apart; for
				// example, the sixth team (iTeam 5) lands at x 50, y 50.
				if (Teams.Count > 2)
				{
					float x;
					switch (iTeam % 4)
					{
						case 0: x = -200; break;
						case 1: x =   50; break;
						case 2: x = -360; break;
						case 3: x =  210; break;
						default: throw new Exception("Internal error.");
					}
					float y = 10 + (iTeam / 4) * 40;
					rect = new Rect(x, y, 150, 15);
				}
				else
				{
					// With one or two teams, bars are 300 wide and sit mirrored about the top
					// centre, spanning -350 to -50 and 50 to 350.
					switch (iTeam % 2)
					{
						case 0: rect = new Rect(-350, 10, 300, 20); break;
						case 1: rect = new Rect( 50, 10, 300, 20); break;
						default: throw new Exception("Internal error.");
					}
				}

				CreateTeamHealthBar(team, rect, horizFillMode);
				iTeam++;
			}
		}

		/// <summary>
		/// Builds one bar and a label beneath it, both anchored to the top centre and registered as
		/// indicator blockers; the bar refreshes its value and colour before every draw.
		/// </summary>
		protected void CreateTeamHealthBar(int team, Rect rect, HorizontalFillMode fillMode)
		{
			ProgressBar bar = new ProgressBar(WidgetRules.Instance.ProgressBarWhite);
			bar.AnchorRect = AnchorPresets.TopCenter;
			bar.Rect = rect;
			bar.Fill.HorizontalFillMode = fillMode;

			bar.ToolTips.TextProvider = Strings.KeyString($"{GetKeyStringGroup()}/TeamStrengthTip");
			bar.ToolTipDisplay = Game.Gui.ToolTipLabelBelow;
			// Inserting at 0 and 1 keeps each bar directly ahead of its label in the child list,
			// in front of anything added earlier.
			Game.Gui.RootWidget.Children.Insert(0, bar);
			Game.Gui.IndicatorBlockers.Add(bar);

			Label label = new Label();
			label.AnchorRect = AnchorPresets.TopCenter;
			// The label sits directly below the bar with the same x and width, and its height
			// grows to fit the text.
			label.Rect = new Rect(rect.X, rect.Bottom, rect.Width, 0);
			label.AutoSize.AutoHeightMode = AutoSizeMode.ContentSize;
			label.TextProvider = GetTeamName(team);
			label.TextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Center;
			label.TextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Top;
			label.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
			Game.Gui.RootWidget.Children.Insert(1, label);
			Game.Gui.IndicatorBlockers.Add(label);

			bar.BeforeDrawWhileActive(_UpdateBarState);

			void _UpdateBarState(object sender, EventArgs e)
			{
				// The value is the team's current ship value over its starting value, so 0.4 means
				// 40% of the fleet value remains.
				float value = SimMode.CalculateTeamValueFraction(team);
				bar.Value = value;

				// EmptyValue marks the elimination threshold: with a DestructionGoal of 0.75 it is
				// 0.25, the fraction at or below which the sim stops counting the team as
				// remaining.
				bar.EmptyValue = (Init.DestructionGoal > 0)
					? (1 - Init.DestructionGoal)
					: 0;

				// Blends in HSVA space from the zero-health colour to the full-health colour by
				// the same fraction, then applies the result to all nine slices of the fill.
				Halfling.Graphics.Color color = Color.LerpHSVA(
					Rules.ZeroHealthColor, Rules.FullHealthColor, value);

				bar.ProgressNineSlice.TopLeftSprite.VertexColor = color;
				bar.ProgressNineSlice.TopSprite.VertexColor = color;
				bar.ProgressNineSlice.TopRightSprite.VertexColor = color;
				bar.ProgressNineSlice.LeftSprite.VertexColor = color;
				bar.ProgressNineSlice.CenterSprite.VertexColor = color;
				bar.ProgressNineSlice.RightSprite.VertexColor = color;
				bar.ProgressNineSlice.BottomLeftSprite.VertexColor = color;
				bar.ProgressNineSlice.BottomSprite.VertexColor = color;
				bar.ProgressNineSlice.BottomRightSprite.VertexColor = color;
			}
		}

		protected override void GetScoreboardColumns(List<Scoreboard.ColumnInfo> columns)
		{
			base.GetScoreboardColumns(columns);
			// Health shows each player's and each team's value fraction.
			columns.Add(new Scoreboard.ColumnInfo(
				Strings.KeyString($"{GetKeyStringGroup()}/Scoreboard/Health"),
				playerID => SimMode.CalculatePlayerValueFraction(GetPlayerIndex(playerID)),
				team => SimMode.CalculateTeamValueFraction(team))
			{
				// Truncated rather than rounded, so 0.876 displays as 87%.
				FormatValue = value => $"{(int)(value * 100)}%"
			});
		}

		protected sealed override PvpModeRules GetPvpModeRules() { return Rules; }

		protected override string GetKeyStringGroup() { return "EliminationMode"; }
	}
}
