/*
 * GUI image tied to one capture point. It fills its parent's height, takes its width from its
 * content, and calls RefreshIcon at construction and again whenever the point's Team changes.
 */
using System;
using Halfling.Geometry;
using Halfling.Gui;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Localization;
using Garvetix.Simulation;

namespace Garvetix.Modes.Pvp.Domination
{
	internal partial class CapturePointIcon : Image
	{
		public DominationModeRules Rules { get { return GameApp.Rules.DominationMode; } }

		public GameRoot Game { get; }
		public SimRoot Sim { get { return Game.Sim; } }
		public DominationGameModeManager GameMode { get { return (DominationGameModeManager)Game.Mode; } }
		public DominationSimModeManager SimMode { get { return (DominationSimModeManager)Sim.Mode; } }
		public CapturePoint CapturePoint { get; }


		public CapturePointIcon(GameRoot game, CapturePoint cp)
		{
			if (game == null) throw new ArgumentNullException(nameof(game));
			if (cp == null) throw new ArgumentNullException(nameof(cp));

			Game = game;
			CapturePoint = cp;

			PercentileHeight = 100;
			AutoSize.AutoWidthMode = AutoSizeMode.ContentSize;
			
			Sprite.ScaleMode = SpriteScaleMode.MaxFit;

			_curTeam = cp.Team;
			RefreshIcon();

			this.BeforeDrawWhileActive(OnUpdatingUIState);
		}


		private int _curTeam;
		/// <summary>
		/// Runs before each draw while active. Since Team stays -1 until a capture completes,
		/// partial capture progress never triggers a refresh.
		/// </summary>
		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			if (CapturePoint.Team != _curTeam)
			{
				_curTeam = CapturePoint.Team;
				RefreshIcon();
			}
		}
	}
}
