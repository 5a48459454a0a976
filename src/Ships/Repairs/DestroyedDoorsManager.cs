/*
 * Keeps the ship's destroyed doors, built on the common door manager over the ship's destroyed
 * parts, and saves them to or loads them from the "DestroyedDoors" path. Loading maps each saved
 * ID to door rules and creates a door for each entry whose rules are found. Creation and removal
 * go through the base manager's AddDoor and RemoveDoor.
 */
using System;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling.Serialization.Generic;

using Halfling.Geometry;

namespace Garvetix.Ships.Repairs;

internal class DestroyedDoorsManager : CommonBaseDoorsManager<DestroyedDoor, DestroyedPart> {

	public DestroyedDoorsManager(Ship ship) : base(ship, ship.DestroyedParts) {
	}

	public void WriteTo(GenericSerialWriter writer) {
		if (writer is null) {
			throw new ArgumentNullException(nameof(writer));
		}

		DoorSaveData[] doors = this.GetSaveData();
		writer.WriteToPath("DestroyedDoors", doors);
	}

	public void ReadFrom(GenericSerialReader reader) {
		if (reader is null) {
			throw new ArgumentNullException(nameof(reader));
		}

		DoorSaveData[] doors = reader.ReadFromPath<DoorSaveData[]>("DestroyedDoors");

		foreach (var doorData in doors) {
			DoorRules? rpart;
			// An entry with no ID takes the ship's default door. If that default is null, the
			// entry is skipped.
			if (doorData.ID is { } rid) {
				rpart = this.Ship.Rules.DoorsByID[rid];
			} else {
				rpart = this.Ship.Rules.DefaultDoor;
			}
			if (rpart is not null) {
				this.CreateDestroyedDoor(
					rules: rpart,
					loc: doorData.Location
				);
			}
		}
	}

	public DestroyedDoor CreateDestroyedDoor(DoorRules rules, DoorLocation loc) {
		DestroyedDoor door = new(rules, loc);
		this.AddDestroyedDoor(door);
		return door;
	}

	public void AddDestroyedDoor(DestroyedDoor door) {
		if (door is null) {
			throw new ArgumentNullException(nameof(door));
		}
		this.AddDoor(door);
	}

	public void RemoveDestroyedDoor(DestroyedDoor door) {
		this.RemoveDoor(door);
	}
	
	public void Clear() {
		// Removes one door per pass until the count reaches zero. On an empty manager the loop
		// does not run.
		while (this.Count > 0) {
			this.RemoveDestroyedDoor(this.GetAnyDoor());
		}
	}

}
