/*
 * Shifts each particle's float value in place by a step that cycles with an integer index item, so
 * particles fan out in repeating groups: it adds (index mod Modulus) times Offset. With Modulus 2
 * and Offset 1, index 5 gives 5 % 2 = 1 and adds 1, while index 4 adds 0.
 */
using System;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Float = System.Single;
	
namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters
{
	/// <summary>
	/// Multiplies an integer particle data item by a certain factor, adds it to a float particle data item,
	/// and stores the result in the latter.
	/// </summary>
	[ReflectiveSerialization(Explicit = true), ReflectiveEditing(Explicit = true), SerialDerivedType(TypeName = "OffsetByIndex")]
	public class ParticleOffsetByIndex : BaseParticleDataUpdater
	{
		[Serialize(Optional = true), Editable(Name = "Data (In/Out, Float)")]
		public ParticleDataID DataInOut { get; set; } = ParticleDataID.Allocate("a");
		
		[Serialize(Optional = true), Editable(Name = "Index (In)")]
		public ParticleDataID IndexIn { get; set; } = ParticleDataID.Allocate("index");
		
		[Serialize(Optional = true), Editable]
		public float Offset { get; set; } = 1;
		/// <summary>
		/// Serialized data may also give this value under the name "Count". It must be nonzero,
		/// since zero makes the remainder below throw DivideByZeroException.
		/// </summary>
		[Serialize(Optional = true, AlternateAliases = new[] { "Count" }), Editable]
		public int Modulus { get; set; } = 2;

		protected override unsafe void UpdateParticles(ParticleSystemState state,
			in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
		{
			// Both pointers are moved by startIndex, so i runs over this batch only: particles
			// startIndex to startIndex + count - 1.
			int* indices = ((int*)state.GetParticleData(IndexIn, ParticleDataType.Int)) + startIndex;
			float* aArray = ((float*)(int*)state.GetParticleData(DataInOut)) + startIndex;
			for (int i = 0; i < count; i++)
			{
				float a = aArray[i];
				int b = indices![i];
				// C# keeps the sign of the index, so with Modulus 2 an index of -3 gives -1 and
				// subtracts one Offset.
				b %= Modulus;
				aArray![i] = a + b * Offset;
			}
		}
	}
}
