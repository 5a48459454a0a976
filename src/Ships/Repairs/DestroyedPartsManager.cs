/*
 * Keeps the ship's destroyed parts on the common part manager and saves them to, or loads them
 * from, the "DestroyedParts" path. Reading loads with a zero offset, so parts land at their saved
 * locations. Each part is built through CreateDestroyedPart, whose constructor picks the
 * components, and is then added with AddPart.
 */
using System;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Repairs;

internal class DestroyedPartsManager : CommonBasePartsManager<DestroyedPart> {

	public DestroyedPartsManager(Ship ship) : base(ship) {
	}

	public void WriteTo(GenericSerialWriter writer) {
		if (writer is null) {
			throw new ArgumentNullException(nameof(writer));
		}

		var parts = this.GetSaveData();
		writer.WriteToPath("DestroyedParts", parts);
	}

	public void ReadFrom(GenericSerialReader reader) {
		if (reader is null) {
			throw new ArgumentNullException(nameof(reader));
		}

		var parts = reader.ReadFromPath<PartSaveData[]>("DestroyedParts");
		this.LoadSaveData(parts, default(IntVector2));
	}

	/// <summary>
	/// Adds a destroyed part for each saved one, moved by offset. Saved IDs are first brought up
	/// to the ship's rules; one that names no part there is skipped.
	/// </summary>
	public void LoadSaveData(PartSaveData[] saveData, IntVector2 offset) {
		if (saveData is null) {
			throw new ArgumentNullException(nameof(saveData));
		}

		foreach (var data in saveData) {
			var psd = data;
			// The upgrade works on the copy psd, because the foreach variable cannot be passed by
			// ref.
			if (!this.Ship.Rules.TryUpgradePartSaveData(ref psd, out _)) {
				continue;
			}
			// Uses the upgraded ID. For example, a saved location of (3,4) with an offset of
			// (10,0) places the part at (13,4).
			this.CreateDestroyedPart(this.Ship.Rules.PartsByID[psd.ID], psd.Location + offset, psd.Rotation, psd.FlipX);
		}
	}

	public DestroyedPart CreateDestroyedPart(PartRules rules, IntVector2 loc, int rot, bool flipX) {
		DestroyedPart part = new(rules, loc, rot, flipX);
		this.AddDestroyedPart(part);
		return part;
	}

	public void AddDestroyedPart(DestroyedPart part) {
		this.AddPart(part);
	}

	public void RemoveDestroyedPart(DestroyedPart part) {
		this.RemovePart(part);
	}

	public void Clear() {
		// Removes index 0 until the manager is empty. On an empty manager the loop does not run.
		while (this.Count > 0) {
			this.RemoveDestroyedPart(this[0]);
		}
	}

}
