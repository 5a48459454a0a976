/*
 * Builds a Vector2 particle channel from two float channels, pairing each particle's X and Y
 * values at the same index.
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
[SerialDerivedType("ConstructVector2")]
internal class ParticleConstructVector2 : BaseParticleDataUpdater
{
	[Serialize(Optional = true)]
	[Editable(Name = "X (In, Float)")]
	public ParticleDataID DataXIn { get; set; } = ParticleDataID.Allocate("x");

	[Serialize(Optional = true)]
	[Editable(Name = "Y (In, Float)")]
	public ParticleDataID DataYIn { get; set; } = ParticleDataID.Allocate("y");

	[Serialize(Optional = true)]
	[Editable(Name = "Combined Output (Out, Vector2)")]
	public ParticleDataID DataOut { get; set; } = ParticleDataID.Allocate("vector2");

	protected override unsafe void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
	{
		// The start offset is applied through an int pointer, which steps 4 bytes per element just
		// as float does, and the pointer is then read as float. Index 5 lands on the sixth float
		// either way.
		var dataXIn = (float*)((int*)state.GetParticleData(DataXIn, ParticleDataType.Float) + startIndex);
		var dataYIn = (float*)((int*)state.GetParticleData(DataYIn, ParticleDataType.Float) + startIndex);
		var vector2Out = (Vector2*)state.GetParticleData(DataOut, ParticleDataType.Vector2) + startIndex;

		for (int i = 0; i < count; i++)
		{
			// Particle i takes X and Y from its own slots in both inputs.
			vector2Out[i] = new Vector2(dataXIn[i], dataYIn[i]);
		}
	}
}
