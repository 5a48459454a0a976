/*
 * Defines the shared base for the game's network managers, which drive simulation timing, input
 * queuing, sync checks and multiplayer recordings for one GameRoot. Subclasses supply timing,
 * permissions and sync checks, while the base hooks the game's push and pop events to manage the
 * recording file. SetupRecording opens a .rec file with a header, derived code appends tagged
 * records, and the file is closed when the game is popped or GetRecordingFile is asked to close
 * it. CreateSerializer builds a serializer that writes simulation objects as IDs or locations and
 * resolves them back against the live simulation; the reference serializers below do that work.
 */
using System.Diagnostics;
using System.Reflection;
using Garvetix.Gui;
using Garvetix.Resources;
using Garvetix.Simulation;
using Halfling.Application;
using Halfling.IO;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Timing;
using Garvetix.Data;
using Halfling.Input;
using Halfling;

namespace Garvetix.Game.Multiplayer;

abstract class NetManager
{
	public GameRoot Game { get; }
	public SimRoot Sim => Game.Sim;
	public abstract Halfling.Timing.Time NetworkTime { get; }
	public abstract Halfling.Timing.Time TimeSinceInputTick { get; }
	public abstract Halfling.Timing.Time InputTickInterval { get; }
	public abstract MessengerID LocalPlayerID { get; }
	public abstract bool AlwaysUpdate { get; }
	public abstract bool AllowNewGame { get; }
	public abstract bool AllowLoadGame { get; }
	public abstract bool AllowAbortGame { get; }
	public abstract bool AllowQuitToDesktop { get; }
	public abstract string QuitGameText { get; }
	public abstract bool AllowAutoPause { get; }
	public abstract bool RequiresNetworkedInputs { get; }
	public abstract bool ShowPlayerBoard { get; }
	public abstract bool IsHost { get; }
	public abstract bool IsMultiplayer { get; }
	public bool DesyncDebuggingEnabled { get; private set; }
	public abstract bool ShowTutorials { get; }
	public abstract int LastIntegrityHash { get; }
	public abstract bool IsViewingReplay { get; }

	protected NetManager(GameRoot game, bool enableDesyncDebugging)
	{
		if (game == null) throw new ArgumentNullException(nameof(game));
		Game = game;
		DesyncDebuggingEnabled = enableDesyncDebugging;
		// Subscribing here ties the recording's lifetime to the game's place on the state stack;
		// see OnGamePopped.
		Game.Pushing += OnGamePushed;
		Game.Popping += OnGamePopped;
	}

	public abstract void Update();

	/// <param name="isInputTick">True if this time advance resulted in one or more simulation ticks to elapse.</param>
	public abstract bool AdvanceNetworkTime(out bool isInputTick);

	public abstract void EnqueueInput(MPInput input);

	public abstract ValueTask UntilSignalled(MPSignals signal);
	public abstract Task UntilTick(int count = 1);
	public abstract Task UntilAfterTick(int count = 1);
	public abstract Task UntilNetworkTimeElapsed(Time time);
	public abstract bool IsPlayerHost(MessengerID playerID);

	/// <summary>
	/// Tags that mark the kind of each record written into the recording stream after the header.
	/// </summary>
	protected const byte RECORDING_TYPE_INPUT_TICK = 0;
	protected const byte RECORDING_TYPE_OUT_OF_SYNC = 1;
	protected const byte RECORDING_TYPE_SIGNAL = 2;
	protected const byte RECORDING_TYPE_INTEGRITY_HASH = 3;
	protected BinaryWriter? _recording;
	private AbsolutePath _recordingPath;

	internal static async void LoadGameAsync(string filename)
	{
		// Waits two draws so the loading background is on screen before the load begins.
		var bg = new FakeLoadingBackground();
		App.Director.PushState(bg);
		await bg.UntilDraw(2);
		var sim = await GameRoot.TryLoadAsync(filename, SPManager.Create, showLoadingDialog: false);
		App.Director.PopState(bg);
		if (sim != null)
		{
			App.Director.PushState(sim);
			// Resets this frame's elapsed time once the loaded game is pushed, after the long
			// load.
			App.Clock.ResetThisFrameElapsedTime();
		}
	}

