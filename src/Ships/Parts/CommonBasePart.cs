using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Ships.Crew;
using Garvetix.Simulation;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts;

/// <summary>
/// What a physical part (<see cref="Part"/>), a blueprint part and a destroyed part have in common:
/// rules and placement in the ship's grid, the rects and centers that follow from them, the
/// transforms between the part's rules space and ship space, and the ship it is attached to.
/// </summary>
/// <remarks>
/// Rules space is the unrotated, unflipped part with its top left at the origin, one unit a cell.
/// Ship space puts the part at <see cref="Location"/>, flipped first and then turned by
/// <see cref="Rotation"/> quarter turns clockwise around its center.
/// </remarks>
internal abstract class CommonBasePart : CommonBasePartsManager<CommonBasePart>.ICommonBasePartMembers
{
	#region Fields

	private float? _cachedMass;

	#endregion

	#region Events

	/// <summary>Raised when the part's ship becomes active, or the part joins an active ship.</summary>
	public event Action<CommonBasePart>? Activated;
	/// <summary>Raised when the part's ship becomes inactive, or the part leaves an active ship.</summary>
	public event Action<CommonBasePart>? Deactivated;
	/// <summary>Raised with the new part when a part is added beside this one (diagonals included).</summary>
	public event Action<CommonBasePart>? AdjacentPartAdded;
	/// <summary>Raised with the removed part when a part beside this one is removed.</summary>
	public event Action<CommonBasePart>? AdjacentPartRemoved;

	#endregion

	#region Init

	protected CommonBasePart(PartRules rules, IntVector2 loc, int rot, bool flipX)
	{
		Rules = rules ?? throw new ArgumentNullException(nameof(rules));
		if (rot is < 0 or >= 4)
			throw new ArgumentOutOfRangeException(nameof(rot));
		Location = loc;
		Rotation = rot;
		FlipX = flipX;
	}

	#endregion

	#region Properties

	public PartRules Rules { get; }
	public IntVector2 Location { get; }
	/// <summary>Quarter turns clockwise, 0 to 3.</summary>
	public int Rotation { get; }
	public bool FlipX { get; }

	/// <summary>The ship the part is on; null while it is on none.</summary>
	public Ship? Ship { get; private set; }
	public SimRoot? Sim => Ship?.Sim;
	public GameRoot? Game => Ship?.Game;
	public bool IsActive => Ship?.IsActive ?? false;

	public IntRect Rect => Rules.GetRect(Location, Rotation);
	public IntRect PhysicalRect => Rules.GetPhysicalRect(Location, Rotation, FlipX);
	public IntVector2 Size => Rules.GetSize(Rotation);
	public IntVector2 PhysicalSize => Rules.GetPhysicalSize(Rotation);

	public Vector2 LocalCenter => ((Rect)Rect).Center;
	public Vector2 LocalPhysicalCenter => ((Rect)PhysicalRect).Center;
	public Vector2 WorldCenter => Ship!.TransformPointToWorld(LocalCenter);
	public Vector2 DetWorldCenter => Ship!.DetTransformPointToWorld(LocalCenter);
	public Vector2 WorldPhysicalCenter => Ship!.TransformPointToWorld(LocalPhysicalCenter);
	/// <summary>The size in world units: cells scaled by the ship's scale.</summary>
	public Vector2 WorldSize => (Vector2)Size * Ship!.UniformScale;
	public Vector2 WorldPhysicalSize => (Vector2)PhysicalSize * Ship!.UniformScale;

	/// <summary>The way the part faces in ship space: its rules' right side after flip and rotation.</summary>
	public Direction Direction => TransformDirectionFromRules(Direction.Right);
	public Direction WorldDirection => Ship!.TransformRotationToWorld(Direction);

	/// <summary>The part's weight (its colliders' area times their density), which the ship's mass adds up.</summary>
	public float Mass => _cachedMass ??= Rules.GetTotalWeight();

	#endregion

	#region Methods

	public IntRect GetRect(PartRectType rectType) => Rules.GetRect(rectType, Location, Rotation, FlipX);

	public IEnumerable<IntVector2> GetCells(PartRectType rectType)
	{
		var rect = GetRect(rectType);
		for (int y = rect.Top; y < rect.Bottom; y++)
			for (int x = rect.Left; x < rect.Right; x++)
				yield return new IntVector2(x, y);
	}

