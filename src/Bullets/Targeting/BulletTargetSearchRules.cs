/*
 * Serialized and hashed settings for BulletTargetSearch: buffable search interval and range, the
 * target types in priority order, and optional bullet categories. AddComponents creates one
 * BulletTargetSearch per bullet and registers it under this rules ID and in the bullet's component
 * list.
 */
using Garvetix.Data;
namespace Garvetix.Bullets.Targeting;

using Garvetix.Bullets.Physics;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using System.Collections.Generic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType("TargetSearch")]
[ReflectivePortableHashing(Explicit = true)]
sealed class BulletTargetSearchRules : BulletComponentRules
{
	[Serialize]
	[PortableHash]
	public BuffableTime Interval;
	[Serialize]
	[PortableHash]
	public BuffableFloat Range;
	[Serialize]
	[PortableHash]
	public WeaponTargetType[] TargetTypesByPriority;
	[Serialize(Optional = true)]
	[PortableHash]
	public ID<BulletTargetableRules>[]? BulletTargetCategories;

	public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
	{
		BulletTargetSearch component = new BulletTargetSearch(b, this);
		components.Add(ID, component);
		b.Components.Add(component);
	}
}
