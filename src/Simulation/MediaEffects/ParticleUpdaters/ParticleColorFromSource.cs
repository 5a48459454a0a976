/*
 * Paints every particle in the batch with the single color carried by the MediaEffectParams on the
 * data stack, and runs on one thread.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Random;
using Halfling.Serialization;
namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters;

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[SerialDerivedType("ColorFromSource")]
internal class ParticleColorFromSource : BaseParticleDataUpdater
{
	[Serialize(Optional = true)]
	[Editable(Name = "Color (Out, Color)")]
	public ParticleDataID ColorOut { get; set; } = ParticleDataID.Allocate("color");

	protected override unsafe void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count,
		Rand rand)
	{
		var colorOut = (Halfling.Graphics.Color*)state.GetParticleData(ColorOut, ParticleDataType.Color) + startIndex;

		var mep = DataStack.Get<MediaEffectParams>();

		// The color is read once per batch, so all particles in the batch get the same value.
		var color = mep.Color;
		for (int i = 0; i < count; i++)
		{
			colorOut[i] = color;
		}
	}

	protected override bool AllowMultithreading()
	{
		return false;
	}
}
