/*
 * Runs one space simulation as a scene root. It owns the physics world, the managers for ships,
 * bullets, doodads, crew, nuggets and stasis, and the camera, viewport and renderers, all built by
 * StartInit from either the seeded constructor or the load constructor. Each frame the host calls
 * Input, OnInputTick, Update and Draw. Fixed updates raise Tick and LogicalTime and, between steps
 * and after every bucket, drain queues of work that was deferred. Deterministic work is ordered by
 * object ID and then by enqueue position, so every peer runs it the same way. The same state goes
 * through integrity hashing and through the save writer and load reader.
 */
using Garvetix.Backgrounds;
using Garvetix.Crew;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Input;
using Garvetix.Modes;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Parts.Colliders;
using Garvetix.Ships.Special;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.Doodads;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Garvetix.Simulation.Stasis;
using Halfling;
using static Halfling.App;
using Halfling.Async;
using Halfling.Audio;
using Halfling.Collections;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Logging;
using Halfling.Performance;
using Halfling.Physics2D.Dynamics;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Threading.Tasks;

namespace Garvetix.Simulation
{
	/// <summary>
	/// Sim objects register and unregister themselves through ISimRootMembers, which fills the ID
	/// lookup; IMediaEffectCache lets media effect nodes be pooled and reused per rules object.
	/// </summary>
	class SimRoot : SceneRoot, SimObject.ISimRootMembers, IBackgroundScene, IViewControllerScene, IGenericSerializable, MediaEffects.IMediaEffectCache
	{
		/// <summary>
		/// Radius of the circle around the world origin that ClampWorldViewLoc keeps the camera
		/// view location inside.
		/// </summary>
		public const float MaxObjDistFromCenter = 100000f;

		[Editable]
		public SimRules Rules => GameApp.Rules.Simulation;
		[Editable]
		public new GameRoot? Game { get; private set; }
		[Editable]
		public new World PhysicsWorld { get => base.PhysicsWorld; private set => base.PhysicsWorld = value; }
		[Editable]
		public new AudioGroup DefaultAudioGroup { get => base.DefaultAudioGroup; private set => base.DefaultAudioGroup = value; }
		[Editable]
		public SimModeManager Mode { get; }
		[Editable]
		public MapNode? MapNode { get; private set; }
		[Editable]
		public SimShipsManager Ships { get; private set; }
		[Editable]
		public SimBulletsManager Bullets { get; private set; }
		[Editable]
		public SimDoodadsManager Doodads { get; private set; }
		[Editable]
		public SimCrewManager Crew { get; private set; }
		[Editable]
		public SimNuggetManager Nuggets { get; private set; }
		[Editable]
		public SimStasisManager Stasis { get; private set; }
		[Editable]
		public CameraNode Camera { get; private set; }
		public SceneViewport Viewport { get; private set; }
		[Editable]
		public SimRenderManager Rendering { get; private set; }
		public SharedParticleSystemManager SharedParticleSystems { get; private set; }
		public ConcurrentSoundEffectManager ConcurrentSounds { get; private set; }
		public SimOverlayRenderer Overlays { get; private set; }
		public PlayerInputHandler PlayerInput { get; private set; }

		/// <summary>
		/// Only the Confirmed part is compared, so events fire and the easing rate is recomputed
		/// just when the confirmed pause state flips. The clock itself is not paused here;
		/// OnInputTick eases its scale toward zero.
		/// </summary>
		[Editable]
		public MPValue<bool> IsPaused {
			get { return p_isPaused; }
			set {
				var oldIsPaused = p_isPaused.Confirmed;
				p_isPaused = value;
				if (oldIsPaused != p_isPaused.Confirmed) {
					UpdateClockScaleChangeRate();
					if (p_isPaused.Confirmed) {
						Paused?.Invoke(this, EventArgs.Empty);
					} else {
						Unpaused?.Invoke(this, EventArgs.Empty);
					}
				}
			}
		}

		/// <summary>
		/// As with IsPaused, assigning a value whose confirmed scale is unchanged does not touch
		/// the easing rate.
		/// </summary>
		[Editable]
		public MPValue<float> ClockScale {
			get => p_clockScale;
			set {
				var oldClockScale = p_clockScale.Confirmed;
				p_clockScale = value;
				if (!oldClockScale.Equals(p_clockScale.Confirmed)) {
					UpdateClockScaleChangeRate();
				}
			}
		}

		/// <summary>
		/// LogicalTime is derived from the tick count times the fixed interval, with the multiply
		/// done in double. For example, with an interval of 1/60 s, tick 120 gives 2 s.
		/// </summary>
		public int Tick {
			get { return p_tick; }
			set {
				p_tick = value;
				LogicalTime = (Time)(value * (double)FixedUpdater.Interval);
			}
		}
		
		public Time LogicalTime { get; private set; }
		/// <summary>
		/// Rejects NaN in either axis with ArgumentOutOfRangeException; infinities are accepted.
		/// </summary>
		public Vector2 WorldMouseLoc {
			get { return p_worldMouseLoc; }
			set {
				if (float.IsNaN(value.X) || float.IsNaN(value.Y))
					throw new ArgumentOutOfRangeException(nameof(value), $"WorldMouseLoc set to NaN.");
				p_worldMouseLoc = value;
			}
		}
		public RotRect WorldViewRect { get; private set; }
		public float WorldViewRectRotSin { get; private set; }
		public float WorldViewRectRotCos { get; private set; }
		public RotRect? WorldMiniviewRect { get; private set; }

		/// <summary>
		/// This is the world-unit length of one pixel in screen coordinates (taking current zoom into account).
		/// </summary>
		public float PixelToWorldScale => Viewport.TransformScreenOffsetToWorld(new Vector2(1, 0)).Length;

		/// <summary>
		/// Starts from seed 0, then is reseeded in the public constructor or overwritten from a
		/// save. It is part of the integrity hash and of the saved state.
		/// </summary>
		public FastRand Rand { get; } = new FastRand(0);
		/// <summary>
		/// A fresh object whose only role here is its identity as a key.
		/// </summary>
		public object MusicParamsKey { get; } = new object();

		/// <summary>
		/// Assigned in StartInit; null! only satisfies the compiler-visible nullability until then.
		/// </summary>
		public SimScriptAccess ScriptAccess { get; private set; } = null!;

		public event EventHandler<EventArgs>? Paused;
		public event EventHandler<EventArgs>? Unpaused;

