using System;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;

namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters
{
	/// <summary>
	/// Aligns a rotation particle data item (probably of type <see cref="ParticleDataType.Angle"/>),
	/// with the velocity particle data item (probably of type <see cref="ParticleDataType.Vector2"/>).
	/// </summary>
	[ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true), SerialDerivedType(TypeName = "AlignToVelocity")]
	internal class ParticleAlignToVelocity : BaseParticleDataUpdater
	{
		[Serialize(Optional = true), Editable(Name = "Velocity (In, Vector2)")]
		public ParticleDataID VelocityIn { get; set; } = ParticleDataID.Allocate("velocity");

		[Serialize(Optional = true), Editable(Name = "Rotation (In/Out, Angle)")]
		public ParticleDataID RotationInOut { get; set; } = ParticleDataID.Allocate("rot");
		
		protected override unsafe void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt,
			int startIndex, int count, Rand rand)
		{
			Vector2* velocities = ((Vector2*)state.GetParticleData(VelocityIn, ParticleDataType.Vector2)) + startIndex;
			float* rots = ((float*)state.GetParticleData(RotationInOut)) + startIndex;
			for (int i = 0; i < count; i++)
			{
				// A zero velocity has no direction, so the angle for such a particle depends on
				// what Normalize returns.
				var v = velocities![i].Normalize();
				// Replaces the stored angle with the heading, so the rotation follows the
				// direction of travel.
				rots![i] = Mathx.Atan2(v.Y, v.X);
			}
		}
	}
}
