/*
 * Moves particle locations backwards along a velocity by a per-particle time offset, so particles
 * of one batch end up at different points along their path. The velocity comes from a per-particle
 * channel when VelocityIn is set, and otherwise from the source's world velocity in the
 * MediaEffectParams on the data stack. Uniform mode derives each offset from the emitter's rate
 * information, while Random mode draws it between zero and the frame's time step. In both modes
 * Strength scales the shift.
 */
using System;
using System.Numerics;
using System.Runtime.Intrinsics;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Random;
using Halfling.Serialization;
using static Halfling.Geometry.Vector2;
using Vector2 = System.Numerics.Vector2;
namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters;

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[SerialDerivedType("FpsCompensator")]
internal class ParticleFpsCompensator : BaseParticleDataUpdater
{
	public enum CompensationMode
	{
		Uniform,
		Random
	}

	[Serialize(Optional = true)]
	[Editable(Name = "Location (In/Out, Vector2)")]
	public ParticleDataID LocationInOut { get; set; } = ParticleDataID.Allocate("location");

	[Serialize(Optional = true)]
	[Editable(Name = "Velocity (In, Vector2)")]
	public ParticleDataID? VelocityIn { get; set; }

	[Serialize(Optional = true)]
	[Editable]
	public CompensationMode Mode { get; set; }

	[Serialize(Optional = true)]
	[Editable]
	public float Strength { get; set; } = 1;

	protected override unsafe void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
	{
		// Offsets are computed in bytes using the 8-byte size of System.Numerics.Vector2, so a
		// startIndex of 3 begins 24 bytes in.
		var dataInOut = (Vector2*)((nint)state.GetParticleData(LocationInOut, ParticleDataType.Vector2) + startIndex * sizeof(Vector2));

		if (VelocityIn.HasValue)
		{
			// This pointer holds the velocity input and is only read.
			var dataOut = (Vector2*)((nint)state.GetParticleData(VelocityIn.Value, ParticleDataType.Vector2) + startIndex * sizeof(Vector2));
			switch (Mode)
			{
				case CompensationMode.Uniform:
				{
					var epsInfo = DataStack.Get<ParticleEmitter.EmissionRateInfo>();
					for (int i = 0; i < count; i++)
					{
						// Example: with PartialAccumulatedParticle 0.5 and EmitPerSecond 100,
						// particle 2 gets (2 + 0.5) / 100 = 0.025. It therefore moves back by
						// velocity × 0.025 × Strength.
						float dt1 = (i + epsInfo.PartialAccumulatedParticle) / epsInfo.EmitPerSecond;
						*((Vector2*)((nint)dataInOut + i * sizeof(Vector2))) -=
							*((Vector2*)((nint)dataOut + i * sizeof(Vector2))) * dt1 * Strength;
					}

					break;
				}

				case CompensationMode.Random:
				{
					// When the frame has one shared time step, that value is read once; otherwise
					// each particle draws against its own dt[i].
					var uniformDt = dt.UniformDT;
					if (uniformDt.HasValue)
					{
						float dtVal = uniformDt.Value;
						for (int i = 0; i < count; i++)
						{
							var dtV = rand.Single(0, dtVal);
							*((Vector2*)((nint)dataInOut + i * sizeof(Vector2))) -=
								*((Vector2*)((nint)dataOut + i * sizeof(Vector2))) * dtV * Strength;
						}
					}
					else
					{
						for (int i = 0; i < count; i++)
						{
							var dtV = rand.Single(0, dt[i]);
							*((Vector2*)((nint)dataInOut + i * sizeof(Vector2))) -=
								*((Vector2*)((nint)dataOut + i * sizeof(Vector2))) * dtV * Strength;
						}
					}

					break;
				}

				// Any value outside the two modes throws.
				default: throw new ArgumentOutOfRangeException();
			}
		}
		else
		{
			var mep = DataStack.Get<MediaEffectParams>();
			// The velocity is converted to System.Numerics.Vector2 to match the alias used for the
			// arithmetic, and the same velocity applies to every particle.
			var sourceVelOut = (Vector2)mep.WorldVelocity;

			switch (Mode)
			{
				case CompensationMode.Uniform:
				{
					var epsInfo = DataStack.Get<ParticleEmitter.EmissionRateInfo>();
					for (int i = 0; i < count; i++)
					{
						var dt1 = (i + epsInfo.PartialAccumulatedParticle) / epsInfo.EmitPerSecond;
						*((Vector2*)((nint)dataInOut + i * sizeof(Vector2))) -=
							sourceVelOut * dt1 * Strength;
					}

					break;
				}

				case CompensationMode.Random:
				{
					var uniformDt = dt.UniformDT;
					if (uniformDt.HasValue)
					{
						float dtVal = uniformDt.Value;
						for (int i = 0; i < count; i++)
						{
							var dtV = rand.Single(0, dtVal);
							*((Vector2*)((nint)dataInOut + i * sizeof(Vector2))) -= sourceVelOut * dtV * Strength;
						}
					}
					else
					{
						for (int i = 0; i < count; i++)
						{
							var dtV = rand.Single(0, dt[i]);
							*((Vector2*)((nint)dataInOut + i * sizeof(Vector2))) -= sourceVelOut * dtV * Strength;
						}
					}

					break;
				}

				default: throw new ArgumentOutOfRangeException();
			}
		}
	}

	protected override bool AllowMultithreading()
	{
		return false;
	}
}
