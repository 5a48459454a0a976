/*
 * Spreads the batch's rotations around the circle with jitter. The circle is cut into count equal
 * slices starting at a random angle, and each particle gets a random angle inside its own slice,
 * kept SafetyMargin / count away from both edges. Incoming rotation values are overwritten, not
 * read.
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
[SerialDerivedType("RandomRotationByIndex")]
public class ParticleRandomRotationByIndex : BaseParticleDataUpdater
{
	[Serialize(Optional = true)]
	[Editable(Name = "Rotation (In/Out, Float)")]
	public ParticleDataID RotationInOut { get; set; } = ParticleDataID.Allocate("rot");

	[Serialize(Optional = true)]
	[Editable]
	public Angle SafetyMargin { get; set; } = (Angle)1;

	protected override unsafe void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
	{
		var rotationInOut = (float*) ((int*) state.GetParticleData(RotationInOut, ParticleDataType.Float) + startIndex);
		var startingPoint = (float) rand.Angle();

		// The slice of the circle for each particle (360° / count). With 4 particles it is 90°.
		var sliceOfCircle = (float) Angle.ThreeSixty / count;

		// A single particle takes the random start angle directly.
		if (count == 1)
		{
			*rotationInOut = startingPoint;
			return;
		}

		for (int i = 0; i < count; i++)
		{
			// With count 4 and a margin of 1, particle 2 lands between start + 180.25 and start +
			// 269.75.
			rotationInOut[i] = (float)rand.Angle((Angle)((float)SafetyMargin / count), (Angle)(sliceOfCircle - (float)SafetyMargin / count)) +
			                                     (sliceOfCircle * i) + startingPoint;
		}
	}
}