	public IEnumerable<IntVector2> GetAdjacentCells(PartRectType rectType, AdjacencyFlags adjacency = AdjacencyFlags.Sides)
		=> GetRect(rectType).GetAdjacentCells(adjacency);

	/// <summary>The same cells as GetAdjacentCells, each with the side or corner it lies on.</summary>
	public IEnumerable<(IntVector2 Pos, AdjacencyFlags Direction)> GetAdjacentCellsWithAdjacency(PartRectType rectType, AdjacencyFlags adjacency = AdjacencyFlags.Sides)
		=> GetRect(rectType).GetAdjacentCellsWithAdjacency(adjacency);

	public IEnumerable<(Data.ID<ProhibitCategory> Category, IntVector2 Location)> GetProhibitedCells()
	{
		foreach (var (category, cell) in Rules.GetProhibitedCells(Location, Rotation, FlipX))
			yield return (category, cell);
	}

	/// <summary>The rects, in ship space, where the part keeps parts of the category from standing.</summary>
	public IEnumerable<IntRect> GetProhibitedRects(Data.ID<ProhibitCategory> category)
		=> Rules.GetProhibitedRects(category, Location, Rotation, FlipX);

	/// <summary>
	/// Maps a point of rules space to ship space: the offset from the rules center is flipped and
	/// turned, then added to the center of the placed rect.
	/// </summary>
	public Vector2 TransformPointFromRules(Vector2 rulesPoint)
	{
		var rulesCenter = (Vector2)Rules.GetSize(0) / 2f;
		return LocalCenter + PartRules.GetShipRelativeOffset(rulesPoint - rulesCenter, Rotation, FlipX);
	}

	public Vector2 TransformPointToRules(Vector2 shipPoint)
	{
		var rulesCenter = (Vector2)Rules.GetSize(0) / 2f;
		return rulesCenter + PartRules.GetRulesRelativeOffset(shipPoint - LocalCenter, Rotation, FlipX);
	}

	public Direction TransformDirectionFromRules(Direction rulesDirection)
		=> PartRules.GetShipRelativeDirection(rulesDirection, Rotation, FlipX);

	public Direction TransformDirectionToRules(Direction shipDirection)
		=> PartRules.GetRulesRelativeDirection(shipDirection, Rotation, FlipX);

	public Angle TransformAngleFromRules(Angle rulesAngle)
		=> PartRules.GetShipRelativeAngle(rulesAngle, Rotation, FlipX);

	/// <summary>
	/// Whether crew may not move through the cell in the direction given (None: whether the cell is
	/// blocked whatever the direction).
	/// </summary>
	public bool IsTravelBlocked(IntVector2 cell, TravelDirection direction)
		=> Rules.IsTravelBlocked(cell, direction, Location, Rotation, FlipX);

	/// <summary>
	/// Whether a wall stands between this part and the other part's cell, which lies beside this
	/// part. The rules of the two parts decide whether they are walled against each other; a door on
	/// the shared side opens the wall. With includeVirtualInternalCells, a pair of cells that either
	/// part declares as virtually internal is open too.
	/// </summary>
	public bool IsWalledAgainst(CommonBasePart other, IntVector2 otherCell, bool includeVirtualInternalCells = false)
	{
		if (other is null)
			throw new ArgumentNullException(nameof(other));
		if (ReferenceEquals(other, this))
			return false;
		if (!IsWalledAgainst(other.Rules, otherCell))
			return false;
		if (includeVirtualInternalCells && TryGetOwnCellBeside(otherCell, out var ownCell, out _)
			&& (IsVirtualInternalPair(this, ownCell, otherCell) || IsVirtualInternalPair(other, otherCell, ownCell)))
			return false;
		return true;
	}

	/// <summary>
	/// Whether a part of the given rules at the cell beside this part would be walled off from it.
	/// </summary>
	public bool IsWalledAgainst(PartRules otherRules, IntVector2 otherCell)
	{
		if (otherRules is null)
			throw new ArgumentNullException(nameof(otherRules));
		if (!Rules.IsWalledAgainst(otherRules))
			return false;
		// A door on the side between the two cells opens the wall.
		if (TryGetOwnCellBeside(otherCell, out var ownCell, out var direction) && ShipHasDoorAt(ownCell, direction))
			return false;
		return true;
	}

