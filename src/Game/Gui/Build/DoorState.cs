using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;

namespace Garvetix.Game.Gui.Build;

/// <summary>
/// Build tool that lays one kind of door on the edge nearest the cursor where a door may go, or,
/// with the fill all doors key held, on every edge of the ship where one may go. A click on a door
/// takes it away, and its mirrored doors while mirroring.
/// </summary>
internal class DoorState : BaseAddPartsState
{
	private DoorLocation? _prevLoc;
	private bool _prevFill;

	/// <summary>
	/// The door laid.
	/// </summary>
	public DoorRules Door { get; }

	public DoorState(GameRoot game, IBuildModeProvider buildModeProvider, DoorRules door)
		: base(game, buildModeProvider)
	{
		Door = door ?? throw new ArgumentNullException(nameof(door));
	}

	protected override bool ExecuteOnPressOnly() => true;

	protected override void InputImpl()
	{
		Ship ship = BuildModeProvider.Ship!;
		if (Inputs.Game.UseTool.WasPressed && GetDoorToRemove(ship) is BlueprintDoor door)
			Remove(ship, null, ship.BlueprintDoors.GetMirroredDoors(door, MirrorClass.Build).Append(door).ToList(), ship.TransformPointToWorld(door.Location.Center));
		else
			base.InputImpl();
	}

	protected override void DrawOverlayImpl()
	{
		Ship ship = BuildModeProvider.Ship!;
		if (GetDoorToRemove(ship) is not BlueprintDoor door)
		{
			base.DrawOverlayImpl();
			return;
		}
		using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
			DrawRemovePartXRect(Rect.CenteredOn(door.Location.Center, door.Rules.GetDoorSize(door.Location.Orientation)));
	}

	/// <summary>
	/// The door under the cursor, which a click takes away unless all doors are being filled.
	/// </summary>
	private BlueprintDoor? GetDoorToRemove(Ship ship)
		=> Inputs.Design.FillAllDoors ? null : ship.BlueprintDoors.GetDoorUnderWorldPoint(Sim.WorldMouseLoc);

	protected override bool UpdateAddedParts(Ship ship, Vector2 shipMouseLoc, HashSet<(PartInfo PartInfo, PartMetadata PartMetadata)> parts,
		HashSet<DoorInfo> doors, bool force, out string? cursorText)
	{
		cursorText = null;
		bool fill = Inputs.Design.FillAllDoors;
		IntVector2 cell = Ship.GetCellFromShipLoc(shipMouseLoc);
		DoorLocation? loc = fill || GetDoorToRemove(ship) != null ? null : GetClosestValidBlueprintDoorLoc(ship, shipMouseLoc,
			new DoorLocation(cell, DoorOrientation.Vertical), new DoorLocation(cell, DoorOrientation.Horizontal),
			new DoorLocation(cell + new IntVector2(1, 0), DoorOrientation.Vertical), new DoorLocation(cell + new IntVector2(0, 1), DoorOrientation.Horizontal));
		if (!force && loc == _prevLoc && fill == _prevFill)
			return false;
		_prevLoc = loc;
		_prevFill = fill;
		doors.Clear();
		if (fill)
		{
			foreach (DoorLocation valid in ship.BlueprintDoors.GetAllValidDoorLocations())
				doors.Add(new DoorInfo(Door, valid));
		}
		else if (loc is DoorLocation at)
			doors.Add(new DoorInfo(Door, at));
		return true;
	}
}
