/*
 * Turns player input into camera motion on top of BaseViewController. Input applies keyboard pan,
 * rotation and zoom, then mouse-wheel zoom, middle-click focus and drag pan, with world mouse
 * input enabled only for those calls. After that it handles rotation reset and, inside a SimRoot,
 * supplies an auto-tracking frame whenever no frame of reference is set. Update advances the base
 * controller and the auto frame. It also lifts the zoom-at-cursor suppression once zoom reaches
 * its target. Frame-of-reference changes re-express the stored previous mouse location in the new
 * frame.
 */
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Timing;
using System;
using Halfling.Input;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Parts;

namespace Garvetix.Simulation.Cameras
{
	internal partial class ViewController : BaseViewController
	{
		/// <summary>
		/// Created lazily and parented to the sim only when the scene is a SimRoot; it is detached
		/// and dropped once the scene is not.
		/// </summary>
		private AutoTrackingFrameOfReference _autoFrame;
		/// <summary>
		/// Stored in frame-of-reference coordinates, which is why OnFrameOfReferenceChanged
		/// converts it whenever the frame changes.
		/// </summary>
		private Vector2? _prevFRMouseLoc;
		/// <summary>
		/// Set on middle press; while non-null it forces world mouse input on. It is cleared on
		/// release or when the button is no longer held.
		/// </summary>
		private IntVector2? _middleClickStartScreenLoc;

		public bool DisablePanByMouse { get; set; }
		public bool TempSuppressZoomAtCursor { get; set; }

		public ViewController(IViewControllerScene scene, CameraRules rules) : base(scene, rules)
		{
			InputBucket = 1;
			FrameOfReferenceChanged += OnFrameOfReferenceChanged;
		}

		protected override void Input(Vector2 worldMouseLoc, SceneViewport viewport, SceneRoot root)
		{
			ApplyPan(GetTotalLocalPan());
			ApplyRotation(GetTotalRotation());
			ApplyZoom(GetTotalZoom());

			// For middle-click dragging, we need to enable world mouse input
			// even if we're in a workspace where it's usually disabled, but
			// only if the actual middle button was pressed, otherwise stuff
			// just underneath the mouse could receive hover events.
			bool origWorldMouseInput = Inputs.WorldMouseInputEnabled;
			if (_middleClickStartScreenLoc.HasValue || _scene.Game?.Gui.IsMouseOverIndicator == true)
				Inputs.WorldMouseInputEnabled = true;
			ZoomByMouseWheel();
			FocusWithMiddleMouseButton(origWorldMouseInput);
			PanByMouseDrag();
			// The flag is restored after the mouse handlers so the forced enable lasts only for
			// these calls.
			Inputs.WorldMouseInputEnabled = origWorldMouseInput;

			if (Inputs.View.ResetRotation.WasPressed)
			{
				bool hasOpenToolbox = _scene.Game?.Gui.ShipGui.HasOpenToolbox == true;
				// Without an open toolbox, the frame of rotation is cleared while keeping the
				// world rotation; with one open, only the target rotation is zeroed.
				if (FRTargetRotation != Direction.Zero || (!hasOpenToolbox && FrameOfRotation != null))
				{
					if (!hasOpenToolbox)
						SetFrameOfRotation(null, keepWorldRotation: true, resetTargetRotation: false);
					FRTargetRotation = Direction.Zero;
				}
			}

			// Runs last, so any path above that left FrameOfReference null gets the auto frame
			// back in the same pass.
			ApplyAutoTracking();
		}

		protected override void Update(SceneRoot root)
		{
			base.Update(root);
			_autoFrame?.Update();

			if (TempSuppressZoomAtCursor)
			{
				// Exact equality is required, so the suppression stays on until zoom lands
				// precisely on its target.
				if (FRTargetZoomScale.Equals(FRZoomScale))
					TempSuppressZoomAtCursor = false;
			}
		}

		#region Camera controls

		private Angle GetTotalRotation()
		{
			if (_scene.Game?.Gui.GetSelectionState(false)?.DisableRotateUsingKeys == true)
				return Angle.Zero;
			Angle totalRot = Angle.Zero;
			if (Inputs.View.RotateRight)
				totalRot += (float)App.Clock.DeltaTime;
			if (Inputs.View.RotateLeft)
				totalRot -= (float)App.Clock.DeltaTime;
			return (float)totalRot * Settings.KeyboardRotSpeed;
		}

		private float GetTotalZoom()
		{
			if (_scene.Game?.Gui.GetSelectionState(false)?.DisableCameraZoom == true)
				return 0;

			// +Infinity multiplied into the scale and clamped in ApplyZoom ends at FRMaxZoomScale;
			// 0 ends at FRMinZoomScale.
			if (Inputs.View.ZoomMin)
				return float.PositiveInfinity;
			if (Inputs.View.ZoomMax)
				return 0;

			float zoomPower = 0f;
			if (Inputs.View.ZoomOut)
				zoomPower += App.Clock.DeltaTime;
			if (Inputs.View.ZoomIn)
				zoomPower -= App.Clock.DeltaTime;

			// Returns a multiplier, with KeyboardZoomSpeed 2 and 0.5 s of ZoomOut giving 4^0.5 = 2
			// and ZoomIn giving 0.5. With neither key held it returns 1, which ApplyZoom skips.
			return Mathx.Pow(Settings.KeyboardZoomSpeed.Squared(), zoomPower);
		}

		private void ApplyAutoTracking()
		{
			if (_scene is SimRoot sim)
			{
				if (_autoFrame == null)
					_autoFrame = new AutoTrackingFrameOfReference(sim) { Parent = sim };
				if (FrameOfReference == null)
					SetFrameOfReference(_autoFrame, true);
			}
			else if (_autoFrame != null)
			{
				_autoFrame.Parent = null;
				_autoFrame = null;
			}
		}

