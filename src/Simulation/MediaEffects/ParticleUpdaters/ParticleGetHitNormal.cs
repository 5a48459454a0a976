/*
 * Copies the hit normal from the MediaEffectParams on the data stack into every particle's Vector2
 * channel, on a single thread.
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
[SerialDerivedType("GetHitNormal")]
public class ParticleGetHitNormal : BaseParticleDataUpdater
{
	[Serialize(Optional = true)]
	[Editable(Name = "Hit Normal (Out)")]
	public ParticleDataID HitNormalOut { get; set; } = ParticleDataID.Allocate("hit_normal");

	protected override unsafe void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count,
		Rand rand)
	{
		var normalOut = (Vector2*)state.GetParticleData(HitNormalOut, ParticleDataType.Vector2) + startIndex;

		var ep = DataStack.Get<MediaEffectParams>();

		// With no hit normal the loop is skipped, and the channel keeps whatever values it already
		// held for this batch.
		if (ep.HitNormal != null)
		{
			for (int i = 0; i < count; i++)
			{
				normalOut[i] = ep.HitNormal.Value;
			}
		}
	}

	protected override bool AllowMultithreading()
	{
		return false;
	}
}
