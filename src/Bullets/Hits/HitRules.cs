using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Bullets.Hits;

/// <summary>
/// What happens when a bullet or beam hits something of one kind (an operational part, a shield,
/// nothing, its own death): the hit effects that act on the simulation, and the media effects
/// that are only seen and heard. Only the hit effects are hashed, as media effects never change
/// the simulation.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class HitRules
{
	[Serialize(Optional = true)]
	[PortableHash]
	public MultiHitEffectRules? HitEffects;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules? MediaEffects;

	/// <summary>
	/// Whether the bullet bounces off what it hit instead of going on into it.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public bool Bounce;
}
