using Garvetix.Input;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;

namespace Garvetix.Game.Gui
{
	internal partial class Miniview
	{
		/// <summary>
		/// The world point under the mouse as the miniview shows it.
		/// </summary>
		public Vector2 WorldMouseLoc => _viewport.TransformScreenPointToWorld(App.Mouse.Location);

		/// <summary>
		/// Shows a ship, or none. A newly tracked ship becomes the camera's focus and its frame of
		/// reference and rotation, with the rotation zeroed, so the view starts unmodified (its
		/// rotation is left out while the Camera tab locks the miniview's rotation); the name
		/// label follows the tracked ship.
		/// </summary>
		private void SetTrackedShip(Ship ship)
		{
			_shipName.Text = ship?.Metadata.PlainShipName ?? "";
			if (ship == _trackedShip)
				return;

			_trackedShip = ship;
			_hasModifiedView = false;
			var viewController = _camNode.ViewController;
			if (ship == null)
			{
				viewController.ClearFocus(clearFramesOfReferenceAndRotation: true);
				return;
			}
			viewController.FocusOn(ship, false, false, false, true, !Settings.MiniviewLockRotation, true, false, Settings.MiniviewLockRotation);
		}

		private partial class MiniviewViewController
		{
			/// <summary>
			/// While the middle button is held past the drag threshold, the point grabbed at the
			/// press stays under the cursor, as in the main view.
			/// </summary>
			private void PanByMouseDrag()
			{
				if (_middleClickStartScreenLoc == null || !Inputs.View.DragFocus
					|| _miniview.Game.Gui.GetSelectionState(false)?.DisablePanUsingMouse == true)
				{
					_prevFRMouseLoc = null;
					return;
				}

				Vector2 frMouseLoc = TransformWorldPointToFrame(_miniview.WorldMouseLoc);
				if (_prevFRMouseLoc == null)
				{
					_prevFRMouseLoc = frMouseLoc;
				}
				else if (HasMiddleDragged())
				{
					Vector2 offset = _prevFRMouseLoc.Value - frMouseLoc;
					if (!offset.IsZero)
					{
						// Panning lets go of the focus; the frames keep the view on the ship.
						ClearFocus();
						FRLocation += offset;
						_miniview._hasModifiedView = true;
					}
				}
			}
		}
	}
}
