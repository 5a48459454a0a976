/*
 * Draws one of a ship's mirror centerlines as a coloured segment, with two draggable handle
 * images, on top of the ship's view. The Centerline value picks which metadata range is read and
 * written and which ship bounds apply. The ship is fetched through the callback each time, so the
 * widget follows whichever ship is current and draws nothing when there is none. A UI point is
 * carried through pixel, world and ship space by ToShipLoc, snapped to a half-cell Range<int> by
 * GetCenterlineFromShipLoc, and stored with SetShipCenterline.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Windows;

namespace Garvetix.Game.Gui;

internal partial class CenterlineAdjuster : Widget {
	/// <summary>
	/// The Build and Paint groups each come in four orientations. The prefix chooses BlueprintParts
	/// or Parts for bounds and the matching metadata property, and the suffix chooses the axis or
	/// diagonal.
	/// </summary>
	public enum Centerline {
		BuildX, BuildY, BuildNESW, BuildNWSE,
		PaintX, PaintY, PaintNESW, PaintNWSE,
	}

	public MirrorLineRules Rules { get; }

	private readonly GameGui _gameGui;
	private readonly Centerline _centerline;
	private readonly Func<Ship?> _getShip;
	
	private readonly Image _handle1, _handle2;
	private readonly HandleDragController _dragController1, _dragController2;

	/// <summary>
	/// Both handles share the rule sprite and size. Each handle gets its own drag controller tied
	/// to this adjuster. The per-frame handle update is registered only after both handles exist.
	/// </summary>
	public CenterlineAdjuster(GameGui gameGui, MirrorLineRules rules, Centerline centerline, Func<Ship?> getShip) {
		if (gameGui == null)
			throw new ArgumentNullException(nameof(gameGui));
		if (!Enum.IsDefined(centerline))
			throw new InvalidEnumArgumentException(nameof(centerline), (int)centerline, typeof(Centerline));
		if (getShip == null)
			throw new ArgumentNullException(nameof(getShip));
		
		Rules = rules;
		_gameGui = gameGui;
		_centerline = centerline;
		_getShip = getShip;

		Components.Add(new WidgetDelegatedRenderer(OnDrawCenterline, this));

		_handle1 = new Image(Rules.HandleSprite) {
			Size = Rules.HandleSize
		};
		_handle1.Sprite.ScaleMode = SpriteScaleMode.ContainInside;
		_dragController1 = new HandleDragController(this); _handle1.Components.Add(_dragController1);
		Components.Add(new WidgetSingleChild<Image>(this, _handle1));
		
		_handle2 = new Image(Rules.HandleSprite) {
			Size = Rules.HandleSize
		};
		_handle2.Sprite.ScaleMode = SpriteScaleMode.ContainInside;
		_dragController2 = new HandleDragController(this); _handle2.Components.Add(_dragController2);
		Components.Add(new WidgetSingleChild<Image>(this, _handle2));
		
		this.BeforeDrawWhileActive(OnUpdateHandles);
	}

	/// <summary>
	/// Eight compass directions, each paired with the default window resize cursor that points the
	/// same way. GetCursor picks from this table by nearest angle.
	/// </summary>
	private static readonly List<(Direction rot, Cursor cursor)> CURSORS = new() {
		(Direction.Right, WindowBox.Default.ResizeController.ResizeRightCursor),
		(Direction.DownRight, WindowBox.Default.ResizeController.ResizeBottomRightCursor),
		(Direction.Down, WindowBox.Default.ResizeController.ResizeBottomCursor),
		(Direction.DownLeft, WindowBox.Default.ResizeController.ResizeBottomLeftCursor),
		(Direction.Left, WindowBox.Default.ResizeController.ResizeLeftCursor),
		(Direction.UpLeft, WindowBox.Default.ResizeController.ResizeTopLeftCursor),
		(Direction.Up, WindowBox.Default.ResizeController.ResizeTopCursor),
		(Direction.UpRight, WindowBox.Default.ResizeController.ResizeTopRightCursor),
	};
	
	private partial class HandleDragController : BaseWidgetDragController
	{
		private readonly CenterlineAdjuster _ca;
		private Vector2 _shipOffset;

		public HandleDragController(CenterlineAdjuster ca) {
			if (ca == null)
				throw new ArgumentNullException(nameof(ca));
			_ca = ca;
		}

		/// <summary>
		/// Runs three transforms in a fixed order: UI units to root pixels, then through the ship's
		/// simulation viewport to world space, then into the ship's local frame.
		/// </summary>
		private Vector2 ToShipLoc(Ship ship, Vector2 uiLoc) {
			var pxLoc = Root.TransformToPixels(uiLoc);
			var worldLoc = ship.Sim.Viewport.TransformScreenPointToWorld(pxLoc);
			return ship.TransformPointFromWorld(worldLoc);
		}
	}
	
	/// <summary>
	/// Returns without drawing when there is no ship. The material is set to null before the
	/// segment is drawn in MirrorLineColor.
	/// </summary>
	private void OnDrawCenterline(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale) {
		var ship = _getShip();
		if (ship == null)
			return;

		var uiSegment = GetUISegment(ship);

		gfx.SetToMaterial(null);
		gfx.Draw(new Seg(uiSegment, Rules.MirrorLineColor));
	}

	/// <summary>
	/// Shifts the input by ninety degrees, then scans every table entry for the smallest angular
	/// distance. Because bestDif starts at the largest float and the table is not empty, a cursor
	/// is always chosen, which is why the null-forgiving operator at the end holds.
	/// </summary>
	private static Cursor GetCursor(Direction rot) {
		rot -= Angle.Ninety;
		var bestDif = new Angle(Single.MaxValue);
		Cursor? bestCursor = null;
		
		foreach (var (rotation, cursor) in CURSORS) {
			var dif = rotation.AngularDistanceTo(rot);
			if (dif < bestDif) {
				bestDif = dif;
				bestCursor = cursor;
			}
		}
		return bestCursor!;
	}

	/// <summary>
	/// The default arm covers only values outside the enum, which the constructor already rejects.
	/// </summary>
	private Range<int> GetShipCenterline(Ship ship) {
		return _centerline switch {
			Centerline.BuildX => ship.Metadata.GetBuildCenterlineX(),
			Centerline.BuildY => ship.Metadata.GetBuildCenterlineY(),
			Centerline.BuildNESW => ship.Metadata.GetBuildCenterlineNESW(),
			Centerline.BuildNWSE => ship.Metadata.GetBuildCenterlineNWSE(),
			Centerline.PaintX => ship.Metadata.GetPaintCenterlineX(),
			Centerline.PaintY => ship.Metadata.GetPaintCenterlineY(),
			Centerline.PaintNESW => ship.Metadata.GetPaintCenterlineNESW(),
			Centerline.PaintNWSE => ship.Metadata.GetPaintCenterlineNWSE(),
			_ => throw new ArgumentOutOfRangeException(),
		};
	}
	
	/// <summary>
	/// Takes the midpoint of the range. For example, 3..4 gives 3.5 and 3..3 gives 3.
	/// </summary>
	private float GetShipCenterlineValue(Ship ship) {
		var cl = GetShipCenterline(ship);
		return (cl.Min + cl.Max) / 2f;
	}
	
	/// <summary>
	/// When the part collection has no bounds, the rule maximum is used instead, so a result always
	/// comes back.
	/// </summary>
	private IntRect GetShipBounds(Ship ship) {
		return _centerline switch {
			Centerline.BuildX or Centerline.BuildY => ship.BlueprintParts.BoundingRect ?? ship.Rules.MaxBorders,
			Centerline.BuildNESW or Centerline.BuildNWSE =>
				ship.BlueprintParts.DiagonalBounds ?? ship.Rules.MaxDiagonalBorders,
			Centerline.PaintX or Centerline.PaintY => ship.Parts.BoundingRect ?? ship.Rules.MaxBorders,
			Centerline.PaintNESW or Centerline.PaintNWSE => ship.Parts.DiagonalBounds ?? ship.Rules.MaxDiagonalBorders,
			_ => throw new ArgumentOutOfRangeException(),
		};
	}

	/// <summary>
	/// Axis kinds read one coordinate. Diagonal kinds project onto the diagonal, scale by √0.5 and
	/// clamp against the diagonal borders.
	/// </summary>
	private Range<int> GetCenterlineFromShipLoc(Ship ship, Vector2 shipLoc) {
		float shipVal1;
		Range<int> clRange;
		switch (_centerline) {
			case Centerline.BuildX:
			case Centerline.PaintX:
				shipVal1 = shipLoc.X;
				clRange = ship.Rules.MaxBorders.XRange;
				break;
			case Centerline.BuildY:
			case Centerline.PaintY:
				shipVal1 = shipLoc.Y;
				clRange = ship.Rules.MaxBorders.YRange;
				break;
			case Centerline.BuildNESW:
			case Centerline.PaintNESW: {
				var dir = new Vector2(1, 1);
				shipVal1 = shipLoc.ScalarProjectOnto(dir) * (float)Math.Sqrt(0.5f);
				clRange = ship.Rules.MaxDiagonalBorders.XRange;
				break;
			}
			case Centerline.BuildNWSE:
			case Centerline.PaintNWSE: {
				var dir = new Vector2(-1, 1);
				shipVal1 = shipLoc.ScalarProjectOnto(dir) * (float)Math.Sqrt(0.5f);
				clRange = ship.Rules.MaxDiagonalBorders.YRange;
				break;
			}
			default:
				throw new ArgumentOutOfRangeException();
		}

		// Doubling before rounding snaps to half cells. An even value gives Min equal to Max, a
		// line through a cell; an odd value gives two neighbouring cells. For example, 3.2 becomes
		// 6 and gives 3..3, while 3.4 becomes 7 and gives 3..4. Floor keeps negatives right: -0.6
		// becomes -1 and gives -1..0.
		var shipVal2 = Mathx.Round(shipVal1 * 2);

		var cl = new Range<int>();
		// Min and Max are clamped separately, so at a border both can end up on the same edge
		// cell.
		cl.Min = Mathx.Clamp((int)Mathx.Floor(shipVal2 / 2), clRange);
		cl.Max = Mathx.Clamp((int)Mathx.Floor((shipVal2 + 1) / 2), clRange);
		return cl;
	}
	
	/// <summary>
	/// Does the reverse of GetShipCenterline, writing to the same metadata property it reads.
	/// </summary>
	private void SetShipCenterline(Ship ship, Range<int> centerline) {
		switch (_centerline) {
			case Centerline.BuildX:
				ship.Metadata.BuildCenterlineX = centerline;
				break;
			case Centerline.BuildY:
				ship.Metadata.BuildCenterlineY = centerline;
				break;
			case Centerline.BuildNESW:
				ship.Metadata.BuildCenterlineNESW = centerline;
				break;
			case Centerline.BuildNWSE:
				ship.Metadata.BuildCenterlineNWSE = centerline;
				break;
			case Centerline.PaintX:
				ship.Metadata.PaintCenterlineX = centerline;
				break;
			case Centerline.PaintY:
				ship.Metadata.PaintCenterlineY = centerline;
				break;
			case Centerline.PaintNESW:
				ship.Metadata.PaintCenterlineNESW = centerline;
				break;
			case Centerline.PaintNWSE:
				ship.Metadata.PaintCenterlineNWSE = centerline;
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}
	}
}
