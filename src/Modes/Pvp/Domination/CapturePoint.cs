/*
 * Models one capture zone for the domination mode. Each fixed tick it finds which team's
 * qualifying ships sit inside its circle, then moves capture progress toward or away from 1. It
 * flips ownership when progress reaches 1 or 0. Progress changes by Interval / TimeToCapture while
 * the point is not owned and by Interval / TimeToUncapture while it is, and a completed capture
 * pays the capturing team a one-off bonus. Owner, capture flag and progress are serialized and fed
 * into the integrity hash.
 */
using System;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Input;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Simulation;
using Garvetix.Ships;
using CS = Garvetix.Simulation;
using Garvetix.GalaxyMap;

namespace Garvetix.Modes.Pvp.Domination
{
	[ReflectiveSerialization(Explicit = true)]
	internal partial class CapturePoint : SceneComponent
	{
		/// <summary>
		/// Team owning the point, or the team partway through capturing it; -1 when neither.
		/// </summary>
		[Serialize] private int _team;
		[Serialize] private Interpolated<float> _captureProgress;
		[Serialize] private bool _isCaptured;
		/// <summary>
		/// Null when no qualifying ship is inside, a team index when only one team is, -1 when
		/// several teams mix and the owner has a ship there, -2 when several mix without the owner.
		/// </summary>
		[Serialize] private int? _occupyingTeam;
		private Time _fullCaptureTime;
		private Time _teamChangeTime;
		private float? _clockScale;
		private readonly TextRenderer _tr;

		public CapturePointRules Rules { get; }
		public DominationModeRules ModeRules { get { return GameApp.Rules.DominationMode; } }

		public GameRoot Game { get { return Sim?.Game; } }

		/// <summary>
		/// Null until the component's root is a SimRoot; Game is then null as well.
		/// </summary>
		public SimRoot Sim { get { return RootNode as SimRoot; } }
		public DominationGameModeManager GameMode { get { return (DominationGameModeManager)Game.Mode; } }
		public DominationSimModeManager SimMode { get { return (DominationSimModeManager)Sim.Mode; } }

		public Vector2 Location { get; }
		public Circle Circle => new Circle(Location, Rules.Radius);

		/// <summary>
		/// Reads -1 while not captured, even mid-capture, so callers only ever see completed
		/// ownership.
		/// </summary>
		public int Team => _isCaptured ? _team : -1;
		/// <summary>
		/// Mixed occupancy (-1 or -2) always counts as contested, because it either differs from
		/// the owner or the point is unowned.
		/// </summary>
		public bool IsContested => _occupyingTeam.HasValue && (_team < 0 || _occupyingTeam != _team);

		public int Income { get; }


		public CapturePoint(CapturePointRules rules, Vector2 location, int startingTeam, DominationInit init, int nameIndex)
		{
			Rules = rules ?? throw new ArgumentNullException(nameof(rules));
			Location = location;

			// The cast truncates toward zero, so a base income of 50 with an IncomeRate of 1.5
			// gives 75, and 10 with a rate of 0.99 gives 9.
			Income = (int)(init.CapturePointIncome * rules.IncomeRate);

			FixedUpdateBucket = 18;
			RenderBucket = -1030;
			RenderLayer = 4;

			_team = startingTeam;

			// A non-negative starting team begins fully captured at progress 1, while -1 starts
			// neutral at 0.
			_isCaptured = (startingTeam >= 0);
			_captureProgress.Set(_isCaptured ? 1 : 0);

			_tr = new TextRenderer("", IntRect.Zero, PerformanceMode.Default);
			_tr.Font = WidgetRules.Instance.ShadowFont;
			_tr.HAlignment = Halfling.Graphics.Text.HAlignment.Center;
			_tr.VAlignment = Halfling.Graphics.Text.VAlignment.Top;
			_tr.XmlFormatting = true;
			_tr.Clip = false;
			_tr.UseOrthographicTransforms = false;
		}


