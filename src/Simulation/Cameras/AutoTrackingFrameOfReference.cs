/*
 * Keeps a weighted set of tracked targets for one camera and serves as that camera's frame of
 * reference. Each frame, Update refreshes the dictionary of TrackingState entries before calling
 * UpdateLocVel, so that call sees this frame's entries. Focused targets always get full weight. If
 * the setting is on, the highest-priority on-screen ships within the local player's radar ramp in
 * over time, and targets that drop out ramp back down before they are removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Scene2D;
using JetBrains.Annotations;
using static Halfling.Mathx;

namespace Garvetix.Simulation.Cameras
{
	/// <summary>
	/// A frame of reference that can automatically track the center of an <see cref="IFocusTarget"/>.
	/// </summary>
	/// <remarks>
	/// Use one instance of this class per camera.
	/// </remarks>
	/// <auxdoc Order="2">/simulation/cameras</auxdoc>
	internal partial class AutoTrackingFrameOfReference : SceneNode, IFrameOfReference
	{
		private readonly SimRoot _sim;
		/// <summary>
		/// Entries last across frames so a ramp can build up or fade; each key is a focus target or
		/// an on-screen ship.
		/// </summary>
		private readonly Dictionary<IFocusTarget, TrackingState> _trackedTargets = new();

		public AutoTrackingFrameOfReference(SimRoot sim)
			: base("unnamed node")
		{
			_sim = sim ?? throw new ArgumentNullException(nameof(sim));
		}

		public void Update()
		{
			UpdateTrackedShips();
			UpdateLocVel();
		}

		/// <summary>
		/// Returns the same velocity for every point; the argument is ignored.
		/// </summary>
		public Vector2 GetVelocityAtWorldPoint(Vector2 point)
			=> _velocity;
		private Vector2 _velocity;

		public void OnShipTeleported(Ship ship)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));

			// Ships that are not being tracked are ignored; tracked ones have their stored centers
			// moved to the new position.
			if (_trackedTargets.TryGetValue(ship, out var state))
			{
				state.LastWorldCenter = ship.WorldCenter;
				state.LastLocalCenter = ship.LocalCenter;
			}
		}

		public CameraRules Rules => GameApp.Rules.Simulation.Camera;

		private class TrackingState
		{
			/// <summary>
			/// Kept between 0 and 1, except that a fading ramp can go at or below 0 on the frame
			/// before its entry is removed.
			/// </summary>
			public float Ramp = 0;
			public Vector2 LastWorldCenter;
			public Vector2 LastLocalCenter;
			public bool WasOnScreen;
			
			public TrackingState(IFocusTarget target)
			{
				LastWorldCenter = target.WorldCenter;
				// Targets that are not ships get a zero local center.
				LastLocalCenter = (target as Ship)?.LocalCenter ?? Vector2.Zero;
			}
		}

		#region IFrameOfReference implementation
		bool IFrameOfReference.ExistsInScene(SceneRoot scene)
			=> Root == scene;
		bool IFrameOfReference.ShouldCancel(BaseViewController viewController)
			=> false;

		bool IFrameOfReference.IsSignificant => true;
		bool IFrameOfReference.AllowZoomAtCursor => true;

		Direction IFrameOfReference.Rotation
			=> Rotation;

		[UsedImplicitly]
		event EventHandler<EventArgs> IFrameOfReference.WorldTransformChanged
		{
			add => WorldTransformChanged += value;
			remove => WorldTransformChanged -= value;
		}

		Vector2 IFrameOfReference.TransformPointToWorld(Vector2 point)
			=> TransformPointToWorld(point);

		Vector2 IFrameOfReference.TransformPointFromWorld(Vector2 point)
			=> TransformPointFromWorld(point);

		Vector2 IFrameOfReference.TransformOffsetToWorld(Vector2 offset)
			=> TransformOffsetToWorld(offset);

		Vector2 IFrameOfReference.TransformOffsetFromWorld(Vector2 offset)
			=> TransformOffsetFromWorld(offset);

		T IFrameOfReference.TransformShapeToWorld<T>(T shape)
			=> TransformShapeToWorld(shape);

		T IFrameOfReference.TransformShapeFromWorld<T>(T shape)
			=> TransformShapeFromWorld(shape);

		float IFrameOfReference.TransformScaleToWorld(float scale)
			=> TransformScaleToWorld(scale);

		float IFrameOfReference.TransformScaleFromWorld(float scale)
			=> TransformScaleFromWorld(scale);

		IFrameOfReference IFrameOfReference.SelectionRectFrameOfReference
			=> this;
		#endregion

		private void UpdateTrackedShips()
		{
			// Insert new ships and reset old.
			foreach (var target in _sim.Camera.ViewController.FocusTargets)
			{
				if (target.ExistsInScene(_sim))
				{
					if (!_trackedTargets.TryGetValue(target, out var state))
					{
						_trackedTargets.Add(target, state = new TrackingState(target));
					}
					// Focused targets jump straight to full weight. WasOnScreen is reset so that,
					// once a target loses focus, it only fades out if the on-screen pass below
					// marks it again.
					state.Ramp = 1;
					state.WasOnScreen = false;
				}
			}

			// Add any on-screen ships.
			using var trackedShips = TempHashSet<Ship>.Alloc();
			if (Settings.AutoTrackOnScreenShips)
			{
				GetTrackableShips(trackedShips);
				foreach (var ship in trackedShips)
				{
					if (!_trackedTargets.TryGetValue(ship, out var state))
					{
						_trackedTargets.Add(ship, state = new TrackingState(ship));
					}
					// For example, with a ramp time of 0.5 and a frame time of 0.1, the ramp rises
					// by 0.2 per frame, so a new ship takes five frames to reach 1.
					state.Ramp = Min(state.Ramp + GameApp.Clock!.DeltaTime / Rules.AutoTrackRampTime, 1);
					state.WasOnScreen = true;
				}
			}

			// End tracking of any ships that are no longer on screen or focused.
			using var disappearedTargets = TempList<IFocusTarget>.Alloc();
			foreach (var (target, state) in _trackedTargets)
			{
				// Only targets that are neither trackable this frame nor focused can fade out.
				if (!trackedShips.Contains(target) && !_sim.Camera.ViewController.FocusTargets.Contains(target))
				{
					if (state.WasOnScreen)
					{
						state.Ramp -= GameApp.Clock!.DeltaTime / Rules.AutoTrackRampTime;
					}
					else
					{
						// A target that lost focus without being on screen drops out at once.
						state.Ramp = 0;
					}

					// Removals are gathered here and applied after the loop, because the
					// dictionary cannot change while it is being enumerated.
					if (state.Ramp <= 0 || !target.ExistsInScene(_sim))
					{
						disappearedTargets.Add(target);
					}
				}
			}
			foreach (var target in disappearedTargets)
			{
				_trackedTargets.Remove(target);
			}
		}

		private void GetTrackableShips(HashSet<Ship> ships)
		{
			using var targeted = TempHashSet<Ship>.Alloc();
			foreach (var selShip in _sim.PlayerInput.SelectedShips)
			{
				if (selShip.IsLocalPlayerShip)
				{
					// Records the targets of follow commands given to selected local-player ships,
					// which _GetPriority then raises to the top priority.
					if (selShip.Commands.CurDisplayedCommand is BaseFollowCommand followCommand && followCommand.Target != null)
					{
						targeted.Add(followCommand.Target);
					}
				}
			}

			using var inRadarShips = TempList<Ship>.Alloc();
			_sim.Ships.GetOnScreen(inRadarShips, s => s.IsWithinRadarOfLocalPlayer);

			// Starting at 0 means ships with priority -1 are never added; if no ship reaches 1,
			// every priority-0 ship is kept.
			int priorityOfLastBestTarget = 0;
			foreach (var ship in inRadarShips)
			{
				int priority = _GetPriority(ship);
				if (priority > priorityOfLastBestTarget)
				{
					// A higher priority discards all ships collected at the lower level.
					ships.Clear();
					priorityOfLastBestTarget = priority;
					ships.Add(ship);
				}
				else if (priority == priorityOfLastBestTarget)
				{
					ships.Add(ship);
				}
			}

			// Gives 1 to significant ships that are the local player's or its enemies, and to
			// followed targets; gives 0 to other significant ships and -1 to the rest.
			int _GetPriority(Ship ship)
			{
				if (ship.IsSignificant)
				{
					if (ship.IsLocalPlayerShip || ship.IsEnemiesWithLocalPlayer)
						return 1;
				}
				if (targeted.Contains(ship))
					return 1;
				if (ship.IsSignificant)
					return 0;
				return -1;
			}
		}
	}

}
