/*
 * Configures per-particle inputs for a particle's location and for a barrier's location and
 * normal, plus a flag to invert that normal. Each channel has a default allocated under its own
 * name.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Random;
using Halfling.Serialization;
namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters;

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[SerialDerivedType("LocalBarrier")]
internal class ParticleLocalBarrier : BaseParticleDataUpdater
{
	/// <summary>
	/// This is optional in serialized data; an absent value means false.
	/// </summary>
	[Serialize(Optional = true)]
	[Editable(Name = "Invert Normal")]
	public bool InvertNormal { get; set; }

	[Serialize(Optional = true)]
	[Editable(Name = "Location (In, Vector2)")]
	public ParticleDataID LocationIn { get; set; } = ParticleDataID.Allocate("location");

	[Serialize(Optional = true)]
	[Editable(Name = "Barrier Location (In, Vector2)")]
	public ParticleDataID BarrierLocationIn { get; set; } = ParticleDataID.Allocate("barrierLocation");

	[Serialize(Optional = true)]
	[Editable(Name = "Barrier Normal (In, Vector2)")]
	public ParticleDataID BarrierNormalIn { get; set; } = ParticleDataID.Allocate("barrierNormal");
}
