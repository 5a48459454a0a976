using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using System;
using System.Collections.Generic;

namespace Garvetix.Simulation.Cameras
{
	internal partial class BaseViewController
	{
		/// <summary>
		/// Keeps the camera location inside the area the scene allows; the scene clamps in world
		/// coordinates, so the location goes to the world and back.
		/// </summary>
		private Vector2 ClampFRLocation(Vector2 frLocation)
		{
			Vector2 worldLoc = TransformFramePointToWorld(frLocation);
			Vector2 clampedWorldLoc = _scene.ClampWorldViewLoc(worldLoc);
			if (clampedWorldLoc.Equals(ref worldLoc))
				return frLocation;
			return TransformWorldPointToFrame(clampedWorldLoc);
		}

		/// <summary>
		/// The point, in frame coordinates, that stays in place on screen while the zoom moves
		/// toward its target. By default the centre of the view.
		/// </summary>
		protected virtual Vector2 GetFRZoomLocation()
		{
			return FRLocation;
		}

		/// <summary>
		/// Drops the focus targets that left the scene or stopped being significant, then eases
		/// the camera toward their common centre.
		/// </summary>
		private void TrackFocusTargets()
		{
			if (_focusTargets.Count == 0)
				return;

			// A target counts as lost when it left the scene, or when it was significant as it was
			// focused and is no longer (a ship that became junk).
			using var lostTargets = TempList<IFocusTarget>.Alloc();
			foreach (KeyValuePair<IFocusTarget, bool> pair in _focusTargets)
			{
				if (!pair.Key.ExistsInScene(RootNode) || (pair.Value && !pair.Key.IsSignificant))
					lostTargets.Add(pair.Key);
			}
			if (lostTargets.Count > 0)
			{
				foreach (IFocusTarget target in lostTargets)
				{
					_focusTargets.Remove(target);
					if (target is Ship ship)
					{
						ship.StructureContiguity.ShipSplit -= OnFocusedShipSplit;
					}
				}
				if (_focusTargets.Count == 0)
				{
					_cancelOnArrival = false;
				}
				FocusChanged?.Invoke(this, EventArgs.Empty);

				if (_focusTargets.Count == 0)
					return;
			}

			Vector2 worldCenter = Vector2.Zero;
			foreach (IFocusTarget target in _focusTargets.Keys)
			{
				worldCenter += target.WorldCenter;
			}
			worldCenter /= _focusTargets.Count;
			worldCenter += GetFocusTargetWorldOffset();

			// Each update covers a damped fraction of the remaining distance, as the rotation does.
			Vector2 frTargetLocation = TransformWorldPointToFrame(worldCenter);
			float dampFactor = Mathx.SmoothDamp(App.Clock.DeltaTime, Rules.FollowFactor);
			FRLocation = Vector2.Lerp(FRLocation, frTargetLocation, dampFactor);

			if (_cancelOnArrival)
			{
				// Arrived once the camera is within one screen pixel of the target.
				float arrivalDistance = TransformWorldScaleToFrame(_scene.Viewport.WorldPerPixel.X);
				if (FRLocation.DistanceSquaredTo(frTargetLocation) <= arrivalDistance * arrivalDistance)
				{
					ClearFocus();
				}
			}
		}

		/// <summary>
		/// Eases the zoom toward <see cref="FRTargetZoomScale"/>, keeping the point from
		/// <see cref="GetFRZoomLocation"/> where it is on screen.
		/// </summary>
		private void TrackTargetZoom()
		{
			float oldScale = FRZoomScale;
			float targetScale = FRTargetZoomScale;
			if (oldScale.Equals(targetScale) || oldScale <= 0 || targetScale <= 0)
			{
				if (!oldScale.Equals(targetScale))
					FRZoomScale = targetScale;
				return;
			}

			// Zoom is a scale factor, so it eases by ratio: each update covers a damped fraction of
			// the remaining ratio, and the last thousandth snaps to the target so that the target
			// is reached exactly.
			float dampFactor = Mathx.SmoothDamp(App.Clock.DeltaTime, Rules.FollowFactor);
			float newScale = oldScale * Mathx.Pow(targetScale / oldScale, dampFactor);
			if (Mathx.Abs(newScale - targetScale) <= targetScale * 0.001f)
				newScale = targetScale;

			Vector2 frZoomLoc = GetFRZoomLocation();
			Vector2 frLocation = FRLocation;
			FRZoomScale = newScale;
			if (!frZoomLoc.Equals(ref frLocation))
			{
				// The zoom point keeps its screen offset from the centre: that offset is the
				// frame offset divided by the scale.
				FRLocation = frZoomLoc + (frLocation - frZoomLoc) * (newScale / oldScale);
			}
		}
	}
}
