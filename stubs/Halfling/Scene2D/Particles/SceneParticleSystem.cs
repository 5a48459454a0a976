// Stand-in for the missing Halfling engine: SceneParticleSystem (a particle system living on a scene node) and SceneParticleEmitter (a component that emits into one).
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Particles;
using Halfling.Particles.Renderers;
using Halfling.Particles.Updaters;
using Halfling.Random;
using Halfling.Timing;

namespace Halfling.Scene2D.Particles;

/// <summary>
/// Particles on a node. Each update they age by the scene clock (or the app clock with
/// <see cref="UpdateInRealTime"/>), those past their lifetime go, and the definition's updaters
/// run over the rest; new particles get a lifetime and the initializers. Drawing hands them to the
/// definition's renderer, in world space or relative to the node.
/// </summary>
public class SceneParticleSystem : SceneComponent, IDisposable
{
	private readonly BaseParticleRenderer.GeometrySlot _geometry = new();
	private ParticleEmitter? _ownEmitter;

	public SceneParticleSystem(GraphicsManager gfx, ParticleSystemDef def)
	{
		Graphics = gfx;
		Def = def ?? throw new ArgumentNullException(nameof(def));
		State = new ParticleSystemState(def);
		FixedUpdatingEnabled = false;
		InputEnabled = false;
	}

	public GraphicsManager Graphics { get; }
	public ParticleSystemDef Def { get; }
	public ParticleSystemState State { get; }
	public FastRand Rand { get; } = new FastRand(0x5EED);
	public int ParticleCount => State.ParticleCount;
	/// <summary>Whether the system emits by itself, with its definition's emitter.</summary>
	public bool EnableEmission { get; set; } = true;
	public bool UpdateInRealTime { get; set; }
	/// <summary>When false, particle locations are relative to the node.</summary>
	public bool RenderInWorldSpace { get; set; }
	public bool IsDisposed { get; private set; }

	/// <summary>Adds <paramref name="count"/> particles (fewer at the maximum) and runs the initializers on them; returns how many were added.</summary>
	public int Emit(int count, in ParticleDeltaTime dt, IReadOnlyList<BaseParticleDataUpdater>? extraInitializers = null)
	{
		if (IsDisposed || count <= 0)
			return 0;
		int start = State.AddParticles(count, out int added);
		if (added == 0)
			return 0;
		unsafe
		{
			var ages = (float*)State.GetParticleData(ParticleSystemState.Age);
			var lifetimes = (float*)State.GetParticleData(ParticleSystemState.Lifetime);
			for (int i = start; i < start + added; i++)
			{
				ages[i] = dt[i - start];
				lifetimes[i] = Rand.Single(Def.Lifetime);
			}
		}
		foreach (var updater in Def.Initializers)
			updater.Update(State, dt, start, added, Rand);
		if (extraInitializers != null)
			foreach (var updater in extraInitializers)
				updater.Update(State, dt, start, added, Rand);
		return added;
	}

	/// <summary>Ages the particles by <paramref name="dt"/> seconds, takes out the expired ones and runs the updaters.</summary>
	public void Step(float dt)
	{
		if (IsDisposed)
			return;
		if (EnableEmission && Def.Emitter != null)
		{
			_ownEmitter ??= new ParticleEmitter(Def.Emitter, this);
			_ownEmitter.Update((Time)dt);
		}
		unsafe
		{
			var ages = (float*)State.GetParticleData(ParticleSystemState.Age);
			var lifetimes = (float*)State.GetParticleData(ParticleSystemState.Lifetime);
			for (int i = State.ParticleCount - 1; i >= 0; i--)
			{
				ages[i] += dt;
				if (ages[i] >= lifetimes[i])
				{
					State.RemoveParticles(i, 1, ParticleDeleteMode.SwapWithLast);
					Def.Renderer?.OnParticlesDeleted(_geometry, i, 1, ParticleDeleteMode.SwapWithLast);
				}
			}
		}
		if (State.ParticleCount > 0)
		{
			var step = new ParticleDeltaTime(dt);
			foreach (var updater in Def.Updaters)
				updater.Update(State, step, 0, State.ParticleCount, Rand);
		}
	}

	public void Clear()
	{
		int count = State.ParticleCount;
		State.Clear();
		if (count > 0)
			Def.Renderer?.OnParticlesDeleted(_geometry, 0, count, ParticleDeleteMode.SwapWithLast);
	}

	protected override void Update(SceneRoot root)
	{
		Step(UpdateInRealTime ? App.Clock.DeltaTime : root.Clock.DeltaTime);
	}

	protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
	{
		if (IsDisposed || Def.Renderer == null || State.ParticleCount == 0)
			return;
		GraphicsManager gfx = Graphics ?? App.Graphics;
		if (RenderInWorldSpace || Node == null)
		{
			Def.Renderer.Render(gfx, State, _geometry);
		}
		else
		{
			using (gfx.PushTransformMultiply(Node.WorldTransform))
				Def.Renderer.Render(gfx, State, _geometry);
		}
	}

	/// <summary>Runs work that must happen on the scene's own thread (here, at once).</summary>
	protected virtual void ExecuteOnSceneThread(Action action) => action();

	/// <summary>Frees the particles and their geometry, on the scene's thread.</summary>
	public virtual void Dispose()
	{
		if (IsDisposed)
			return;
		IsDisposed = true;
		ExecuteOnSceneThread(() =>
		{
			Def.Renderer?.DisposeGeometry(_geometry);
			State.Dispose();
		});
	}
}

/// <summary>Emits an emitter definition's particles into a particle system as its scene updates.</summary>
public class SceneParticleEmitter : SceneComponent
{
	private readonly ParticleEmitter _emitter;

	public SceneParticleEmitter(ParticleEmitterDef def, SceneParticleSystem system)
	{
		_emitter = new ParticleEmitter(def, system);
		FixedUpdatingEnabled = false;
		RenderingEnabled = false;
		InputEnabled = false;
	}

	public ParticleEmitterDef Def => _emitter.Def;
	public SceneParticleSystem System => _emitter.System;
	public bool EmitInRealTime { get; set; }

	public float EmissionScale
	{
		get => _emitter.EmissionScale;
		set => _emitter.EmissionScale = value;
	}

	public int EmitOneShot(Time dt)
	{
		using (DataStack.PushStackFrame<SceneNode?>(Node))
			return Def.EmitOneShot(System, dt, EmissionScale);
	}

	protected override void Update(SceneRoot root)
	{
		Time dt = (Time)(EmitInRealTime ? App.Clock.DeltaTime : root.Clock.DeltaTime);
		using (DataStack.PushStackFrame<SceneNode?>(Node))
			_emitter.Update(dt);
	}
}
