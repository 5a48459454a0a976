/*
 * Turns each particle's rotation into a normal vector, feeding the float rotation channel through
 * Mathx.SinCos into a Vector2 channel at the same index.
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
[SerialDerivedType("ParticleNormalFromRotation")]
internal class ParticleNormalFromRotation : BaseParticleDataUpdater
{
	[Serialize(Optional = true)]
	[Editable(Name = "Rotation (In, Angle)")]
	public ParticleDataID RotationIn { get; set; } = ParticleDataID.Allocate("rotation");

	[Serialize(Optional = true)]
	[Editable(Name = "Normal (Out, Vector2)")]
	public ParticleDataID NormalOut { get; set; } = ParticleDataID.Allocate("normal");

	protected override unsafe void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
	{
		// The offset goes through an int pointer, whose 4-byte step matches float, before the
		// pointer is read as float.
		var rotationIn = (float*) ((int*) state.GetParticleData(RotationIn, ParticleDataType.Float) + startIndex);
		var normalOut = (Vector2*) state.GetParticleData(NormalOut, ParticleDataType.Vector2) + startIndex;

		for (int i = 0; i < count; i++)
		{
			// Results go straight into the output fields, with the first out value in Y and the
			// second in X.
			Mathx.SinCos(rotationIn[i], out normalOut[i].Y, out normalOut[i].X);
		}
	}
}
