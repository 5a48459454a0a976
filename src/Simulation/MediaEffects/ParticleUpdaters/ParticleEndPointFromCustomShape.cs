/*
 * Sets every particle's Vector2 channel to the end point of the custom shape from the
 * MediaEffectParams on the data stack, with one GetEndPoint call per particle, on a single thread.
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
[SerialDerivedType("EndPointFromCustomShape")]
internal class ParticleEndPointFromCustomShape : BaseParticleDataUpdater
{
	[Serialize(Optional = true)]
	[Editable(Name = "Closest Point (Out, Vector2)")]
	public ParticleDataID LocationOut { get; set; } = ParticleDataID.Allocate("locationOut");

	protected override unsafe void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
	{
		var mep = DataStack.Get<MediaEffectParams>();
		// With no custom shape this throws before the output channel is fetched, so nothing is
		// written for the batch.
		var shape = mep.CustomShape ?? throw new Exception("Custom shape not available.");

		var dataOut = (Vector2*)state.GetParticleData(LocationOut, ParticleDataType.Vector2) + startIndex;

		for (int i = 0; i < count; i++)
		{
			dataOut[i] = shape.GetEndPoint();
		}
	}

	protected override bool AllowMultithreading()
	{
		return false;
	}
}
