// Stand-in for the missing Halfling engine: BaseParticleDataUpdater, the base of the data-defined steps that set and change particle data, and ParticleDeltaTime.
using Halfling.Random;
using Halfling.Serialization;

namespace Halfling.Particles.Updaters;

/// <summary>The time step of particles: one for all, or one each (new particles emitted over a frame are of different ages).</summary>
public readonly struct ParticleDeltaTime
{
	private readonly float[]? _perParticle;
	private readonly float _uniform;

	public ParticleDeltaTime(float uniform)
	{
		_uniform = uniform;
		_perParticle = null;
	}

	/// <summary>One step per particle, index 0 for the first particle of the range updated.</summary>
	public ParticleDeltaTime(float[] perParticle)
	{
		_perParticle = perParticle ?? throw new ArgumentNullException(nameof(perParticle));
		_uniform = 0f;
	}

	/// <summary>The step of every particle, or null when they differ.</summary>
	public float? UniformDT => _perParticle == null ? _uniform : null;

	/// <summary>The step of the particle at <paramref name="index"/> in the range updated.</summary>
	public float this[int index] => _perParticle != null ? _perParticle[index] : _uniform;
}

/// <summary>One data-defined step over a range of particles (see <see cref="UpdateParticles"/>); a particle system runs its list of them in order.</summary>
[SerialBaseType(Explicit = true, ValueFieldName = "")]
public abstract class BaseParticleDataUpdater
{
	/// <summary>Runs the step over <paramref name="count"/> particles from <paramref name="startIndex"/>.</summary>
	public void Update(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
	{
		if (state == null)
			throw new ArgumentNullException(nameof(state));
		if (startIndex < 0 || count < 0 || startIndex + count > state.ParticleCount)
			throw new ArgumentOutOfRangeException(nameof(count), $"Particles {startIndex} to {startIndex + count} of {state.ParticleCount}.");
		if (count > 0)
			UpdateParticles(state, dt, startIndex, count, rand);
	}

	/// <summary>The work of the step; an updater that only carries settings leaves the particles as they are.</summary>
	protected virtual unsafe void UpdateParticles(ParticleSystemState state, in ParticleDeltaTime dt, int startIndex, int count, Rand rand)
	{
	}

	/// <summary>Whether the step may run on several ranges at once on different threads (the stand-in runs every step on one).</summary>
	protected virtual bool AllowMultithreading() => true;
}
