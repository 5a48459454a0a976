/*
 * Places every particle of the batch at one source location and runs on a single thread.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters;

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[SerialDerivedType("LocationFromSource")]
internal class ParticleLocationFromSource : BaseParticleDataUpdater
{
	[Serialize(Optional = true)]
	[Editable(Name = "Location (Out, Vector2)")]
	public ParticleDataID LocationOut { get; set; } = ParticleDataID.Allocate("location");

	protected override unsafe void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
	{
		var dataOut = (Vector2*) state.GetParticleData(LocationOut, ParticleDataType.Vector2) + startIndex;

		var mep = DataStack.Get<MediaEffectParams>();
		// The source location in MediaEffectParams wins when it is set. Otherwise the world
		// location of the SceneNode on the data stack is used, and that node is looked up only in
		// this case.
		var sourceLocOut = mep.SourceLocation ?? DataStack.Get<SceneNode>().WorldLocation;

		for (int i = 0; i < count; i++)
		{
			dataOut[i] = sourceLocOut;
		}
	}

	protected override bool AllowMultithreading()
	{
		return false;
	}
}
