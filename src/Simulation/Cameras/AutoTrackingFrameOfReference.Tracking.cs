using System.Collections.Generic;
using Garvetix.Ships;
using Halfling.Geometry;
using static Halfling.Mathx;

namespace Garvetix.Simulation.Cameras
{
	internal partial class AutoTrackingFrameOfReference
	{
		/// <summary>
		/// Moves the frame by the ramp-weighted movement of the tracked targets since the last
		/// update, and keeps that movement as the frame's velocity.
		/// </summary>
		private void UpdateLocVel()
		{
			Vector2 weightedMove = Vector2.Zero;
			float totalRamp = 0;
			foreach (KeyValuePair<IFocusTarget, TrackingState> pair in _trackedTargets)
			{
				IFocusTarget target = pair.Key;
				TrackingState state = pair.Value;

				Vector2 worldCenter = target.WorldCenter;
				Vector2 move = worldCenter - state.LastWorldCenter;
				if (target is Ship ship)
				{
					// A ship whose parts change has its center moved inside the ship; that shift
					// is not movement, so it is taken out.
					Vector2 localCenter = ship.LocalCenter;
					move -= ship.TransformOffsetToWorld(localCenter - state.LastLocalCenter);
					state.LastLocalCenter = localCenter;
				}
				state.LastWorldCenter = worldCenter;

				weightedMove += move * state.Ramp;
				totalRamp += state.Ramp;
			}

			// Dividing by at least 1 keeps a lone target that is still fading in from moving the
			// frame at its full speed at once.
			Vector2 frameMove = weightedMove / Max(totalRamp, 1);
			float deltaTime = GameApp.Clock!.DeltaTime;
			_velocity = deltaTime > 0 ? frameMove / deltaTime : Vector2.Zero;
			if (!frameMove.IsZero)
			{
				Location += frameMove;
			}
		}
	}
}
