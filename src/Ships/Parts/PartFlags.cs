using System;

namespace Garvetix.Ships.Parts;

/// <summary>
/// State bits of a part on a ship.
/// </summary>
[Flags]
internal enum PartFlags
{
	None = 0,
	/// <summary>Being salvaged: its salvage damage counts and it may leave its underlying part behind.</summary>
	Salvaged = 1 << 0,
	/// <summary>Built by a human player's crew (not spawned with the ship).</summary>
	BuiltByPlayer = 1 << 1,
	/// <summary>Rebuilt where a destroyed part stood.</summary>
	SpawnedFromDestroyed = 1 << 2,
	/// <summary>Leaves its underlying part when it is removed.</summary>
	SpawnUnderlying = 1 << 3,
	/// <summary>Placed but not finished; its construction tracker holds its progress.</summary>
	UnderConstruction = 1 << 4,
	/// <summary>Being destroyed by its own ship.</summary>
	SelfDestructing = 1 << 5,
	/// <summary>Counted in the ship's list of parts.</summary>
	InShipPartsList = 1 << 6,
	/// <summary>Damage never takes its last point of health.</summary>
	DontKill = 1 << 7,
	/// <summary>Enemy weapons pick other parts first.</summary>
	AvoidEnemyTargeting = 1 << 8,
}
