/*
 * Bundles the values a caller supplies for direct weapon control (an aim point, an integer of fire
 * flags, a read-only collection of IntVector2 values and an aim-assist target), set together by
 * the constructor and held by WeaponManager as a nullable property.
 */
using System.Collections.Generic;
using Halfling.Geometry;
using Garvetix.Simulation;

namespace Garvetix.Ships.Parts.Weapons;

internal struct WeaponDirectControlInput
{
	public Vector2 AimAtShipLoc;

	public int FireFlags;

	public IReadOnlyCollection<IntVector2> FireOnlyWeapons;

	public ITarget AimAssistTarget;

	public WeaponDirectControlInput(Vector2 aimAtShipLoc, int fireFlags, IReadOnlyCollection<IntVector2> fireOnlyWeapons, ITarget aimAssistTarget)
	{
		AimAtShipLoc = aimAtShipLoc;
		FireFlags = fireFlags;
		FireOnlyWeapons = fireOnlyWeapons;
		AimAssistTarget = aimAssistTarget;
	}
}