	/// <summary>
	/// Whether this part is the other part itself (with allowReferenceEquality) or one of the parts
	/// that building the other lays underneath it, at any depth.
	/// </summary>
	public bool IsUnderlyingOf(PartInfo other, bool allowReferenceEquality)
	{
		if (allowReferenceEquality && IsSamePlacement(other))
			return true;
		foreach (var underlying in other.GetUnderlyingConstructions())
		{
			if (IsSamePlacement(underlying) || IsUnderlyingOf(underlying, false))
				return true;
		}
		return false;
	}

	public override string ToString() => $"{{{GetType().Name}, \"{Rules.ID}\", {Location}, rot {Rotation}{(FlipX ? ", flipped" : "")}}}";

	/// <summary>Whether the ship has a door on the given side of the cell, as this kind of part sees doors.</summary>
	protected abstract bool ShipHasDoorAt(IntVector2 cell, TravelDirection dir);

	protected virtual void OnAttaching(Ship ship) { }
	protected virtual void OnAttached() { }
	protected virtual void OnDetaching() { }
	protected virtual void OnDetached(Ship ship) { }

	private bool IsSamePlacement(PartInfo info)
		=> info.Rules is not null && Rules.MatchesID(info.Rules.ID) && info.Location == Location
			&& info.Rotation == Rotation && info.FlipX == FlipX;

	/// <summary>
	/// Finds the cell of this part that shares a side with the given cell outside it, and the way
	/// from that cell to the given one.
	/// </summary>
	private bool TryGetOwnCellBeside(IntVector2 otherCell, out IntVector2 ownCell, out TravelDirection direction)
	{
		var rect = PhysicalRect;
		foreach (var dir in s_sideDirections)
		{
			// The own cell lies one step back from the other cell.
			var candidate = otherCell.AtDirection(dir.Opposite());
			if (rect.Contains(candidate))
			{
				ownCell = candidate;
				direction = dir;
				return true;
			}
		}
		ownCell = default;
		direction = TravelDirection.None;
		return false;
	}

	private static bool IsVirtualInternalPair(CommonBasePart part, IntVector2 internalCell, IntVector2 externalCell)
	{
		var cells = part.Rules.VirtualInternalCells;
		if (cells is null)
			return false;
		foreach (var vic in cells)
		{
			if (part.Rules.GetShipRelativeCell(vic.InternalCell, part.Location, part.Rotation, part.FlipX) == internalCell
				&& part.Rules.GetShipRelativeCell(vic.ExternalCell, part.Location, part.Rotation, part.FlipX) == externalCell)
				return true;
		}
		return false;
	}

	private static readonly TravelDirection[] s_sideDirections =
		{ TravelDirection.Up, TravelDirection.Right, TravelDirection.Down, TravelDirection.Left };

	#endregion

	#region ICommonBasePartMembers

	/// <summary>
	/// Set by the parts manager when the part is added to or removed from its ship; the attach and
	/// detach notifications run around the change.
	/// </summary>
	Ship CommonBasePartsManager<CommonBasePart>.ICommonBasePartMembers.Ship
	{
		set
		{
			if (ReferenceEquals(Ship, value))
				return;
			if (Ship is { } oldShip)
			{
				// Deactivated first, while the part is still on its ship, as Activated comes last on attaching.
				if (oldShip.IsActive)
					Deactivated?.Invoke(this);
				OnDetaching();
				Ship = null;
				OnDetached(oldShip);
			}
			if (value is not null)
			{
				Ship = value;
				OnAttaching(value);
				OnAttached();
				if (value.IsActive)
					Activated?.Invoke(this);
			}
		}
	}

	void CommonBasePartsManager<CommonBasePart>.ICommonBasePartMembers.OnShipActivated() => Activated?.Invoke(this);

	void CommonBasePartsManager<CommonBasePart>.ICommonBasePartMembers.OnShipDeactivated() => Deactivated?.Invoke(this);

	void CommonBasePartsManager<CommonBasePart>.ICommonBasePartMembers.OnAdjacentPartAdded(CommonBasePart adjPart) => AdjacentPartAdded?.Invoke(adjPart);

	void CommonBasePartsManager<CommonBasePart>.ICommonBasePartMembers.OnAdjacentPartRemoved(CommonBasePart adjPart) => AdjacentPartRemoved?.Invoke(adjPart);

	#endregion
}