	public virtual void OnGameCreated(Modes.GameInit init)
	{
	}

	public void CheckGameSync(IntegrityHashPhase phase, int bucket)
	{
		// Clears the debug flag during the real check and restores it afterwards, so
		// CheckGameSyncDebug calls made during that check do nothing.
		bool desyncDebugging = DesyncDebuggingEnabled;
		DesyncDebuggingEnabled = false;
		CheckGameSyncImpl(phase, bucket, false);
		DesyncDebuggingEnabled = desyncDebugging;
	}

	protected abstract void CheckGameSyncImpl(IntegrityHashPhase phase, int bucket, bool isDebug);

	public void CheckGameSyncDebug(IntegrityHashPhase phase, int bucket)
	{
		if (DesyncDebuggingEnabled) CheckGameSyncImpl(phase, bucket, true);
	}

	[Conditional("DEBUG")]
	public void SendSyncDebug(string text)
	{
	}

	[Conditional("DEBUG")]
	public void EnqueueSyncDebug(ObjectID objectID, string text)
	{
		Sim.EnqueueDeterministic(objectID, () => { });
	}

	public virtual string? GetDebugText()
	{
		return null;
	}

	public AbsolutePath GetRecordingFile(bool closeFile)
	{
		if (closeFile)
		{
			// Closing flushes the writer so the file can be read or copied. The stored path is
			// returned either way, and it stays at its default if SetupRecording never ran.
			_recording?.Close();
			_recording = null;
		}

		return _recordingPath;
	}

	protected virtual void OnGamePushed(object? sender, EventArgs e)
	{
	}

	protected virtual void OnGamePopped(object? sender, EventArgs e)
	{
		_recording?.Close();
		_recording = null;
	}

	public virtual bool OnEscapePressed() => false;

	public virtual void Abort()
	{
		throw new NotSupportedException();
	}

	public virtual void LoadGame(string filepath)
	{
		// Pops the states above this game before starting the load. LoadGameAsync is not awaited,
		// so this returns before loading finishes.
		App.Director.PopStatesUntil(Game, true);
		LoadGameAsync(filepath);
	}

	protected Time GetTargetAdjustedDeltaTime()
	{
		if (Game.DebugTools?.TickStepMode ?? false)
		{
			App.Dev.Print("TICK STEP MODE ENABLED");
			App.Dev.Print("Press ~ to advance one tick.");
			App.Dev.Print("Press shift-~ to disable.");
			App.Dev.Print("Tick: " + Sim.Tick);
			// With a zero scale factor the step-mode block is skipped and normal timing applies,
			// which avoids dividing by zero below.
			if (Sim.Clock.ScaleFactor != 0)
			{
				if (App.Keyboard.HotkeyPressed(ViKey.E, ViKey.Tilde, ignoreModifierKeys: true))
				{
					Game.DebugTools!.TickStepMode = false;
				}
				else if (App.Keyboard.ViTildeBacktick.WasPressed)
				{
					// Divides by the scale factor so that one scaled step is one tick. For
					// example, at 50 updates per second and scale 2 this returns 0.01, and 0.01 ×
					// 2 = 0.02 s is one tick.
					return 1f / Sim.Rules.PhysicsUpdatesPerSecond / Sim.Clock.ScaleFactor;
				}
				else
				{
					// Between presses, no time passes while step mode is on.
					return 0;
				}
			}
		}

		if (Game.DebugTools?.FullThrottle ?? false)
		{
			var dt = (Time)(1f / Sim.Rules.PhysicsUpdatesPerSecond);
			// The achieved speed multiple is fps / updates per second × scale. For example, 120
			// fps at 60 updates per second and scale 1 prints 2.00x.
			var speed = ((float)App.Director.Fps) / Sim.Rules.PhysicsUpdatesPerSecond * Sim.Clock.ScaleFactor;
			App.Dev.Print($"{speed:.00}x");
			return dt;
		}

		var targetDt = 1f / (int)Settings.TargetFps;
		// Frames slower than the target shrink the step instead of growing it. For example, at a
		// 60 fps target (targetDt ≈ 0.01667) and a 0.025 s frame, maxDt = 0.01667² / 0.025 ≈
		// 0.0111. At a 0.01 s frame, maxDt = 0.01.
		var maxDt = App.Clock.DeltaTime > targetDt ? (Time)targetDt.Squared() / App.Clock.DeltaTime : (Time)App.Clock.DeltaTime;
		var physicsDt = 1f / Sim.Rules.PhysicsUpdatesPerSecond;
		// Caps the step at one physics tick. For example, with 50 updates per second the cap is
		// 0.02, so the results above stand.
		return (Time)Mathx.Min(maxDt, physicsDt);
	}

