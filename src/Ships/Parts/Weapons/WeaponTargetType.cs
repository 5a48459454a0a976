namespace Garvetix.Ships.Parts.Weapons;

/// <summary>
/// What an automatic weapon or a homing bullet looks for.
/// </summary>
internal enum WeaponTargetType
{
	ShipParts,
	ShipCenters,
	Bullets,
	Crew,
	Salvage,
	CollectNuggets,
}
