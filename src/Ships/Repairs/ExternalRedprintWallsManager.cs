/*
 * Maintains external-wall redprint quads around destroyed parts, keyed by cell. Added or removed
 * destroyed parts are only queued, and a geometry refresh is requested from the redprint renderer
 * if there is one. On refresh, each queued part's cells and all its adjacent cells are recomputed,
 * and then the queue is emptied. The constructor queues existing parts before subscribing to later
 * changes.
 */
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation;
using Halfling.Geometry;

namespace Garvetix.Ships.Repairs;

internal partial class ExternalRedprintWallsManager : SimpleShipComponent, IGeometryRefreshable {
	public ExternalBlueprintWallRules Rules => this.Ship.Rules.Blueprints.ExternalWalls;

	private readonly Dictionary<IntVector2, ManagedShipQuad> _walls = [];
	/// <summary>
	/// This is a set, so a part added and then removed before one refresh is processed only once.
	/// </summary>
	private readonly HashSet<DestroyedPart> _updatedParts = [];

	public ExternalRedprintWallsManager(Ship ship) : base(ship) {
		
		foreach (var part in ship.DestroyedParts) {
			this.OnDestroyedPartAdded(part);
		}
		ship.DestroyedParts.PartAdded += this.OnDestroyedPartAdded;
		ship.DestroyedParts.PartRemoved += this.OnDestroyedPartRemoved;
	}

	void IGeometryRefreshable.RefreshGeometry(Ship callingShip) {
		foreach (var part in this._updatedParts) {
			this.UpdateCells(part);
		}
		// Cleared only after the loop, since a HashSet cannot change while it is being enumerated.
		this._updatedParts.Clear();
	}

	private void OnDestroyedPartAdded(DestroyedPart part) {
		this._updatedParts.Add(part);
		this.Ship.OptionalRedprintRenderer?.RegisterGeometryRefresh(this);
	}

	private void OnDestroyedPartRemoved(DestroyedPart part) {
		this._updatedParts.Add(part);
		this.Ship.OptionalRedprintRenderer?.RegisterGeometryRefresh(this);
	}

	/// <summary>
	/// Adjacent cells are included because ShouldNotHaveWall reads the neighbouring cell, so their
	/// state can depend on this part.
	/// </summary>
	private void UpdateCells(DestroyedPart part) {
		foreach (var cell in part.GetCells(PartRectType.Physical)) {
			this.UpdateCell(cell);
		}
		foreach (var cell in part.GetAdjacentCells(PartRectType.Physical, AdjacencyFlags.All)) {
			this.UpdateCell(cell);
		}
	}

	private void UpdateCell(IntVector2 cell) {
		byte newSitCode = this.CalculateSitCode(cell);
		this.UpdateCell(cell, newSitCode);
	}

	/// <summary>
	/// Returns true when either side lacks the wall. Our side is masked by ourWallToCheck, and
	/// theirs by that flag passed through RotateFlip(2, false). A virtual internal cell between the
	/// two counts as all walls, and a cell with no destroyed part counts as none.
	/// </summary>
	private bool ShouldNotHaveWall(AdjacencyFlags ourWalls, IntVector2 ourCell, IntVector2 theirCell, AdjacencyFlags ourWallToCheck) {
		ourWalls &= ourWallToCheck;
		AdjacencyFlags theirWalls;
		if (this.Ship.DestroyedParts.HasVirtualInternalCell(ourCell, theirCell)) {
			theirWalls = AdjacencyFlags.All;
		} else {
			var theirPart = this.Ship.DestroyedParts[theirCell, PartRectType.Physical];
			theirWalls = theirPart?.Rules.GetBlueprintExternalWalls(
				theirCell,
				theirPart.Location,
				theirPart.Rotation,
				theirPart.FlipX)
				?? AdjacencyFlags.None;
		}
		theirWalls &= ourWallToCheck.RotateFlip(2, false);
		bool result =
			ourWalls == AdjacencyFlags.None ||
			theirWalls == AdjacencyFlags.None;
		return result;
	}

}
