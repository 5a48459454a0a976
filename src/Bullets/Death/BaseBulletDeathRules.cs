/*
 * Death settings shared by the derived death rules: an optional hit played on death, and the ID of
 * a component whose factor scales its effects.
 */
using Garvetix.Bullets.Hits;
using Garvetix.Data;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Bullets.Death;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
abstract class BaseBulletDeathRules : BulletComponentRules
{
	[Serialize(Optional = true)]
	[PortableHash]
	public HitRules OnDeath;

	[Serialize(Optional = true)]
	[PortableHash]
	public ID<BulletComponentRules>? FactorEffectsWith;
}
