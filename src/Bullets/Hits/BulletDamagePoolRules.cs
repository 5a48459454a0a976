/*
 * Serializable, hash-tracked rules that create a BulletDamagePool for each bullet and register it
 * under this rule's ID.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

#nullable enable
namespace Garvetix.Bullets.Hits;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DamagePool")]
[ReflectivePortableHashing(Explicit = true)]
internal class BulletDamagePoolRules : BulletComponentRules
{
	[Serialize]
	[PortableHash]
	public BuffableInt Damage;

	public override void AddComponents(SimRoot sim, Bullet b, Dictionary<ID<BulletComponentRules>, IBulletComponent> components, BulletParams bp)
	{
		BulletDamagePool bulletDamagePool = new BulletDamagePool(b, this);
		// The pool is registered only in the ID map, not added to b.Components. Dictionary.Add
		// throws if this ID is already present.
		components.Add(base.ID, bulletDamagePool);
	}
}