	protected void SetupRecording(Modes.GameInit? init)
	{
		// A pending recording path on the data stack replaces the init with a load of that file's
		// bytes. Player data is kept only in multiplayer.
		if (DataStack.TryGetValue(out AbsolutePath nextRecording))
		{
			init = new Modes.LoadGameInit(IsMultiplayer ? Game.Mode.Init.MPPlayers : null, File.ReadAllBytes(nextRecording));
		}
		else if (init == null)
		{
			init = Game.Mode.Init;
		}

		try
		{
			Directory.CreateDirectory(Paths.MPRecordingsFolder);
			// Keeps KeepRecFiles - 1 old recordings, which leaves room for the file created next.
			GameApp.RemoveOldFiles(Paths.MPRecordingsFolder, ".rec", Settings.KeepRecFiles - 1);
			_recordingPath = Paths.MPRecordingsFolder / $"mp {DateTime.Now:yyyy-MM-dd HH_mm_ss}.rec";
			_recording = new BinaryWriter(File.Create(_recordingPath));
			// The header holds a version string, the loaded gameplay mods and the init written
			// with its declared type as GameInit. A reader must consume these in the same order.
			_recording.Write("0.25.2");
			App.BinarySerializer.Write(_recording, GameApp.Assets.LoadedGameplayMods);
			App.BinarySerializer.Write(_recording, init, typeof(Modes.GameInit));
		}
		catch (Exception e)
		{
			// Errors are logged rather than thrown, so the game still starts when recording fails.
			Halfling.Logging.Logger.LogError(e.ToString());
		}
	}

	/// <summary>Creates a serializer equivalent to <see cref="App.BinarySerializer"/> except that it can
	/// serialize certain SimObjects by ID without the need for an [Instantiate] construction reference.
	/// </summary>
	protected BinarySerializer CreateSerializer()
	{
		// Each custom serializer is registered for both writing and reading, so a value read back
		// follows the same format it was written in.
		var serializer = new BinarySerializer(App.BinarySerializer);
		var simObjRef = new SimObjectReferenceSerializer(Game);
		serializer.RegisterCustomSerializer(simObjRef);
		serializer.RegisterCustomDeserializer(simObjRef);

		var shipRef = new ShipReferenceSerializer(Game);
		serializer.RegisterCustomSerializer(shipRef);
		serializer.RegisterCustomDeserializer(shipRef);

		var partByLoc = new PartByShipLocSerializer(Game);
		serializer.RegisterCustomSerializer(partByLoc);
		serializer.RegisterCustomDeserializer(partByLoc);

		var partComponentByID = new PartComponentByIDSerializer();
		serializer.RegisterCustomSerializer(partComponentByID);
		serializer.RegisterCustomDeserializer(partComponentByID);

		var crewSoulRef = new CrewSoulReferenceSerializer(Game);
		serializer.RegisterCustomSerializer(crewSoulRef);
		serializer.RegisterCustomDeserializer(crewSoulRef);

		var nuggetRef = new NuggetReferenceSerializer(Game);
		serializer.RegisterCustomSerializer(nuggetRef);
		serializer.RegisterCustomDeserializer(nuggetRef);

		var mapNodeRef = new MapNodeReferenceSerializer(Game);
		serializer.RegisterCustomSerializer(mapNodeRef);
		serializer.RegisterCustomDeserializer(mapNodeRef);

		var doodadRef = new DoodadReferenceSerializer(Game);
		serializer.RegisterCustomSerializer(doodadRef);
		serializer.RegisterCustomDeserializer(doodadRef);

		var queuedCtorRef = new QueuedConstructionReferenceSerializer(Game);
		serializer.RegisterCustomSerializer(queuedCtorRef);
		serializer.RegisterCustomDeserializer(queuedCtorRef);

		return serializer;
	}
}

