/*
 * Stores each particle's position in the particle arrays as an Int32 value in its index channel.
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
[SerialDerivedType("AssignIndex")]
public class ParticleAssignIndex : BaseParticleDataUpdater
{
	/// <summary>
	/// Data saved under the alias "DataOut" also loads into this property.
	/// </summary>
	[Serialize(Optional = true, AlternateAliases = new []{"DataOut"})]
	[Editable(Name = "Data (Out)")]
	public ParticleDataID IndexOut { get; set; } = ParticleDataID.Allocate("index");

	protected override unsafe void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
	{
		var dataOut = (int*)state.GetParticleData(IndexOut, ParticleDataType.Int32) + startIndex;

		for (int i = 0; i < count; i++)
		{
			// The index is absolute, not batch-relative: a batch starting at 8 writes 8, 9, 10 and
			// so on.
			dataOut[i] = i + startIndex;
		}
	}
}
