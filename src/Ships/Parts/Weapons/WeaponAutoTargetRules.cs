/*
 * Serialized, portably hashed settings for one auto-targeting option; TurretWeaponRules keeps an
 * array of these in AutoTargets.
 */
using Halfling.Serialization;
using Halfling.PortableHashing;

using Garvetix.Bullets.Targeting;
using Garvetix.Data;
using Garvetix.Simulation;
using Garvetix.Ships.Parts.Logic;

using System;

namespace Garvetix.Ships.Parts.Weapons;
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class WeaponAutoTargetRules
{
	[Serialize, PortableHash]
	public WeaponTargetType TargetType;

	/// <summary>
	/// Has no initializer, so it stays null unless the data sets it.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public ID<BulletTargetableRules>[] BulletTargetCategories;

	[Serialize(Optional = true), PortableHash]
	public ID<PartComponentRules>? Toggle;

	[Serialize(Optional = true), PortableHash]
	public Boolean Overridable;

	[Serialize(Optional = true), PortableHash]
	public Boolean EnableInDirectControlMode;
}