/// <summary>
/// Writes a nugget as a presence flag followed by its UniqueID, and on read resolves that ID
/// against the receiving game's Sim.Nuggets.
/// </summary>
class NuggetReferenceSerializer : IBinarySerializer, IBinaryDeserializer
{
	private readonly GameRoot _game;

	public NuggetReferenceSerializer(GameRoot game)
	{
		if (game == null) throw new ArgumentNullException(nameof(game));
		_game = game;
	}

	public bool CanWrite(Type type) => type == typeof(Nugget);

	public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
	{
		var nugget = (Nugget)obj;
		var exists = nugget != null;
		dest.Write(exists);
		if (exists) nugget!.UniqueID.WriteTo(dest);
	}

	public bool CanRead(Type type) => type == typeof(Nugget);

	public object? Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker? progressTracker, MemberInfo? member)
	{
		var exists = source.ReadBoolean();
		if (exists)
		{
			var id = ObjectID.ReadFrom(source);
			return _game.Sim.Nuggets[id];
		}

		return null;
	}
}

/// <summary>
/// Identifies a part by its ship's UniqueID, its location and its rules ID. A part with no ship is
/// written as absent.
/// </summary>
class PartByShipLocSerializer : IBinarySerializer, IBinaryDeserializer
{
	private readonly GameRoot _game;

	public PartByShipLocSerializer(GameRoot game)
	{
		if (game == null) throw new ArgumentNullException(nameof(game));
		_game = game;
	}

	public bool CanWrite(Type type) => type == typeof(Ships.Parts.Part);

	public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
	{
		var part = (Ships.Parts.Part)obj;
		var exists = part?.Ship != null;
		dest.Write(exists);
		if (exists)
		{
			part!.Ship!.UniqueID.WriteTo(dest);
			dest.Write(part.Location);
			dest.Write(part.Rules.ID.ToString());
		}
	}

	public bool CanRead(Type type) => type == typeof(Ships.Parts.Part);

	public object? Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker? progressTracker, MemberInfo? member)
	{
		var exists = source.ReadBoolean();
		if (exists)
		{
			var shipID = ObjectID.ReadFrom(source);
			var loc = source.ReadIntVector2();
			var partID = new ID<Ships.Parts.PartRules>(source.ReadString());
			var ship = _game.Sim.Ships[shipID];
			// Looks up the Normal rect at the stored location. A part found there with a different
			// rules ID yields null instead of a wrong part.
			var part = ship?.Parts[loc, Ships.Parts.PartRectType.Normal];
			if (part != null && part.Rules.ID == partID)
				return part;
		}

		return null;
	}
}


/// <summary>
/// Matches PartComponent and any subclass of it. A component with no ship is written as absent.
/// </summary>
class PartComponentByIDSerializer : IBinarySerializer, IBinaryDeserializer
{
	public bool CanWrite(Type type) => typeof(Ships.Parts.PartComponent).IsAssignableFrom(type);

	public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
	{
		var part = (Ships.Parts.PartComponent)obj;
		var exists = part?.Ship != null;
		dest.Write(exists);
		if (exists)
		{
			// Writes the owning part through the same serializer, so the registered
			// part-by-location format is reused.
			s.Write(dest, part!.Part);
			dest.Write(part.Rules.ID.ToString());
		}
	}

	public bool CanRead(Type type) => typeof(Ships.Parts.PartComponent).IsAssignableFrom(type);

	public object? Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker? progressTracker, MemberInfo? member)
	{
		var exists = source.ReadBoolean();
		if (exists)
		{
			var part = s.Read<Ships.Parts.Part>(source);
			var componentID = source.ReadString();
			Ships.Parts.PartComponent? component = null;
			// Yields null when the part cannot be resolved or has no component with that rules ID.
			part?.TryGetComponent(new ID<Ships.Parts.PartComponentRules>(componentID), out component);
			return component;
		}

		return null;
	}
}
