using Garvetix.Input;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;

namespace Garvetix.Simulation.Cameras
{
	internal partial class ViewController
	{
		/// <summary>
		/// Screen pixels per second that one unit of the pan speed settings moves the view.
		/// </summary>
		private const float PixelsPerPanSpeed = 100f;

		/// <summary>
		/// The keyboard and edge pan of this frame, in screen pixels (x right, y down).
		/// </summary>
		private Vector2 GetTotalLocalPan()
		{
			Vector2 totalPan = Vector2.Zero;
			var selectionState = _scene.Game?.Gui.GetSelectionState(false);

			if (selectionState?.DisablePanUsingKeys != true)
			{
				Vector2 keyDir = Vector2.Zero;
				if (Inputs.View.PanLeft)
					keyDir.X -= 1;
				if (Inputs.View.PanRight)
					keyDir.X += 1;
				if (Inputs.View.PanUp)
					keyDir.Y -= 1;
				if (Inputs.View.PanDown)
					keyDir.Y += 1;
				if (!keyDir.IsZero)
					totalPan += keyDir.Normalize() * (Settings.KeyboardPanSpeed * PixelsPerPanSpeed * App.Clock.DeltaTime);
			}

			if (selectionState?.DisablePanUsingMouse != true && !DisablePanByMouse && Settings.EdgePanMode != EdgePanMode.None)
				totalPan += GetEdgePanDirection() * (Settings.EdgePanSpeed * PixelsPerPanSpeed * App.Clock.DeltaTime);

			return totalPan;
		}

		/// <summary>
		/// How far into the pan border the cursor is, per axis: in analog mode from 0 at the
		/// border's inner edge to 1 at the window's edge, in eight-way mode 1 anywhere in the border.
		/// Nothing while the cursor is outside the window.
		/// </summary>
		private Vector2 GetEdgePanDirection()
		{
			IntVector2 windowSize = App.Window.Size;
			IntVector2 mouseLoc = App.Mouse.Location;
			if (mouseLoc.X < 0 || mouseLoc.Y < 0 || mouseLoc.X >= windowSize.X || mouseLoc.Y >= windowSize.Y)
				return Vector2.Zero;

			float border = Mathx.Max(1, Rules.MousePanBorderThickness);
			Vector2 dir = new(_GetAxis(mouseLoc.X, windowSize.X), _GetAxis(mouseLoc.Y, windowSize.Y));
			if (Settings.EdgePanMode == EdgePanMode.EightWay && !dir.IsZero)
				return dir.Sign.Normalize();
			return dir;

			float _GetAxis(int loc, int size)
			{
				if (loc < border)
					return -(1 - loc / border);
				if (loc >= size - border)
					return 1 - (size - 1 - loc) / border;
				return 0;
			}
		}

		/// <summary>
		/// Moves the camera by a pan in screen pixels. Panning lets go of the focus targets, so the
		/// view stays where it was moved; the frames of reference and rotation are kept.
		/// </summary>
		private void ApplyPan(Vector2 screenPan)
		{
			if (screenPan.IsZero)
				return;

			Vector2 worldOffset = _scene.Viewport.TransformScreenOffsetToWorld(screenPan);
			ClearFocus();
			FRLocation += TransformWorldOffsetToFrame(worldOffset);
		}

		/// <summary>
		/// While the middle button is held past the drag threshold, the point grabbed at the press
		/// stays under the cursor.
		/// </summary>
		private void PanByMouseDrag()
		{
			if (DisablePanByMouse || _middleClickStartScreenLoc == null || !Inputs.View.DragFocus
				|| _scene.Game?.Gui.GetSelectionState(false)?.DisablePanUsingMouse == true)
			{
				_prevFRMouseLoc = null;
				return;
			}

			Vector2 frMouseLoc = FRMouseLoc;
			if (_prevFRMouseLoc == null)
			{
				_prevFRMouseLoc = frMouseLoc;
			}
			else if (HasMiddleDragged())
			{
				Vector2 offset = _prevFRMouseLoc.Value - frMouseLoc;
				if (!offset.IsZero)
				{
					ClearFocus();
					// After the move the grabbed point is under the cursor again, so it stays the
					// reference for the next frame.
					FRLocation += offset;
				}
			}
		}

		/// <summary>
		/// Whether the cursor moved past the drag threshold since the middle button went down.
		/// </summary>
		private bool HasMiddleDragged()
		{
			if (_middleClickStartScreenLoc == null)
				return false;

			float dragDistanceSqr = ((Vector2)_middleClickStartScreenLoc.Value).DistanceSquaredTo(App.Mouse.Location);
			// 4 pixels times the UI scale, compared squared.
			return dragDistanceSqr > (4f * GuiRoot.GlobalUIScale).Squared();
		}

		/// <summary>
		/// With no focus target, the wheel zooms at the cursor when the setting, the frame and the
		/// current zoom allow it.
		/// </summary>
		protected override Vector2 GetFRZoomLocation()
		{
			bool useCursor = FocusTargets.Count == 0 && Settings.MouseWheelZoomAtCursor && !TempSuppressZoomAtCursor
				&& (FrameOfReference?.AllowZoomAtCursor ?? true);
			if (useCursor)
				return FRMouseLoc;

			return base.GetFRZoomLocation();
		}
	}
}