		/// <summary>
		/// StartInit runs first so every manager exists before the mode factory sees this sim. Rand
		/// is reseeded before the mode is created, so mode setup draws from the seeded stream.
		/// OnSimStarting(false) marks a fresh start, whereas the load constructor passes true.
		/// </summary>
		public SimRoot(GameRoot? game, MapNode? mapNode, BackgroundKey? bgKey, SimModeFactory simMode, ulong simSeed, Vector3? defaultLightNormal = null)
			: base(nameof(SimRoot), 1f / GameApp.Rules.Simulation.PhysicsUpdatesPerSecond)
		{
			StartInit(game, mapNode, bgKey, defaultLightNormal);
			if (GameApp.IsDeveloperMode)
				Logger.Log($"Simulation seed: {simSeed}");
			Rand.Reseed(simSeed);
			this.Mode = simMode(this);
			this.Mode.InitSimRoot();
			this.Mode.OnSimStarting(false);
		}

		[GenericConstructor]
		protected SimRoot(GenericSerialReader reader) : base(nameof(SimRoot), 1f / GameApp.Rules.Simulation.PhysicsUpdatesPerSecond)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));

			using (var state = SerialState.BeginOperation(null)) {
				state.SetCustomObject<SimRoot>(this);
				this.Tick = reader.ReadOptionalFromPath<int>("Tick");
				// Goes through the IsPaused property, so Paused fires when the saved value is
				// true. Clock.Paused is also set directly so the clock starts in the saved state
				// instead of easing into it.
				this.Clock.Paused = (IsPaused = new MPValue<bool>(reader.ReadFromPath<bool>("Paused"))).Confirmed;
				ClockScale = new MPValue<float>(reader.ReadFromPath<float>("ClockScale"));
				// The scale is set straight to its target, so no easing happens after a load.
				Clock.ScaleFactor = GetTargetClockScale();

				// The game and map node are not in the save; the caller must have put them on the
				// current serial operation.
				var game = SerialState.CurrentOperation.GetCustomObject<GameRoot>();
				var mapNode = SerialState.CurrentOperation.GetCustomObject<MapNode>();
				var bgKey = reader.HasValueAt("BackgroundKey") ? reader.ReadFromPath<BackgroundKey>("BackgroundKey") : (BackgroundKey?)null;

				StartInit(game, mapNode, bgKey, null);
				// Brings the logical-time task queue up to the loaded time, so waits are measured
				// from it rather than from zero.
				_logicalTimeTasks.Value = LogicalTime;

				// A save without a mode gets a new one from the game's mode; that path reads the
				// game from the serial operation without a null check.
				if (reader.HasValueAt("SimMode")) {
					this.Mode = reader.ReadFromPath<SimModeManager>("SimMode");
				} else {
					var theGame = SerialState.CurrentOperation.GetCustomObject<GameRoot>();
					var theMapNode = SerialState.CurrentOperation.GetCustomObject<MapNode>();
					this.Mode = theGame.Mode.CreateSimMode(this, theMapNode);
				}

				// Each section is optional; a missing one leaves the empty manager StartInit
				// built. The sections are read in this order: camera, ships, crew, nuggets,
				// bullets, doodads, stasis.
				if (reader.HasValueAt("Camera"))
					Camera.ReadFrom(reader.GetReaderAtPath("Camera"));

				if (reader.HasValueAt("Ships"))
					Ships.ReadFrom(reader.GetReaderAtPath("Ships"));

				if (reader.HasValueAt("Crew"))
					Crew.ReadFrom(reader.GetReaderAtPath("Crew"));

				if (reader.HasValueAt("Nuggets"))
					Nuggets.ReadFrom(reader.GetReaderAtPath("Nuggets"));

				if (reader.HasValueAt("Bullets"))
					Bullets.ReadFrom(reader.GetReaderAtPath("Bullets"));

				if (reader.HasValueAt("Doodads"))
					Doodads.ReadFrom(reader.GetReaderAtPath("Doodads"));
				
				if (reader.HasValueAt("Stasis"))
					Stasis.ReadFrom(reader.GetReaderAtPath("Stasis"));

				// Without a saved state, Rand keeps its seed-0 state.
				if (reader.HasValueAt("Rand"))
					reader.ReadContentFromPath("Rand", Rand);

				PlayerInput.ReadFrom(reader);
			}

			// Runs only after every manager has loaded, and the sight and radar circles are then
			// rebuilt from the loaded ships.
			Mode.OnSimStarting(true);

			Ships.HardResetAllSightAndRadarCircles();
		}

		/// <summary>
		/// Ships are removed one by one from index 0 until none are left, before base disposal. The
		/// audio group and rendering are disposed after it.
		/// </summary>
		public override void Dispose()
		{
			while (this.Ships.Count > 0)
				this.Ships.Remove(this.Ships[0], true, true, false);

			base.Dispose();
			
			DefaultAudioGroup.Dispose();
			this.Rendering.Dispose();
		}

		/// <summary>
		/// Feeds state into the hash in a fixed order, so peers hash identically. Clock time counts
		/// only at the TickStart phase; stasis and camera are not hashed.
		/// </summary>
		public void GetIntegrityHash(IntegrityHash iHash)
		{
			if (iHash.Phase == IntegrityHashPhase.TickStart)
				Clock.Time.GetIntegrityHash(iHash);

			_inputTickClockTime.GetIntegrityHash(iHash);
			FixedUpdater.FixedUpdateCount.GetIntegrityHash(iHash);
			Tick.GetIntegrityHash(iHash);
			LogicalTime.GetIntegrityHash(iHash);
			Ships.GetIntegrityHash(iHash);
			Crew.GetIntegrityHash(iHash);
			Nuggets.GetIntegrityHash(iHash);
			Bullets.GetIntegrityHash(iHash);
			Doodads.GetIntegrityHash(iHash);
			Mode.GetIntegrityHash(iHash);
			Rand.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// The keys written here are the paths the load constructor reads. Only the confirmed pause
		/// and scale values are saved, and the version is always written as 0.
		/// </summary>
		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? pt, MemberInfo? member)
		{
			writer.WriteToPath("Version", 0);
			writer.WriteToPath("BackgroundKey", this.Rendering.Background.Key);
			writer.WriteToPath("Tick", this.Tick);
			writer.WriteToPath("Paused", IsPaused.Confirmed);
			writer.WriteToPath("ClockScale", ClockScale.Confirmed);
			Camera.WriteTo(writer.GetWriterAtPath("Camera"));
			Ships.WriteTo(writer.GetWriterAtPath("Ships"));
			Crew.WriteTo(writer.GetWriterAtPath("Crew"));
			Nuggets.WriteTo(writer.GetWriterAtPath("Nuggets"));
			Bullets.WriteTo(writer.GetWriterAtPath("Bullets"));
			Doodads.WriteTo(writer.GetWriterAtPath("Doodads"));
			Stasis.WriteTo(writer.GetWriterAtPath("Stasis"));
			writer.WriteToPath("SimMode", this.Mode, typeof(SimModeManager));
			writer.WriteToPath("Rand", this.Rand);
			PlayerInput.WriteTo(writer);
		}

		/// <summary>
		/// The world mouse location is refreshed from the live mouse before any handler reads it.
		/// When world input is not allowed, the global flag is off for the duration and then set
		/// back to true, not to its earlier value.
		/// </summary>
		public void Input(bool allowWorldInput)
		{
			this.WorldMouseLoc = Viewport.TransformScreenPointToWorld((Vector2)Mouse.Location);

			if (!allowWorldInput)
				Garvetix.Input.Inputs.WorldMouseInputEnabled = false;

			Viewport.Input();
			// Null when there is no game or the miniview is inactive.
			this.WorldMiniviewRect = Game?.Gui.Miniview.SelfActive == true ? Game.Gui.Miniview.GetWorldViewRect() : null;
			PlayerInput.HandleInput();
			this.Mode.Input();

			if (!allowWorldInput)
				Garvetix.Input.Inputs.WorldMouseInputEnabled = true;
		}

		/// <summary>
		/// Accumulates input-tick time using the scale in effect before this tick's easing step. It
		/// then moves the scale toward its target; for example, a rate of 2/s with dt 0.1 takes it
		/// from 1 to 0.8. Clock.Paused is true only once the scale reaches exactly 0.
		/// </summary>
		public void OnInputTick(Time dt)
		{
			this._inputTickClockTime += (Time)((double)dt * Clock.ScaleFactor);

			Clock.ScaleFactor = Mathx.MoveToward(Clock.ScaleFactor, GetTargetClockScale(), _clockScaleChangeRate * (float)dt);
			Clock.Paused = Clock.ScaleFactor.Equals(0f);

			if (Game != null) {
				var effectiveScale = Clock.Paused ? 0f : Clock.ScaleFactor;
				DefaultAudioGroup.Speed = effectiveScale;
				// Volume fades in over scales 0 to 0.1 and is cut by the map display factor; for
				// example, scale 0.05 with a map factor of 0 gives 0.5. Without a game the sim
				// stays silent.
				DefaultAudioGroup.Volume = Mathx.InverseLerp(0f, 0.1f, effectiveScale) * (1f - Game.MapDisplayFactor);
			} else {
				DefaultAudioGroup.Volume = 0f;
			}

			Mode.OnInputTick(dt);
		}

		/// <summary>
		/// FastParallel is started around the whole update. Non-deterministic work is drained
		/// before and after the scene update; deterministic work drains only in fixed updates.
		/// </summary>
		public override void Update()
		{
			FastParallel.Start();
			ExecuteQueued(false, true);
			base.Update();
			ExecuteQueued(false, true);
			Mode.Update();
			FastParallel.Stop();
		}

		/// <summary>
		/// The pixel orthographic factor is refreshed each draw, so UI scale changes take effect.
		/// zoomScale multiplies the zoom only for this draw, and the zoom sound is updated while it
		/// is applied; the old zoom is then restored.
		/// </summary>
		public void Draw(bool allowWorldInput, float zoomScale = 1f)
		{
			if (!allowWorldInput)
				Garvetix.Input.Inputs.WorldMouseInputEnabled = false;
			
			Viewport.PixelOrthographicFactor = Rules.Camera.PixelOrthographicFactor / GuiRoot.GlobalUIScale;
			var oldFRZoomScale = Camera.ViewController.FRZoomScale;
			Camera.ViewController.FRZoomScale *= zoomScale;

			Viewport.Draw();

			Camera.ViewController.UpdateZoomSound();
			Camera.ViewController.FRZoomScale = oldFRZoomScale;
			
			Mode.Draw();

			if (!allowWorldInput)
				Garvetix.Input.Inputs.WorldMouseInputEnabled = true;
		}

		/// <summary>
		/// Dictionary.Add throws when two live objects share a UniqueID.
		/// </summary>
		private readonly Dictionary<ObjectID, SimObject> _simObjects = new Dictionary<ObjectID, SimObject>();
		void SimObject.ISimRootMembers.OnSimObjectAdded(SimObject obj) => _simObjects.Add(obj.UniqueID, obj);
		void SimObject.ISimRootMembers.OnSimObjectRemoved(SimObject obj) => _simObjects.Remove(obj.UniqueID);

		/// <summary>
		/// Returns null for an ID with no live object.
		/// </summary>
		public SimObject? this[ObjectID id] {
			get {
				_simObjects.TryGetValue(id, out var obj);
				return obj;
			}
		}
		
		/// <summary>
		/// Ordered by object ID and then by queue size at enqueue time. For example, A for ID 5,
		/// then B for ID 3, then C for ID 5 run as B, A, C.
		/// </summary>
		private readonly MinQueue<QueuedAction> _queuedDeterministic = new MinQueue<QueuedAction>();
		/// <summary>
		/// Run in plain FIFO order whenever any drain includes non-deterministic work.
		/// </summary>
		private readonly Queue<Action> _queuedNonDeterministic = new Queue<Action>();
		/// <summary>
		/// Ordered like the deterministic actions, but drained after them.
		/// </summary>
		private readonly MinQueue<QueuedHitEffects> _queuedHitEffects = new MinQueue<QueuedHitEffects>();
		/// <summary>
		/// Not locked, unlike the other queues.
		/// </summary>
		private readonly Queue<IQueuedRenderable> _queuedRenderables = new Queue<IQueuedRenderable>();
		/// <summary>
		/// Tasks waiting for a logical time; its value is advanced at the start of each fixed
		/// update.
		/// </summary>
		private readonly UntilValueTaskQueue<Time> _logicalTimeTasks = new UntilValueTaskQueue<Time>();

		/// <summary>
		/// Locked because parallel bucket workers can enqueue at the same time.
		/// </summary>
		public void EnqueueDeterministic(ObjectID objectID, object data, Action<object> callback)
		{
			lock (_queuedDeterministic)
				_queuedDeterministic.Enqueue(new QueuedAction(objectID, _queuedDeterministic.Count, callback, data));
		}

		/// <summary>The same, with the data handed to the callback as its own type.</summary>
		public void EnqueueDeterministic<T>(ObjectID objectID, T data, Action<T> callback)
		{
			EnqueueDeterministic(objectID, (object)data, (Action<object>)(d => callback((T)d)));
		}

		/// <summary>
		/// The action itself is stored as the data, so one shared callback can invoke it.
		/// </summary>
		public void EnqueueDeterministic(ObjectID objectID, Action callback)
		{
			EnqueueDeterministic(objectID, callback, data => ((Action)data)());
		}

		/// <summary>
		/// Retains the params until ExecuteQueued releases them after running the effect. The
		/// struct records the hit point in the hit ship's own coordinates.
		/// </summary>
		public void EnqueueDeterministic(ObjectID objectID, MultiHitEffectRules hitEffects, HitEffectParams effectParams)
		{
			effectParams.Retain();
			lock (_queuedHitEffects)
				_queuedHitEffects.Enqueue(new QueuedHitEffects(objectID, _queuedHitEffects.Count, hitEffects, effectParams));
		}

		/// <summary>
		/// Runs at once unless forced, during a parallel bucket, or while a serialization operation
		/// is active; in those cases it is queued for a later drain.
		/// </summary>
		public void EnqueueNonDeterministic(Action callback, bool force = false)
		{
			if (force || IsDoingParallelUpdate || SerialState.CurrentOperation != null) {
				lock (_queuedNonDeterministic)
					_queuedNonDeterministic.Enqueue(callback);
			} else {
				callback();
			}
		}

		/// <summary>
		/// Deterministic actions run first, then hit effects, then non-deterministic actions. Locks
		/// are held while callbacks run; because C# locks are re-entrant, a callback on the same
		/// thread may enqueue again, and the new item runs in this same drain.
		/// </summary>
		public void ExecuteQueued(bool deterministic = true, bool nonDeterministic = true)
		{
			if (deterministic) {
				lock (_queuedDeterministic) {
					while (_queuedDeterministic.TryDequeue(out var action))
						action.Action(action.Data);
				}
				lock (_queuedHitEffects) {
					while (_queuedHitEffects.TryDequeue(out var toApply)) {
						if (toApply.HitShipRelativePoint != null)
							toApply.EffectParams.WorldPoint = toApply.EffectParams.HitShip!.DetTransformPointToWorld(toApply.HitShipRelativePoint.Value);
						toApply.HitEffects.DoEffect(toApply.EffectParams);
						toApply.EffectParams.Release();
					}
				}
			}
			if (nonDeterministic) {
				lock (_queuedNonDeterministic) {
					while (_queuedNonDeterministic.TryDequeue(out var action))
						action();
				}
			}
		}

		/// <summary>
		/// Each renderable is drawn once, in the first bucket drawn after it was queued.
		/// </summary>
		public void EnqueueRenderable(IQueuedRenderable renderable)
		{
			if (renderable == null)
				throw new ArgumentNullException(nameof(renderable));
			this._queuedRenderables.Enqueue(renderable);
		}

		/// <summary>
		/// Returns a task that is completed when the simulation reaches the specified logical time during fixed update.
		/// </summary>
		public Task UntilLogicalTime(Time logicalTime)
			=> _logicalTimeTasks.UntilValue(logicalTime);

		/// <summary>
		/// Returns a task that is completed when the simulation enters the next fixed update after the specified logical
		/// time has elapsed.
		/// </summary>
		public Task UntilLogicalTimeElapsed(Time logicalTimeElapsed)
			=> _logicalTimeTasks.UntilDelta(logicalTimeElapsed);

		/// <summary>
		/// Makes this sim continue another sim's timeline: fixed-update counters, accumulated time,
		/// tick and clock. Pause and scale go through their properties, so events and the easing
		/// rate update too.
		/// </summary>
		public void CopyTimeFrom(SimRoot sim)
		{
			if (sim == null)
				throw new ArgumentNullException(nameof(sim));
			this._inputTickClockTime = sim._inputTickClockTime;
			this.FixedUpdater.FixedUpdateCount = sim.FixedUpdater.FixedUpdateCount;
			this.FixedUpdater.AccumulatedTime = sim.FixedUpdater.AccumulatedTime;
			this.FixedUpdater.LogicalTime = sim.FixedUpdater.LogicalTime;
			this.Tick = sim.Tick;
			this.Clock.SetTime(sim.Clock.Time, sim.Clock.DeltaTime);
			IsPaused = sim.IsPaused;
			ClockScale = sim.ClockScale;
		}

		/// <summary>
		/// Ships are matched by UniqueID, and ships missing here are skipped. Camera pose and ship
		/// selection are then copied over.
		/// </summary>
		public void OnResyncedFrom(SimRoot fromSim)
		{
			if (fromSim == null)
				throw new ArgumentNullException(nameof(fromSim));

			foreach (var otherShip in fromSim.Ships) {
				var myShip = this.Ships[otherShip.UniqueID];
				myShip?.OnResyncedFrom(otherShip);
			}

			this.Camera.Location = fromSim.Camera.Location;
			this.Camera.Rotation = fromSim.Camera.Rotation;
			this.Camera.UniformScale = fromSim.Camera.UniformScale;

			foreach (var otherSelectedShip in fromSim.PlayerInput.SelectedShips) {
				var mySelectedShip = this.Ships[otherSelectedShip.UniqueID];
				if (mySelectedShip != null)
					this.PlayerInput.SelectShip(mySelectedShip, false);
			}
		}

		/// <summary>
		/// A single instance per sim is reused for every push. Disposing it pops whatever is on
		/// top, so pushes must be paired with disposal through using.
		/// </summary>
		public class SourcePlayerPopper : IDisposable
		{
			private readonly SimRoot _sim;
			public SourcePlayerPopper(SimRoot sim)
			{
				if (sim == null)
					throw new ArgumentNullException(nameof(sim));
				_sim = sim;
			}
			public void Dispose()
				=> _sim._sourcePlayerStack.Pop();
		}
		private SourcePlayerPopper _sourcePlayerPopper = null!;
		/// <summary>
		/// Null both when the stack is empty and when null was pushed.
		/// </summary>
		public int? CurrentActionSourcePlayer => _sourcePlayerStack.Count > 0 ? _sourcePlayerStack.Peek() : null;

		private readonly Stack<int?> _sourcePlayerStack = new Stack<int?>();
		public SourcePlayerPopper PushCurrentActionSourcePlayer(int? sourcePlayer)
		{
			_sourcePlayerStack.Push(sourcePlayer);
			return _sourcePlayerPopper;
		}

		/// <summary>
		/// Falls back to the current source player when the params carry none.
		/// </summary>
		public SourcePlayerPopper PushCurrentActionSourcePlayer(HitEffectParams effectParams)
		{
			return PushCurrentActionSourcePlayer(effectParams.CurrentActionSourcePlayer ?? CurrentActionSourcePlayer);
		}
		
		/// <summary>
		/// Parent of the pooled media effect nodes.
		/// </summary>
		private SceneNode _mediaEffectsNode = null!;

		private readonly Dictionary<MultiMediaEffectRules, Stack<MultiMediaEffectNode>> _cachedMediaEffectsNodes = new Dictionary<MultiMediaEffectRules, Stack<MultiMediaEffectNode>>();
		private MPValue<float> p_clockScale = new MPValue<float>(1f);

		/// <summary>
		/// Plays the effects continuously on a body of the simulation, at the place on the body
		/// the options give (its origin by default); the node is the body's object's child when
		/// that object is a scene node, so the effect moves with it. The node keeps the target, and
		/// the caller ends the effect.
		/// </summary>
		public MultiMediaEffectNode PlayContinuousMediaEffect(MultiMediaEffectRules rules, (ISimGameObject GameObject, Fixture Fixture) target, PlayMediaEffectOpts opts)
		{
			if (rules == null)
				throw new ArgumentNullException(nameof(rules));
			// Without BodyType the effect sits at the body's origin with no extra rotation.
			var (bodyLoc, bodyRot) = opts.BodyType ?? (Vector2.Zero, 0f);
			MultiMediaEffectNode node;
			if (target.GameObject is SceneNode parentNode)
			{
				node = MultiMediaEffectNode.Alloc(rules, parentNode, bodyLoc, (Direction)bodyRot);
			}
			else
			{
				Body body = target.Fixture.Body;
				// The object is not a scene node, so the node is placed under the sim at a world
				// pose taken once from the body's current transform.
				node = MultiMediaEffectNode.Alloc(rules, this, body.GetWorldPoint(bodyLoc), (Direction)(body.Rotation + bodyRot));
			}
			node.Target = target;
			node.Parameters.Intensity = opts.Intensity;
			node.PlayContinuous();
			return node;
		}

		/// <summary>
		/// Reuses the most recently recycled node for these rules, or else allocates a new one
		/// under the shared media effects node.
		/// </summary>
		MultiMediaEffectNode IMediaEffectCache.Alloc(MultiMediaEffectRules rules)
		{
			if (rules == null)
				throw new ArgumentNullException(nameof(rules));

			if (_cachedMediaEffectsNodes.TryGetValue(rules, out var stack) && stack.Count > 0)
				return stack.Pop();

			return MultiMediaEffectNode.Alloc(rules, _mediaEffectsNode, new Vector2(), new Direction(), 1f, true);
		}

		/// <summary>
		/// Creates the rules' stack on first recycle; the pool has no size cap.
		/// </summary>
		void IMediaEffectCache.Recycle(MultiMediaEffectNode node)
		{
			if (node == null)
				throw new ArgumentNullException(nameof(node));

			if (!_cachedMediaEffectsNodes.TryGetValue(node.Rules, out var stack))
				_cachedMediaEffectsNodes.Add(node.Rules, stack = new Stack<MultiMediaEffectNode>());

			stack.Push(node);
		}

		Vector2 IViewControllerScene.ClampWorldViewLoc(Vector2 worldLoc)
		{
			// Points farther than MaxObjDistFromCenter from the origin are pulled onto that
			// circle.
			var circle = new Circle(ref Vector2.Zero, MaxObjDistFromCenter);
			return circle.ClampPoint(ref worldLoc);
		}

		/// <summary>
		/// Places a single ship by its bounding circle and returns the only center produced.
		/// </summary>
		public Vector2 GetFtlJumpInLocation(Ship ship, MetaFtlGate? gate, Direction jumpInDir)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));
			var ships = TempList<Circle>.Alloc();
			ships.Add(ship.DetWorldBoundingCircle);
			var shipCenters = TempList<Vector2>.Alloc();
			GetFtlJumpInLocations(ships, gate, jumpInDir, shipCenters);
			return shipCenters[0];
		}

		public Vector2 GetFtlJumpInLocation(Circle ship, MetaFtlGate? gate, Direction jumpInDir)
		{
			using (var ships = TempList<Circle>.Alloc()) {
				ships.Add(ship);
				using (var shipCenters = TempList<Vector2>.Alloc()) {
					GetFtlJumpInLocations(ships, gate, jumpInDir, shipCenters);
					return shipCenters[0];
				}
			}
		}

		/// <summary>
		/// Where ships (given by their bounding circles) arrive from an FTL jump: in a row across
		/// the jump direction, centred on the gate they come through or on the mode's place for a
		/// jump without a gate, each moved on along the jump direction until it overlaps neither a
		/// ship already in the sim nor one placed before it. The centers are added in the order of
		/// the circles.
		/// </summary>
		public void GetFtlJumpInLocations(List<Circle> ships, MetaFtlGate? gate, Direction jumpInDir, List<Vector2> shipCenters)
		{
			if (ships == null)
				throw new ArgumentNullException(nameof(ships));
			if (shipCenters == null)
				throw new ArgumentNullException(nameof(shipCenters));
			Vector2 center = gate?.DetWorldCenter ?? Mode.GetNoGateFtlJumpInLocation();
			Vector2 along = Vector2.FromAngle(jumpInDir);
			Vector2 across = along.Rotate90();
			float rowWidth = 0;
			foreach (var ship in ships)
				rowWidth += ship.Radius * 2;
			// Example: radii 10 and 20 give a row width of 60, starting at -30. The first center
			// is at -20 across and the second at +10, so the circles just touch.
			float x = -rowWidth / 2;
			using var placed = TempList<Circle>.Alloc();
			foreach (var ship in ships)
			{
				x += ship.Radius;
				Vector2 loc = center + across * x;
				x += ship.Radius;
				// Each step moves the circle on by its radius; the count keeps a crowded sim from
				// holding the jump up forever.
				for (int step = 0; step < 1000 && IsTaken(new Circle(loc, ship.Radius)); step++)
					loc += along * Mathx.Max(ship.Radius, 1f);
				// After 1000 steps the last position is used even if it still overlaps.
				placed.Add(new Circle(loc, ship.Radius));
				shipCenters.Add(loc);
			}

			// Checks circles already placed in this call first, then ships in the sim with
			// approximate tests.
			bool IsTaken(Circle circle)
			{
				foreach (var other in placed)
				{
					if (other.IntersectsWith(circle))
						return true;
				}
				return Ships.DetHasIntersectingWith(circle, approximate: true);
			}
		}

		/// <summary>
		/// Centers are matched back to ships by list index. Dictionary.Add throws if a ship appears
		/// twice or is already a key.
		/// </summary>
		public void GetFtlJumpInLocations(List<Ship> ships, MetaFtlGate? gate, Direction jumpInDir, Dictionary<Ship, Vector2> shipCenters)
		{
			if (ships == null)
				throw new ArgumentNullException(nameof(ships));
			if (shipCenters == null)
				throw new ArgumentNullException(nameof(shipCenters));
			var tempShips = TempList<Circle>.Alloc();
			foreach (var ship in ships)
				tempShips.Add(ship.DetWorldBoundingCircle);
			var tempShipCenters = TempList<Vector2>.Alloc();
			GetFtlJumpInLocations(tempShips, gate, jumpInDir, tempShipCenters);
			for (int i = 0; i < tempShipCenters.Count; ++i)
				shipCenters.Add(ships[i], tempShipCenters[i]);
		}

		/// <summary>
		/// Ships without FTL drives add nothing and are not put in the dictionary. canAfford turns
		/// false when any ship's own cost exceeds its own fuel; the total is never compared with
		/// anything.
		/// </summary>
		public int GetTotalFtlJumpFuelCost(IEnumerable<Ship> ships, Ship dest, out bool canAfford, Dictionary<Ship, (int, float)>? fuelCostPerShip = null)
		{
			if (ships == null)
				throw new ArgumentNullException(nameof(ships));
			if (dest == null)
				throw new ArgumentNullException(nameof(dest));
			int totalFuelCost = 0;
			canAfford = true;
			foreach (var ship in ships) {
				if (ship.Ftl.HasFtlDrives) {
					var fuelCost = ship.Ftl.GetFtlLocalJumpFuelCost(dest, out float distance);
					totalFuelCost += fuelCost;
					if (fuelCostPerShip != null)
						fuelCostPerShip.Add(ship, (fuelCost, distance));
					if (fuelCost > ship.Ftl.GetTotalFuel())
						canAfford = false;
				}
			}
			return totalFuelCost;
		}

		/// <summary>
		/// Same as above, but the distance is a straight line from each ship's center to the point.
		/// </summary>
		public int GetTotalFtlJumpFuelCost(IEnumerable<Ship> ships, Vector2 dest, out bool canAfford, Dictionary<Ship, (int, float)>? fuelCostPerShip = null)
		{
			if (ships == null)
				throw new ArgumentNullException(nameof(ships));
			int totalFuelCost = 0;
			canAfford = true;
			foreach (var ship in ships) {
				if (ship.Ftl.HasFtlDrives) {
					float distance = ship.DetWorldCenter.DistanceTo(ref dest);
					var fuelCost = ship.Ftl.GetFtlLocalJumpFuelCost(distance);
					totalFuelCost += fuelCost;
					if (fuelCostPerShip != null)
						fuelCostPerShip.Add(ship, (fuelCost, distance));
					if (fuelCost > ship.Ftl.GetTotalFuel())
						canAfford = false;
				}
			}
			return totalFuelCost;
		}

		/// <summary>
		/// An ID is free only when no live object holds it and no object in stasis does.
		/// </summary>
		public bool IsObjectIDAvailable(ObjectID id)
		{
			return !this._simObjects.ContainsKey(id) && !this.Stasis.IsObjectIDInStasis(id);
		}

		/// <summary>
		/// With a net manager, clock time is the input-tick base plus the time since the last input
		/// tick times the effective scale, so frames between input ticks interpolate.
		/// </summary>
		protected override void AdvanceClockTime()
		{
			if (Game?.NetManager != null) {
				var effectiveScale = Clock.Paused ? 0f : Clock.ScaleFactor;
				Clock.SetTime(this._inputTickClockTime + (Time)((float)Game.NetManager.TimeSinceInputTick * effectiveScale));
			} else {
				base.AdvanceClockTime();
			}
		}

		protected override void UpdateForBucket(int bucket)
		{
			// When the clock did not advance, only buckets 1 to 3 and 18 still run; bucket 5, for
			// example, is skipped while paused.
			if (Clock.DeltaTime <= Time.Zero && (bucket < 1 || bucket > 3) && bucket != 18)
				return;

			base.UpdateForBucket(bucket);
			ExecuteQueued(false, true);
		}

		/// <summary>
		/// Pending physics changes are applied before the step.
		/// </summary>
		protected override void UpdatePhysics()
		{
			this.PhysicsWorld.ProcessChanges();
			base.UpdatePhysics();
		}

		/// <summary>
		/// Tick is raised first, so LogicalTime and the task queue see the new tick before anything
		/// runs. Sync checks bracket the queue drains, the base update and the mode update.
		/// </summary>
		protected override void FixedUpdate()
		{
			++Tick;

			this.Game?.NetManager.CheckGameSyncDebug(IntegrityHashPhase.FixedUpdate, -10000);

			this._logicalTimeTasks.Value = LogicalTime;
			ExecuteQueued(true, true);

			this.Game?.NetManager.CheckGameSyncDebug(IntegrityHashPhase.FixedUpdate, -9999);

			base.FixedUpdate();

			this.Game?.NetManager.CheckGameSyncDebug(IntegrityHashPhase.FixedUpdate, 9999);

			ExecuteQueued(true, true);
			this.Mode.FixedUpdate();
			this.Game?.EventHub.OnTick(this);

			this.Game?.NetManager.CheckGameSyncDebug(IntegrityHashPhase.FixedUpdate, 10000);
		}

		/// <summary>
		/// Draining after each bucket lets the next bucket see this bucket's queued results; only
		/// gameplay buckets get a sync check.
		/// </summary>
		protected override void FixedUpdateForBucket(int bucket)
		{
			base.FixedUpdateForBucket(bucket);
			ExecuteQueued(true, true);

			if (FixedUpdateBuckets.IsGameplayBucket(bucket))
				this.Game?.NetManager.CheckGameSyncDebug(IntegrityHashPhase.FixedUpdate, bucket);
		}

		protected override void DrawForBucket(SceneViewport viewport, SceneCamera camera, RotRect viewRect, int bucket)
		{
			base.DrawForBucket(viewport, camera, viewRect, bucket);
			while (this._queuedRenderables.TryDequeue(out var renderable))
				renderable.Draw(viewport, camera, viewRect, bucket);
		}

		protected override bool EnableDrawSort(int bucket)
		{
			// These three buckets are drawn without sorting.
			if (bucket == 3160 || bucket == 3170 || bucket == 3171)
				return false;
			return true;
		}

		private float GetTargetClockScale()
		{
			return IsPaused.Confirmed ? 0f : ClockScale.Confirmed;
		}

		private float _clockScaleChangeRate;

		/// <summary>
		/// The rate is the gap divided by the rule's duration, so an ease always takes that
		/// duration. For example, going from 1 to 3 with an increase duration of 2 gives 1 per
		/// second. It is recomputed only when the confirmed pause or scale changes.
		/// </summary>
		private void UpdateClockScaleChangeRate()
		{
			var targetClockScale = GetTargetClockScale();
			if (targetClockScale > Clock.ScaleFactor) {
				_clockScaleChangeRate = (Time)Mathx.Abs(Clock.ScaleFactor - targetClockScale) / Rules.ClockScaleIncreaseDuration;
			} else if (targetClockScale < Clock.ScaleFactor) {
				_clockScaleChangeRate = (Time)Mathx.Abs(Clock.ScaleFactor - targetClockScale) / Rules.ClockScaleDecreaseDuration;
			} else {
				_clockScaleChangeRate = 0f;
			}
		}
		
		[MemberNotNull(nameof(_sourcePlayerPopper), nameof(_mediaEffectsNode), nameof(ScriptAccess), nameof(DefaultAudioGroup),
			nameof(ConcurrentSounds), nameof(PhysicsWorld), nameof(Ships), nameof(Bullets), nameof(Doodads), nameof(Crew),
			nameof(Nuggets), nameof(Stasis), nameof(Rendering), nameof(SharedParticleSystems), nameof(Overlays),
			nameof(PlayerInput), nameof(Viewport), nameof(Camera))]
		private void StartInit(GameRoot? game, MapNode? mapNode, BackgroundKey? bgKey, Vector3? defaultLightNormal)
		{
			this._sourcePlayerPopper = new SourcePlayerPopper(this);

			this.Game = game;
			this.MapNode = mapNode;

			this._mediaEffectsNode = new SceneNode("Sim-Global Media Effects");
			this._mediaEffectsNode.Parent = this;

			this.ScriptAccess = new SimScriptAccess(this);

			this.DefaultAudioGroup = Halfling.App.Audio.CreateAudioGroup(nameof(GameRoot), AudioGroups.Effects);
			this.DefaultAudioGroup.Volume = 0f;
			this.ConcurrentSounds = new ConcurrentSoundEffectManager(this.DefaultAudioGroup);

			this.PhysicsWorld = new World(Vector2.Zero);
			this.PhysicsWorldBucket = 0;
			this.Ships = new SimShipsManager(this);
			this.Bullets = new SimBulletsManager(this);
			this.Doodads = new SimDoodadsManager(this);
			this.Crew = new SimCrewManager(this);
			this.Nuggets = new SimNuggetManager(this);
			this.Stasis = new SimStasisManager(this);
			this.Children.Add(this.Camera = new CameraNode(this));
			this.Rendering = new SimRenderManager(this, bgKey, defaultLightNormal ?? DefaultLightNormal, mapNode);
			this.SharedParticleSystems = new SharedParticleSystemManager(this);
			this.Overlays = new SimOverlayRenderer(this);
			this.PlayerInput = new PlayerInputHandler(this);
			this.Viewport = new SceneViewport
			{
				ClearColor = null,
				ClearDepth = null,
				ClearStencil = null,
				AspectMode = AspectMode.LockWidth,
				ForcePixelOrthographicLens = true,
				PixelOrthographicFactor = Rules.Camera.PixelOrthographicFactor / GuiRoot.GlobalUIScale,
				Camera = this.Camera.Camera
			};
			this.Camera.Camera.CameraTransformChanged += OnCameraTransformChanged;

			// These buckets run their objects through the parallel handlers.
			this.SetCustomUpdateBucketHandler(7, ParallelUpdate);
			this.SetCustomUpdateBucketHandler(9, ParallelUpdate);
			this.SetCustomUpdateBucketHandler(14, ParallelUpdate);
			this.SetCustomFixedUpdateBucketHandler(-8, ParallelFixedUpdate);
			this.SetCustomFixedUpdateBucketHandler(15, ParallelFixedUpdate);
			this.SetCustomFixedUpdateBucketHandler(-13, ParallelFixedUpdate);
			this.SetCustomFixedUpdateBucketHandler(-15, ParallelFixedUpdate);
			this.SetCustomFixedUpdateBucketHandler(-12, ParallelFixedUpdate);
			this.SetCustomFixedUpdateBucketHandler(-11, ParallelFixedUpdate);
			this.SetCustomFixedUpdateBucketHandler(-22, ParallelFixedUpdate);

			SetBucketNames(RenderBucketNames, typeof(RenderBuckets));
			SetBucketNames(UpdateBucketNames, typeof(UpdateBuckets));
			SetBucketNames(FixedUpdateBucketNames, typeof(FixedUpdateBuckets));
			SetBucketNames(InputBucketNames, typeof(InputBuckets));

			if (game?.Sim != null) {
				this.CopyTimeFrom(game.Sim);
			}
		}
		
		/// <summary>
		/// Names each public int constant of the type by its value; a later constant with the same
		/// value overwrites the earlier name. Unboxing throws if a constant is not an int.
		/// </summary>
		private static void SetBucketNames(IDictionary<int, string?> bucketNames, Type constants)
		{
			foreach (var member in constants.GetFields(BindingFlags.Static | BindingFlags.Public)) {
				if (member.IsLiteral) {
					var key = (int)member.GetValue(null)!;
					bucketNames[key] = member.Name;
				}
			}
		}

		/// <summary>
		/// The flag makes EnqueueNonDeterministic queue during the bucket. More than one object
		/// runs through FastParallel with state passed in a wrapper; one runs inline; zero does
		/// nothing. The flag is cleared afterwards, not restored to its earlier value.
		/// </summary>
		private void ParallelUpdate(int bucket, IUpdateableSceneObject[] array, int startIndex, int count)
		{
			IsDoingParallelUpdate = true;
			if (count > 1) {
				var wrapper = TempWrapper<(SimRoot, IUpdateableSceneObject[])>.Alloc((this, array));
				var profilerZoneName = FastParallel.EnableProfiling ? UpdateBuckets.GetBucketName(bucket) + " (Update)" : null;
				FastParallel.For(startIndex, startIndex + count, (from, to, data) => {
					var (sim, array) = ((TempWrapper<(SimRoot, IUpdateableSceneObject[])>)data).Value;

					for (int i = from; i < to; ++i) {
						var obj = array[i];
						obj.Update(sim);
					}
				}, wrapper, false, profilerZoneName);
			} else if (count > 0) {
				array[startIndex].Update(this);
			}
			IsDoingParallelUpdate = false;
		}

		/// <summary>
		/// Same scheme as ParallelUpdate, for fixed updates.
		/// </summary>
		private void ParallelFixedUpdate(int bucket, IFixedUpdateableSceneObject[] array, int startIndex, int count)
		{
			IsDoingParallelUpdate = true;
			if (count > 1) {
				var wrapper = TempWrapper<(SimRoot, IFixedUpdateableSceneObject[])>.Alloc((this, array));
				var profilerZoneName = FastParallel.EnableProfiling ? FixedUpdateBuckets.GetBucketName(bucket) + " (Update)" : null;
				FastParallel.For(startIndex, startIndex + count, (from, to, data) => {
					var (sim, array) = ((TempWrapper<(SimRoot, IFixedUpdateableSceneObject[])>)data).Value;

					for (int i = from; i < to; ++i) {
						var obj = array[i];
						obj.FixedUpdate(sim.FixedUpdater, sim);
					}
				}, wrapper, false, profilerZoneName);
			} else if (count > 0) {
				array[startIndex].FixedUpdate(this.FixedUpdater, this);
			}
			IsDoingParallelUpdate = false;
		}

		/// <summary>
		/// Keeps the world mouse location, view rect and its cached sine and cosine current
		/// whenever the camera moves.
		/// </summary>
		private void OnCameraTransformChanged(object? sender, EventArgs e)
		{
			this.WorldMouseLoc = Viewport.TransformScreenPointToWorld((Vector2)Mouse.Location);
			this.WorldViewRect = Viewport.GetWorldViewRect();
			Mathx.SinCos((float)this.WorldViewRect.Rotation, out float sin, out float cos);
			WorldViewRectRotSin = sin;
			WorldViewRectRotCos = cos;
		}
		
		/// <summary>
		/// Sort key for deterministic actions: object ID first, then enqueue position.
		/// </summary>
		private readonly struct QueuedAction : IComparable<QueuedAction>
		{
			private readonly ObjectID _shipID;
			private readonly int _actionID;

			public readonly Action<object> Action;
			public readonly object Data;

			public QueuedAction(ObjectID shipID, int actionID, Action<object> action, object data)
			{
				_shipID = shipID;
				_actionID = actionID;
				Action = action;
				Data = data;
			}
			
			public int CompareTo(QueuedAction other)
			{
				var compare = _shipID.CompareTo(other._shipID);
				if (compare != 0)
					return compare;
				return _actionID.CompareTo(other._actionID);
			}
		}
		
		private readonly struct QueuedHitEffects : IComparable<QueuedHitEffects>
		{
			private readonly ObjectID _shipID;
			private readonly int _actionID;

			public readonly MultiHitEffectRules HitEffects;
			public readonly HitEffectParams EffectParams;
			public readonly Vector2? HitShipRelativePoint;

			public QueuedHitEffects(ObjectID shipID, int actionID, MultiHitEffectRules hitEffects, HitEffectParams effectParams)
			{
				_shipID = shipID;
				_actionID = actionID;
				HitEffects = hitEffects;
				EffectParams = effectParams;
				// Null when there is no hit ship; the drain then uses the stored world point
				// unchanged.
				HitShipRelativePoint = effectParams.HitShip?.DetTransformPointFromWorld(effectParams.WorldPoint);
			}

			public int CompareTo(QueuedHitEffects other)
			{
				var compare = _shipID.CompareTo(other._shipID);
				if (compare != 0)
					return compare;
				return _actionID.CompareTo(other._actionID);
			}
		}

		private Time _inputTickClockTime;
		private MPValue<bool> p_isPaused;
		private int p_tick;
		private Vector2 p_worldMouseLoc;

		/// <summary>
		/// The light direction used when a constructor gets no light normal.
		/// </summary>
		public static readonly Vector3 DefaultLightNormal = new Vector3(-1f, -1f, 0.5f).Normalize();

		float IBackgroundScene.BackgroundDimOpacity => this.Overlays.BackgroundDimOpacity;
		SceneNode IBackgroundScene.CameraNode => this.Camera.Camera.Node;
		float IBackgroundScene.MinCameraScale => this.Rules.Camera.MinScale;
		bool IBackgroundScene.IsRenderingMiniview => this.Rendering.IsRenderingMiniview;
		public bool IsDoingParallelUpdate { get; private set; }
		/// <summary>
		/// Zero when the game's GUI root is inactive; otherwise the inverse of the ship grid
		/// opacity.
		/// </summary>
		public float GridOpacity {
			get {
				if (Game != null && !Game.Gui.RootWidget.SelfActive)
					return 0f;
				return 1f - this.Overlays.ShipGridOpacity;
			}
		}

		/// <summary>
		/// 1 minus the map display factor, or 0 without a game.
		/// </summary>
		float IViewControllerScene.ZoomSoundVolume => (1f - Game?.MapDisplayFactor) ?? 0f;
	}
}
