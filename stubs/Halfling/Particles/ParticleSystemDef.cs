// Stand-in for the missing Halfling engine: particle system and emitter definitions (read from the game's data) and ParticleEmitter, which emits at a rate.
using Halfling.Particles.Renderers;
using Halfling.Particles.Updaters;
using Halfling.Scene2D.Particles;
using Halfling.Serialization;
using Halfling.Timing;

namespace Halfling.Particles;

/// <summary>
/// What a particle system is: its data items, how long particles live, the updaters run on new
/// particles (<see cref="Initializers"/>) and on all particles every update
/// (<see cref="Updaters"/>), and the renderer that draws them.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class ParticleSystemDef
{
	/// <summary>Data items made when a system starts, by name (others are made when first asked for).</summary>
	[Serialize(Optional = true)] public Dictionary<string, ParticleDataType> Data { get; set; } = new();
	/// <summary>Seconds a particle lives, picked in this range when it is emitted.</summary>
	[Serialize(Optional = true)] public Range<float> Lifetime { get; set; } = new(1f, 1f);
	[Serialize(Optional = true)] public int MaxParticles { get; set; } = 10000;
	[Serialize(Optional = true)] public List<BaseParticleDataUpdater> Initializers { get; set; } = new();
	[Serialize(Optional = true)] public List<BaseParticleDataUpdater> Updaters { get; set; } = new();
	[Serialize(Optional = true)] public BaseParticleRenderer? Renderer { get; set; }
	/// <summary>What a system emits by itself while its emission is enabled.</summary>
	[Serialize(Optional = true)] public ParticleEmitterDef? Emitter { get; set; }
}

/// <summary>How particles are emitted: a rate, a burst size for one-shots, and updaters run on the new particles after the system's own.</summary>
[ReflectiveSerialization(Explicit = true)]
public class ParticleEmitterDef
{
	[Serialize(Optional = true)] public float EmitPerSecond { get; set; }
	[Serialize(Optional = true)] public float BurstCount { get; set; }
	[Serialize(Optional = true)] public List<BaseParticleDataUpdater> Initializers { get; set; } = new();

	/// <summary>Emits one burst of <see cref="BurstCount"/> × <paramref name="emissionScale"/> particles (the fraction by chance), all <paramref name="dt"/> old.</summary>
	public int EmitOneShot(SceneParticleSystem system, Time dt, float emissionScale = 1f)
	{
		if (system == null)
			throw new ArgumentNullException(nameof(system));
		float wanted = Math.Max(0f, BurstCount * emissionScale);
		int count = (int)wanted;
		if (system.Rand.Single() < wanted - count)
			count++;
		if (count == 0)
			return 0;
		float seconds = (float)dt;
		var info = new ParticleEmitter.EmissionRateInfo(seconds > 0f ? count / seconds : count, 0f);
		using (DataStack.PushStackFrame(info))
			return system.Emit(count, new ParticleDeltaTime(seconds), Initializers);
	}
}

/// <summary>Emits a definition's particles into a system at its rate as time passes.</summary>
public class ParticleEmitter
{
	/// <summary>The emission of the current update, for updaters that spread new particles over it.</summary>
	public sealed class EmissionRateInfo
	{
		public EmissionRateInfo(float emitPerSecond, float partialAccumulatedParticle)
		{
			EmitPerSecond = emitPerSecond;
			PartialAccumulatedParticle = partialAccumulatedParticle;
		}

		public float EmitPerSecond { get; }
		/// <summary>The fraction of a particle banked after this update's emission.</summary>
		public float PartialAccumulatedParticle { get; }
	}

	private float _accumulated;

	public ParticleEmitter(ParticleEmitterDef def, SceneParticleSystem system)
	{
		Def = def ?? throw new ArgumentNullException(nameof(def));
		System = system ?? throw new ArgumentNullException(nameof(system));
	}

	public ParticleEmitterDef Def { get; }
	public SceneParticleSystem System { get; }
	public float EmissionScale { get; set; } = 1f;

	/// <summary>Emits the particles <paramref name="dt"/> holds at the rate; each is as old as the time since its moment of emission.</summary>
	public int Update(Time dt)
	{
		float seconds = (float)dt;
		float rate = Def.EmitPerSecond * EmissionScale;
		if (seconds <= 0f || rate <= 0f)
			return 0;
		_accumulated += rate * seconds;
		int count = (int)_accumulated;
		_accumulated -= count;
		if (count == 0)
			return 0;
		var ages = new float[count];
		for (int i = 0; i < count; i++)
			ages[i] = Math.Min(seconds, (count - i - 1 + _accumulated) / rate);
		using (DataStack.PushStackFrame(new EmissionRateInfo(rate, _accumulated)))
			return System.Emit(count, new ParticleDeltaTime(ages), Def.Initializers);
	}
}
