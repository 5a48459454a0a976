/*
 * Serialized and hashed rules for a destructible bullet: buffable health, an optional target
 * category, explosive absorption, and per-damage-type resistance ranges. The constructor reads
 * fields reflectively and also accepts a single ExplosiveDamageResistance value. AddComponents
 * creates one BulletTargetable per bullet and registers it in the map and in the bullet's
 * components.
 */
using Garvetix.Data;
namespace Garvetix.Bullets.Targeting;

using Garvetix.Bullets.Death;
using Garvetix.Bullets.Physics;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Collections.Generic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType("Targetable")]
[ReflectivePortableHashing(Explicit = true)]
sealed class BulletTargetableRules : BaseBulletDeathRules
{
	[Serialize]
	[PortableHash]
	public BuffableInt Health;
	[Serialize(Optional = true)]
	[PortableHash]
	public ID<BulletTargetableRules>? TargetCategory;
	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat ExplosiveDamageAbsorption = 1f;
	[Serialize(Optional = true)]
	[PortableHash]
	public Dictionary<ID<DamageType>, Range<BuffableFloat>> DamageResistances = new();

	[GenericConstructor]
	BulletTargetableRules(GenericSerialReader reader, ProgressTracker pt)
	{
		// Fields are filled first, so the TryAdd below sees any entries read from
		// DamageResistances.
		reader.ReflectiveRead(this, false, pt);
		if (reader.HasValueAt("ExplosiveDamageResistance"))
		{
			// The single value becomes a range, and TryAdd leaves an explicit Explosive entry in
			// DamageResistances untouched.
			DamageResistances.TryAdd(DamageType.Explosive, (Range<BuffableFloat>)reader.ReadFromPath<BuffableFloat>("ExplosiveDamageResistance"));
		}
	}

	public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
	{
		BulletTargetable component = new BulletTargetable(b, this, bp);
		components.Add(ID, component);
		b.Components.Add(component);
	}
}
