namespace Garvetix.Ships.Parts;

/// <summary>
/// Which health of a ship a part's damage counts against: its structure (hull and walls), its
/// operational parts (the systems inside), or neither fully, as a shield that only soaks damage.
/// </summary>
internal enum HealthType
{
	Structural,
	Operational,
	Partial,
}
