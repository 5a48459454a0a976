using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Resources;

/// <summary>
/// How resource nuggets floating in space behave and are picked (Rules.Nuggets).
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class NuggetRules
{
	/// <summary>The radius around a nugget within which the pointer picks it, and searches find it.</summary>
	[Serialize, PortableHash]
	public float SelectionRadius = 1f;

	/// <summary>The size of a nugget's sprite, in world units.</summary>
	[Serialize(Optional = true)]
	public float SpriteSize = 1f;

	/// <summary>The share of its speed a moving nugget loses each second.</summary>
	[Serialize(Optional = true), PortableHash]
	public float LinearDamping = 0.5f;
	/// <summary>The share of its spin a nugget loses each second.</summary>
	[Serialize(Optional = true), PortableHash]
	public float AngularDamping = 0.5f;
	/// <summary>The most speed a boost adds to a nugget dropped by a destroyed part, in a random direction.</summary>
	[Serialize(Optional = true), PortableHash]
	public float DropBoostSpeed = 2f;
	/// <summary>Below this speed (and spin, in radians a second) a nugget comes to rest and stops being simulated.</summary>
	[Serialize(Optional = true), PortableHash]
	public float RestSpeed = 0.05f;
}
