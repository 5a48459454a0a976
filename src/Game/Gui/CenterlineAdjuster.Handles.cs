#nullable enable
using Garvetix.Ships;
using Halfling.Geometry;

namespace Garvetix.Game.Gui;

internal partial class CenterlineAdjuster {
	/// <summary>
	/// Ship-space offset of the point the centerline values are measured from: a centerline value
	/// is a cell center when whole and a cell border when half, and cell (0, 0) spans (0, 0) to
	/// (1, 1) in ship space.
	/// </summary>
	private static readonly Vector2 VALUE_TO_SHIP = new Vector2(0.5f, 0.5f);

	/// <summary>
	/// Places the two handles on the ends of the centerline, shown only while there is a ship,
	/// and shows the resize cursor across the line while the mouse is on a handle or drags one.
	/// </summary>
	private void OnUpdateHandles(object? sender, System.EventArgs e) {
		var ship = _getShip();
		_handle1.SelfActive = ship != null;
		_handle2.SelfActive = ship != null;
		if (ship == null)
			return;

		var uiSegment = GetUISegment(ship);
		var screenRect = ScreenRect;
		_handle1.Rect = Rect.CenteredOn(uiSegment.Point1 - screenRect.Location, Rules.HandleSize);
		_handle2.Rect = Rect.CenteredOn(uiSegment.Point2 - screenRect.Location, Rules.HandleSize);

		if (_handle1.IsMouseOver || _handle2.IsMouseOver || _dragController1.IsDragging || _dragController2.IsDragging)
			_gameGui.Game.Cursor = GetCursor(uiSegment.Direction);
	}

	/// <summary>
	/// The centerline across the ship's bounds on the axis this adjuster edits, from one edge of
	/// the bounds to the other, in UI coordinates (ship space, then world, then pixels, then UI).
	/// Diagonal lines run between the edges of the diagonal bounds.
	/// </summary>
	private Segment GetUISegment(Ship ship) {
		var bounds = GetShipBounds(ship);
		float value = GetShipCenterlineValue(ship);
		Vector2 p1, p2;
		switch (_centerline) {
			case Centerline.BuildX:
			case Centerline.PaintX:
				p1 = new Vector2(value, bounds.Top - VALUE_TO_SHIP.Y);
				p2 = new Vector2(value, bounds.Bottom - VALUE_TO_SHIP.Y);
				break;
			case Centerline.BuildY:
			case Centerline.PaintY:
				p1 = new Vector2(bounds.Left - VALUE_TO_SHIP.X, value);
				p2 = new Vector2(bounds.Right - VALUE_TO_SHIP.X, value);
				break;
			case Centerline.BuildNESW:
			case Centerline.PaintNESW:
				// A NESW value is (x + y) / 2 and a NWSE value (y - x) / 2; the line keeps its
				// NESW value and runs over the NWSE range of the bounds.
				p1 = FromDiagonal(value, bounds.Top);
				p2 = FromDiagonal(value, bounds.Bottom);
				break;
			case Centerline.BuildNWSE:
			case Centerline.PaintNWSE:
				p1 = FromDiagonal(bounds.Left, value);
				p2 = FromDiagonal(bounds.Right, value);
				break;
			default:
				throw new System.ArgumentOutOfRangeException();
		}
		return new Segment(ShipToUI(ship, p1 + VALUE_TO_SHIP), ShipToUI(ship, p2 + VALUE_TO_SHIP));

		static Vector2 FromDiagonal(float nesw, float nwse) => new Vector2(nesw - nwse, nesw + nwse);
	}

	private Vector2 ShipToUI(Ship ship, Vector2 shipLoc) {
		var worldLoc = ship.TransformPointToWorld(shipLoc);
		var pxLoc = ship.Sim.Viewport.TransformScreenPointFromWorld(worldLoc);
		return _gameGui.TransformToUI(pxLoc);
	}

	private partial class HandleDragController {
		/// <summary>
		/// Keeps the distance between the mouse and the line, so the line does not jump to the
		/// mouse when the drag starts off its exact point.
		/// </summary>
		protected override void OnDragStarted(Vector2 uiLocation) {
			var ship = _ca._getShip();
			if (ship == null || Widget == null)
				return;
			var handleLoc = ToShipLoc(ship, Widget.ScreenRect.Center) - VALUE_TO_SHIP;
			_shipOffset = handleLoc - ToShipLoc(ship, uiLocation);
		}

		/// <summary>Moves the centerline to the dragged point, snapped to half cells.</summary>
		protected override void OnDragged(Vector2 uiLocation) {
			var ship = _ca._getShip();
			if (ship == null)
				return;
			var centerline = _ca.GetCenterlineFromShipLoc(ship, ToShipLoc(ship, uiLocation) + _shipOffset);
			if (!centerline.Equals(_ca.GetShipCenterline(ship)))
				_ca.SetShipCenterline(ship, centerline);
		}
	}
}
