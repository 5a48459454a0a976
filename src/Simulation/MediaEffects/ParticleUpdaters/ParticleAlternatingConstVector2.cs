/*
 * Writes constant vectors A and B alternately into a Vector2 particle channel and keeps the
 * alternation phase between batches, per key. The key is the hit part from the MediaEffectParams
 * on the data stack, or the updater itself when there is none. Multithreading is off, so batches
 * update the stored phase one at a time.
 */
using System.Runtime.CompilerServices;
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
[SerialDerivedType("AlternatingConstVector2")]
internal class ParticleAlternatingConstVector2 : BaseParticleDataUpdater
{
	[Serialize(Optional = true)]
	[Editable(Name = "Output (Out, Vector2)")]
	public ParticleDataID DataOut { get; set; } = ParticleDataID.Allocate("vector2");

	[Serialize(Optional = true)]
	[Editable(Name = "A (In, Vector2)")]
	public Vector2 Vector2A { get; set; }

	[Serialize(Optional = true)]
	[Editable(Name = "B (In, Vector2)")]
	public Vector2 Vector2B { get; set; }

	/// <summary>
	/// Keys are held weakly, so a stored phase does not keep its hit part or updater alive.
	/// </summary>
	private static readonly ConditionalWeakTable<object, Wrapper<bool>> s_alternators = new();

	protected override unsafe void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
	{
		var dataOut = (Vector2*)state.GetParticleData(DataOut, ParticleDataType.Vector2) + startIndex;

		var mep = DataStack.Get<MediaEffectParams>();
		var key = mep.HitPart ?? (object)this;

		var alternator = s_alternators.GetValue(key, _ => new Wrapper<bool>(false));
		var value = alternator.Value;

		for (int i = 0; i < count; i++)
		{
			// A new key starts at false, so three particles get B, A, B and true is stored for the
			// next batch.
			dataOut[i] = value ? Vector2A : Vector2B;
			value = !value;
		}

		alternator.Value = value;
	}

	protected override bool AllowMultithreading()
	{
		return false;
	}
}
