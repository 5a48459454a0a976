/*
 * Declares a Vector2 location input and a Vector3 light-normal output channel, with "location" and
 * "light_normal" as default channels, serialized under the type name "ParticleLightNormal".
 */
using System.Numerics;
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
[SerialDerivedType("ParticleLightNormal")]
internal class ParticleLightNormal : BaseParticleDataUpdater
{
	[Serialize(Optional = true)]
	[Editable(Name = "Location (In, Vector2)")]
	public ParticleDataID LocationIn { get; set; } = ParticleDataID.Allocate("location");

	[Serialize(Optional = true)]
	[Editable(Name = "Light Normal (Out, Vector3)")]
	public ParticleDataID LightNormalOut { get; set; } = ParticleDataID.Allocate("light_normal");
}
