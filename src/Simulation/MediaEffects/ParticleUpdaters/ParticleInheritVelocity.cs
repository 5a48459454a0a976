/*
 * Declares a Vector2 velocity channel that is both read and written, allocated as "velocity" by
 * default, and opts out of multithreaded updates.
 */
using System.Numerics;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Random;
using Halfling.Serialization;
using static Halfling.Geometry.Vector2;
namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters;

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[SerialDerivedType("InheritVelocity")]
internal class ParticleInheritVelocity : BaseParticleDataUpdater
{
	[Serialize(Optional = true)]
	[Editable(Name = "Velocity (In/Out, Vector2)")]
	public ParticleDataID VelocityInOut { get; set; } = ParticleDataID.Allocate("velocity");

	protected override bool AllowMultithreading()
	{
		return false;
	}
}
