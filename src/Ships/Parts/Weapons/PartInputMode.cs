namespace Garvetix.Ships.Parts.Weapons;

/// <summary>
/// Whether the player's pointer picks parts rather than ships: always, never, or only on the one
/// selected ship.
/// </summary>
internal enum PartInputMode
{
	Off,
	On,
	SelectedShipOnly,
}