		/// <summary>
		/// Only the owner, the captured flag and the current progress enter the hash, since
		/// occupancy is recomputed from ships every tick.
		/// </summary>
		public void GetIntegrityHash(IntegrityHash iHash)
		{
			_team.GetIntegrityHash(iHash);
			_isCaptured.GetIntegrityHash(iHash);
			_captureProgress.Current.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// Calls the same DrawPoint as Draw, passing the minimap thickness scale times the pixel
		/// scale instead of the camera's world scale.
		/// </summary>
		public void DrawForMinimap(float pixelScale)
		{
			DrawPoint(Rules.MinimapThicknessScale * pixelScale);
		}

		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			_occupyingTeam = GetOccupyingTeam();
			int localTeam = Game.LocalPlayerState.Team;

			// Holds the progress from before this tick, so a crossing of 1 is detected on exactly
			// one tick.
			float prevOldProgress = _captureProgress;
			float newProgress = _captureProgress;

			if (_isCaptured)
			{
				// When the point is empty or holds only the owner, progress recovers toward 1 at
				// the uncapture rate, and _fullCaptureTime is stamped on the tick it first reaches
				// 1.
				if (!_occupyingTeam.HasValue || (_occupyingTeam == _team))
				{
					newProgress += fixedUpdater.Interval / Rules.TimeToUncapture;

					if (prevOldProgress < 1 && newProgress >= 1)
					{
						_fullCaptureTime = App.Clock.Time;
					}
				}
				else
				{
					// An occupant of -1 means the owner still has a ship inside, so progress
					// freezes; a lone enemy team, or a mix without the owner (-2), drains it.
					if (_occupyingTeam.HasValue && (_occupyingTeam >= 0 || _occupyingTeam == -2))
					{
						newProgress -= fixedUpdater.Interval / Rules.TimeToUncapture;
						if (newProgress <= 0)
						{
							// At 0 the point goes neutral and remembers the former owner; only
							// that owner's local players hear the deactivate sound.
							_isCaptured = false;
							_prevCapturedTeam = _team;
							_team = -1;
							_teamChangeTime = App.Clock.Time;

							if (_prevCapturedTeam == localTeam)
							{
								App.Audio.Play(Rules.DeactivateSound, AudioGroups.Interface, loop: false);
							}
						}
						else if (prevOldProgress >= 1)
						{
							// Only the first draining tick after full progress lands here,
							// stamping the time and alerting the owner's local players.
							_fullCaptureTime = App.Clock.Time;
							if (_team == localTeam)
							{
								App.Audio.Play(Rules.AlertSound, AudioGroups.Interface, loop: false);
							}
						}
					}
				}
			}
			else
			{
				// A non-negative _team while the point is not captured means that team is partway
				// through a capture.
				if (_team >= 0)
				{
					if (_team == _occupyingTeam)
					{
						// For example, with TimeToCapture 20 and an interval of 0.05, each tick
						// adds 0.0025, so a clean capture from 0 takes 400 ticks.
						newProgress += fixedUpdater.Interval / Rules.TimeToCapture;
						if (newProgress >= 1)
						{
							_isCaptured = true;
							_prevCapturedTeam = -1;
							_teamChangeTime = App.Clock.Time;
							_fullCaptureTime = App.Clock.Time;

							// The capture bonus is Income times CaptureBonus, truncated to an int.
							GameMode.AddTeamIncome(_team, (int)(Income * Rules.CaptureBonus));
							if (_team == localTeam)
							{
								App.Audio.Play(Rules.ActivateSound, AudioGroups.Interface, loop: false);
							}
						}
					}
					else
					{
						// Any other occupancy, including none or a mix, drains the partial
						// capture; at 0 the point forgets the capturing team.
						newProgress -= fixedUpdater.Interval / Rules.TimeToCapture;
						if (newProgress <= 0)
						{
							_team = -1;
						}
					}
				}
				else
				{
					// Only a single team can start a capture; null, -1 and -2 all compare false
					// here, so a neutral point stays idle.
					if (_occupyingTeam >= 0)
					{
						newProgress += fixedUpdater.Interval / Rules.TimeToCapture;
						_team = _occupyingTeam.Value;
					}
				}
			}
			// Clamping keeps progress in [0, 1], so overshoot past either end never carries into
			// the next tick.
			_captureProgress.Update(Mathx.Clamp01(newProgress));
        }

		private int? GetOccupyingTeam()
        {
			int? occupyingTeam = null;
			bool hasAlly = false;
			using (var pooledShips = TempList<Ship>.Alloc())
			{
				// A ship qualifies if it has a team, is significant, can execute commands and is
				// worth at least the mode's MinShipValue; matches go into a pooled list that the
				// using block releases.
				Sim.Ships.DetFindIntersectingWith(Circle, pooledShips, false,
					false, s => (s.Metadata.Team >= 0
					&& s.IsSignificant && s.Commands.CanExecuteCommands
					&& s.TotalPhysicalValue >= GameMode.Init.MinShipValue));


				foreach (var ship in pooledShips)
				{
					int shipTeam = ship.Metadata.Team;
					// The first ship sets the team; a ship from any other team turns it into -1,
					// and because every later team also differs from -1 it stays -1.
					if (occupyingTeam is int prevOccTeam)
					{
						if (prevOccTeam != shipTeam)
						{
							occupyingTeam = -1;
						}
					}
					else
					{
						occupyingTeam = shipTeam;
					}

					// The owner's ships are only noticed while the point is captured.
					if (_isCaptured && _team == shipTeam)
					{
						hasAlly = true;
					}
				}

				// A null value compares false here, so an empty point stays null, while mixed
				// occupancy becomes -1 if an owner ship is present and -2 otherwise.
				if (occupyingTeam < 0)
                {
					occupyingTeam = hasAlly ? -1 : -2;
				}
			}

			return occupyingTeam;
		}

		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			DrawPoint(camera.Node.WorldUniformScale);

			DrawText();
		}

		protected override Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			return Circle.BoundingRect;
		}
		/// <summary>
		/// The owner lost at the last uncapture; reset to -1 when a capture completes.
		/// </summary>
		private int _prevCapturedTeam = -1;


		/// <summary>
		/// Returns this point's position in the sim mode's CapturePoints list by linear search, and
		/// throws if the point is not registered there.
		/// </summary>
		private int GetNameIndex()
		{
			for (int i = 0; i < SimMode.CapturePoints.Count; i++)
				if (SimMode.CapturePoints[i] == this)
					return i;

			throw new Exception("Internal error.");
		}
	}
}