		private void ApplyRotation(Angle rot)
		{
			if (rot != Angle.Zero)
			{
				FRRotation += rot;
				FRTargetRotation = FRRotation;
			}
		}

		private void ApplyZoom(float zoom)
		{
			// Both current and target zoom are set, so keyboard zoom takes effect at once with no
			// pending target left over.
			if (!zoom.Equals(1))
			{
				float oldScale = FRZoomScale;
				float newScale = oldScale * zoom;
				newScale = Mathx.Clamp(newScale, FRMinZoomScale, FRMaxZoomScale);
				FRZoomScale = newScale;
				FRTargetZoomScale = newScale;
			}
		}

		#endregion Camera controls

		private void ZoomByMouseWheel()
		{
			if (!Settings.EnableMouseWheelZoom)
				return;
			if (_scene.Game?.Gui.GetSelectionState(false)?.DisableCameraZoom == true)
				return;

			IntVector2 windowSize = App.Window.Size;
			IntRect screenRect = new(ref IntVector2.Zero, ref windowSize);
			IntVector2 mouseScreenLoc = App.Mouse.Location;
			// Wheel input is ignored while the mouse is outside the window.
			if (!screenRect.Contains(ref mouseScreenLoc))
				return;

			// Over the minimap a separate UI wheel axis is read.
			float zoom = (_scene.Game?.Gui.Minimap.IsMouseOver ?? false) ? Inputs.View.UIWheelZoom : Inputs.View.WheelZoom;

			if (!zoom.Equals(0f))
			{
				// Only the wheel's sign counts; with MouseWheelZoomSpeed 1.1, each step divides or
				// multiplies the target by 1.21. Only the target changes here.
				FRTargetZoomScale *= Mathx.Pow(Settings.MouseWheelZoomSpeed.Squared(), -Mathx.Sign(zoom));
				FRTargetZoomScale = Mathx.Clamp(FRTargetZoomScale, FRMinZoomScale, FRMaxZoomScale);
			}
		}

		private void FocusWithMiddleMouseButton(bool allowFocus)
		{
			if (_scene.Game?.Gui.GetSelectionState(false)?.DisablePanUsingMouse == true)
				return;
			// The press only records where the drag began; the focus decision happens on release.
			if (Inputs.View.DragFocus.WasPressed)
			{
				_middleClickStartScreenLoc = App.Mouse.Location;
				return;
			}

			// allowFocus is the pre-forced world-mouse flag, so click focus runs only where world
			// input was normally on, and a real drag never focuses.
			if (allowFocus && Inputs.View.DragFocus.WasReleased && !HasMiddleDragged())
			{
				Ship ship = (_scene as SimRoot)?.PlayerInput.GetShipUnderCursor();
				if (ship != null)
				{
					Part part = null;
					Vector2 nodeWorldLoc = Node.WorldLocation;
					// A single part is considered only when already following this ship or when
					// the camera sits inside the ship's bounding circle; otherwise the whole ship
					// is focused.
					if (FrameOfReference == ship ||
						ship.WorldBoundingCircle.Contains(ref nodeWorldLoc))
					{
						part = ship.Sim.PlayerInput.GetPartUnderCursor(ship);
					}

					if (part != null)
					{
						FocusOn(part, Inputs.Game.AppendSelection, playSound: true, cancelOnArrival: false, setFrameOfReference: false, setFrameOfRotation: false, zeroFRRotation: false, clearFrameOfReference: false, clearFrameOfRotation: false);

						// Assume the user wants to follow the whole
						// ship rather than the individual part.
						SetFrameOfReference(ship, true);

						if (Inputs.View.FocusCursorMode)
							SetFrameOfRotation(ship, keepWorldRotation: true, resetTargetRotation: true);
					}
					else
					{
						FocusOn(ship, Inputs.Game.AppendSelection, playSound: true, cancelOnArrival: false, setFrameOfReference: true, setFrameOfRotation: Inputs.View.FocusCursorMode, zeroFRRotation: true, clearFrameOfReference: false, clearFrameOfRotation: true);
					}
				}
				else
				{
					// We've released the middle mouse button over empty
					// space, so track on that position.
					var fp = new FixedPointFocusTarget(FRMouseLoc, FrameOfReference, this);
					// Passing this lets the point follow later frame changes; cancelOnArrival ends
					// the focus once the camera gets there.
					FocusOn(fp, false, playSound: true, cancelOnArrival: true, setFrameOfReference: false, setFrameOfRotation: false, zeroFRRotation: false, clearFrameOfReference: false, false);
				}

				_middleClickStartScreenLoc = null;
			}
			else if (!Inputs.View.DragFocus)
				_middleClickStartScreenLoc = null;
		}

		private void OnFrameOfReferenceChanged(object sender, ValueChangedEventArgs<IFrameOfReference> e)
		{
			if (_prevFRMouseLoc != null)
			{
				// The same old-frame-to-world-to-new-frame conversion that FixedPointFocusTarget
				// uses.
				Vector2 worldPoint = e.OldValue?.TransformPointToWorld(_prevFRMouseLoc.Value) ?? _prevFRMouseLoc.Value;
				_prevFRMouseLoc = e.NewValue?.TransformPointFromWorld(worldPoint) ?? worldPoint;
			}
		}

		protected override Vector2 GetFocusTargetWorldOffset()
		{
			// Zero when the scene has no game.
			return _scene.Game?.Gui.GetFocusTargetWorldOffset(_scene.Viewport) ?? Vector2.Zero;
		}
	}
}
