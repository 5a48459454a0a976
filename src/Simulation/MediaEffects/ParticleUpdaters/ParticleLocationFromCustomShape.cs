/*
 * Scatters particles over the custom shape from the MediaEffectParams on the data stack, on a
 * single thread. Each particle gets its own GetRandomPoint result, drawn with the updater's random
 * source.
 */
using System;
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
[SerialDerivedType("LocationFromCustomShape")]
internal class ParticleLocationFromCustomShape : BaseParticleDataUpdater
{
	[Serialize(Optional = true)]
	[Editable(Name = "Location (Out, Vector2)")]
	public ParticleDataID LocationOut { get; set; } = ParticleDataID.Allocate("location");

	protected override unsafe void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
	{
		var mep = DataStack.Get<MediaEffectParams>();
		// With no custom shape this throws before the output channel is touched, leaving the batch
		// unwritten.
		var shape = mep.CustomShape ?? throw new Exception("Custom shape not available.");

		var dataOut = (Vector2*)state.GetParticleData(LocationOut, ParticleDataType.Vector2) + startIndex;

		for (int i = 0; i < count; i++)
		{
			dataOut[i] = shape.GetRandomPoint(rand);
		}
	}

	protected override bool AllowMultithreading()
	{
		return false;
	}
}
