/*
 * Runs one game session as an app state. It owns the player states, the galaxy map, the active
 * simulation, the game mode, the network manager and the GUI, and drives their input, update and
 * draw each frame. A game is built either from factories for a new game or from a save node
 * through the generic constructor; both paths go through StartInit, SwitchGalaxyMap,
 * SwitchSimulation and FinishInit in that order. Moving between map nodes archives the current
 * sim, loads or creates the next one, and carries jumping ships across in a limbo list. Saves are
 * a header, a plain header-info node and a gzipped tree of the whole game, and counters block
 * saving or map use while other work runs.
 */
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Modes.Career.Missions;
using Garvetix.Multiplayer;
using Garvetix.Simulation;
using Garvetix.Ships;
using Garvetix.Ships.Special;
using Garvetix.Steamworks;
using Halfling;
using Halfling.Application;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.Logging;
using Halfling.Network;
using Halfling.ObjectBits;
using Halfling.Performance;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Windows;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Garvetix.Game;

internal partial class GameRoot : AppStateEx, IGenericSerializable, IDisposable
{
	/// <summary>
	/// Player states keyed by player index. The sorted order means GetIntegrityHash visits them in
	/// the same ascending order every time.
	/// </summary>
	private readonly SortedDictionary<int, PlayerState> _playerStates = [];

	/// <summary>
	/// Distinct human player indexes in ascending order. SetHumanPlayerIndex inserts by
	/// BinarySearch, so the list must stay sorted. Several IDs may map to one index, so this count
	/// can be lower than the ID count.
	/// </summary>
	private readonly List<int> _humanPlayersIndexes = [];

	/// <summary>
	/// Network ID of each connected human player mapped to its player index.
	/// </summary>
	private readonly Dictionary<MessengerID, int> _humanPlayersByID = [];

	/// <summary>
	/// IDs removed with disconnected set keep their last index here, so GetHumanPlayerIndex and
	/// TryGetHumanPlayerIndex still resolve them.
	/// </summary>
	private readonly Dictionary<MessengerID, int> _disconnectedPlayersByID = [];

	/// <summary>
	/// Nesting count of save blocks. It changes through Interlocked because SaveAs reads it on the
	/// pool thread that TrySaveAsAsync starts.
	/// </summary>
	private int _gameSaveBlocks;

	/// <summary>
	/// Nesting count of map-interaction blocks; the map UI is switched off only on the step from 0
	/// to 1 and back on only on the step from 1 to 0.
	/// </summary>
	private int _mapInteractBlocks;

	/// <summary>
	/// Clock time of the last save, or of the push onto the state stack. HandleAutoSave measures
	/// its interval from here and GetLastSaveText shows the time elapsed since it.
	/// </summary>
	private Time _lastSaveTime;

	/// <summary>
	/// True while TrySaveAsAsync runs, which makes AlwaysUpdate return false.
	/// </summary>
	private bool _isSavingAsync;

	/// <summary>
	/// Start time of the current map show or hide transition; ShowMap moves it so that
	/// MapDisplayFactor continues smoothly when the direction flips.
	/// </summary>
	private Time _mapTransitionStartTime = Time.MinValue;

	/// <summary>
	/// Ships taken out of the old sim by JumpToNode and waiting to be added to the new one; it is
	/// emptied again before JumpToNode finishes.
	/// </summary>
	private readonly List<Ship> _shipsInJumpLimbo = [];

	/// <summary>
	/// Written first by SaveTo(Stream) and checked by Load(Stream) and GetHeaderInfo; in files with
	/// this header a plain header-info node follows before the gzipped body.
	/// </summary>
	private static readonly char[] SAVE_FILE_HEADER =
	[
		'C',
		'O',
		'S',
		'M',
		'O',
		'S',
		'A',
		'V',
		'E'
	];

	/// <summary>
	/// Files with this header have no header-info node: Load goes straight to the gzipped body, and
	/// GetHeaderInfo returns an empty SaveHeaderInfo for them.
	/// </summary>
	private static readonly char[] SAVE_FILE_HEADER_OLD =
	[
		'C',
		'O',
		'S',
		'M',
		'O',
		'G',
		'A',
		'M',
		'E'
	];

	/// <summary>
	/// Largest thumbnail stored in a save header. CaptureScreenShot also uses its 160/90 ratio as
	/// the aspect it compares the screen against.
	/// </summary>
	private static readonly IntVector2 THUMBNAIL_SIZE = new IntVector2(160, 90);

	/// <summary>
	/// When true, Update skips sim input ticks and Sim.Update while the map and the mode keep
	/// updating.
	/// </summary>
	private bool _isSimFrozen;

	/// <summary>
	/// Filled on the first LocalPlayerState read and cleared whenever LocalPlayerIndex changes.
	/// </summary>
	private PlayerState? _cachedLocalPlayerState;

	private NetManager p_netManager;

	/// <summary>
	/// Backing value for DestinationMapNode, holding the Confirmed and Displayed parts separately.
	/// </summary>
	private MPValue<MapNode> p_destMapNode;

	private bool p_showMap;

	[Editable]
	public LocalPlayerMemory LocalPlayerMemory { get; } = new LocalPlayerMemory();

	/// <summary>
	/// Emptied by the DestinationMapNode setter whenever the confirmed destination becomes null.
	/// </summary>
	public HashSet<MessengerID> PlayersReadyToJump { get; } = [];

	[Editable]
	public GameStats Stats { get; } = new GameStats();

	public EventHub EventHub { get; } = new EventHub();

	[Editable]
	public GameRules Rules => GameApp.Rules.Game;

	[Editable]
	public GameModeManager Mode { get; }

	[Editable]
	public NetManager NetManager
	{
		get
		{
			return p_netManager;
		}
		[MemberNotNull("p_netManager")]
		set
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			p_netManager = value;
		}
	}

	public IReadOnlyDictionary<MessengerID, int> HumanPlayersByID => _humanPlayersByID;

	public IReadOnlyList<int> HumanPlayersIndexes => _humanPlayersIndexes;

	/// <summary>
	/// Counts connected player IDs, while LogicalHumanPlayerCount counts distinct indexes; two IDs
	/// sharing an index give 2 and 1.
	/// </summary>
	public int HumanPlayerCount => _humanPlayersByID.Count;

	public int LogicalHumanPlayerCount => _humanPlayersIndexes.Count;

	public IReadOnlyDictionary<MessengerID, int> DisconnectedPlayersByID => _disconnectedPlayersByID;

	public int LocalPlayerIndex { get; private set; }

	/// <summary>
	/// The first read creates the state if it is missing, but with deterministic false, so reading
	/// it never marks the player as existing deterministically.
	/// </summary>
	[Editable]
	public PlayerState LocalPlayerState
	{
		get
		{
			return _cachedLocalPlayerState ?? (_cachedLocalPlayerState = GetPlayerState(LocalPlayerIndex, false));
		}
	}

	public int LocalPlayerMoney => LocalPlayerState.Money;

	public int LocalPlayerSpendableMoney => Mode.GetSpendableMoney(LocalPlayerIndex);

	[Editable]
	public IEnumerable<PlayerState> PlayerStates => _playerStates.Values;

	/// <summary>
	/// Only states marked ExistsDeterministically: those read from a save, or requested with
	/// deterministic true, such as owners of ships in a newly switched sim. States made by local
	/// reads are left out.
	/// </summary>
	public IEnumerable<PlayerState> DetPlayerStates
	{
		get
		{
			return from ps in _playerStates.Values
				where ps.ExistsDeterministically
				select ps;
		}
	}

	[Editable]
	public GameGui Gui { get; private set; }

	/// <summary>
	/// Input sets this from Gui.Cursor each frame.
	/// </summary>
	public Cursor Cursor
	{
		get
		{
			return GetStateCursor();
		}
		set
		{
			SetStateCursor(value);
		}
	}

	public bool IsGameSavingBlocked => _gameSaveBlocks > 0;

	public bool IsMapInteractionBlocked => _mapInteractBlocks > 0;

	public GameScriptAccess ScriptAccess { get; private set; }

	public SimRoot Sim { get; private set; }

	public MapRoot Map { get; private set; }

	public MapNode CurrentMapNode { get; private set; }

	/// <summary>
	/// Each part is compared and stored on its own. A confirmed change to null empties
	/// PlayersReadyToJump; a change of the displayed part stamps DestinationChangedTime. Assigning
	/// an equal value changes nothing.
	/// </summary>
	public MPValue<MapNode> DestinationMapNode
	{
		get
		{
			return p_destMapNode;
		}
		set
		{
			if (value.Confirmed != p_destMapNode.Confirmed)
			{
				p_destMapNode.Confirmed = value.Confirmed;
				if (value.Confirmed == null)
				{
					PlayersReadyToJump.Clear();
				}
			}
			if (value.Displayed != p_destMapNode.Displayed)
			{
				p_destMapNode.Displayed = value.Displayed;
				DestinationChangedTime = App.Clock.Time;
			}
		}
	}

	public Time DestinationChangedTime { get; private set; }

	public GameSimArchive SimArchive { get; private set; }

	public static bool IsInGame => Current != null;

	/// <summary>
	/// The first GameRoot on the director's state stack, found by a LINQ scan on every read; null
	/// when no game is on the stack, which is what IsInGame tests.
	/// </summary>
	public static GameRoot Current => App.Director.States.OfType<GameRoot>().FirstOrDefault();

	public bool ShowMap
	{
		get
		{
			return p_showMap;
		}
		set
		{
			if (value != p_showMap)
			{
				p_showMap = value;
				// Remaining time of any running transition, so a reversal restarts from the same
				// point. Example with duration 1: shown at start 0, flipped at 0.3, remaining is
				// 0.7, new start is -0.4; MapDisplayFactor then reads progress 0.7, reversed to
				// 0.3, the same value as before.
				Time time = (Time)Mathx.Max((double)(_mapTransitionStartTime + Rules.MapTransitionDuration - App.Clock.Time), 0.0);
				_mapTransitionStartTime = App.Clock.Time - time;
				// Opening the map closes ship toolboxes and clears the selection before raising
				// MapShown; closing it clears the map focus before raising MapHidden.
				if (ShowMap)
				{
					Gui.ShipGui.CloseOpenToolboxes(false);
					Gui.StateSelectionManager.ClearSelected();
					this.MapShown?.Invoke(this, System.EventArgs.Empty);
				}
				else
				{
					Map.ViewController.ClearFocus(false);
					this.MapHidden?.Invoke(this, System.EventArgs.Empty);
				}
			}
		}
	}

	public float MapDisplayFactor
	{
		get
		{
			// Progress through the transition measured from _mapTransitionStartTime. The result is
			// eased: 0 means only the sim is shown and 1 means only the map is shown; Input,
			// Update and Draw treat values between as a transition.
			float progress = Mathx.InverseLerp((float)_mapTransitionStartTime, (float)(_mapTransitionStartTime + Rules.MapTransitionDuration), (float)App.Clock.Time);
			if (!ShowMap)
			{
				progress = 1f - progress;
			}
			return Mathx.EaseInOut(0f, 1f, progress);
		}
	}

	/// <summary>
	/// True during JumpToNode and while DoHumanPlayersFtlJump autosaves, so a second jump call in
	/// that window throws.
	/// </summary>
	public bool IsDoingNodeJump { get; private set; }

	public IReadOnlyList<Ship> ShipsInJumpLimbo => _shipsInJumpLimbo;

	public ThreadedTaskQueue SingleThreadTaskQueue { get; private set; }

	/// <summary>
	/// Only created in developer mode, hence the null checks where it is used.
	/// </summary>
	public GameDebugTools? DebugTools { get; private set; }

	/// <summary>
	/// Set by SaveAs and by Load(string); QuickLoad reloads it and GetLastSaveText labels it.
	/// </summary>
	public AbsolutePath LastSaveFile { get; private set; }

	public bool AllowNewGame => Mode.AllowNewGame && NetManager.AllowNewGame;

	public bool AllowLoadGame => Mode.AllowLoadGame && NetManager.AllowLoadGame;

	/// <summary>
	/// The lifecycle events below are raised from the matching override further down;
	/// SwitchingSimulation and SwitchedSimulation come from SwitchSimulation and the map events
	/// from ShowMap.
	/// </summary>
	public event EventHandler<System.EventArgs> PushingDelayed;

	public event EventHandler<System.EventArgs> PoppingDelayed;

	public event EventHandler<System.EventArgs> Pushing;

	public event EventHandler<System.EventArgs> Popping;

	public event EventHandler<System.EventArgs> ActivatingDelayed;

	public event EventHandler<System.EventArgs> DeactivatingDelayed;

	public event EventHandler<System.EventArgs> SwitchingSimulation;

	public event EventHandler<System.EventArgs> SwitchedSimulation;

	public event EventHandler<System.EventArgs> MapShown;

	public event EventHandler<System.EventArgs> MapHidden;

	/// <summary>
	/// Builds what both constructors need before Mode, Map and Sim exist: a one-thread task queue,
	/// the network manager from its factory, the sim archive, script access and the GUI, plus debug
	/// tools in developer mode.
	/// </summary>
	[MemberNotNull("SingleThreadTaskQueue")]
	[MemberNotNull("p_netManager")]
	[MemberNotNull("SimArchive")]
	[MemberNotNull("ScriptAccess")]
	[MemberNotNull("Gui")]
	private void StartInit(NetManagerFactory netManager)
	{
		if (netManager == null)
		{
			throw new ArgumentNullException("netManager");
		}
		SingleThreadTaskQueue = new ThreadedTaskQueue(1, ThreadPriority.Normal);
		NetManager = netManager(this);
		SimArchive = new GameSimArchive(this);
		ScriptAccess = new GameScriptAccess(this);
		Gui = new GameGui(this);
		if (GameApp.IsDeveloperMode)
		{
			DebugTools = new GameDebugTools(this);
		}
	}

	/// <summary>
	/// New game: the mode built from its factory creates the map and the start node,
	/// SwitchGalaxyMap sets CurrentMapNode, and only then is the sim created for that node. With
	/// Sim still null, SwitchSimulation skips the mode's switching callback.
	/// </summary>
	public GameRoot(GameModeFactory gameMode, NetManagerFactory netManager)
		: base(0.016666f)
	{
		StartInit(netManager);
		Mode = gameMode(this);
		MapNode currentNode;
		SwitchGalaxyMap(Mode.InitGalaxyMap(out currentNode), currentNode, disposeCurrent: false);
		SwitchSimulation(Mode.CreateSimRootForNode(CurrentMapNode), disposeCurrent: false);
		Mode.FinishInitNewGame();
		FinishInit(loaded: false);
	}

	/// <summary>
	/// Called by the serializer through Load(OBNode), which stores the network manager factory in
	/// the current serial operation. A nested operation then exposes this game, and later
	/// CurrentMapNode, to the objects read inside it. PlayerStates, LocalPlayerMemory, Map,
	/// CurrentMapNode, DestinationMapNode and SimArchive are optional; Stats, GameMode and Sim are
	/// read without a presence check.
	/// </summary>
	[GenericConstructor]
	protected GameRoot(GenericSerialReader reader)
		: base(0.016666f)
	{
		if (reader == null)
		{
			throw new ArgumentNullException("reader");
		}
		StartInit(SerialState.CurrentOperation.GetCustomObject<NetManagerFactory>());
		using (SerialState.BeginOperation())
		{
			SerialState.CurrentOperation.SetCustomObject(this);
			if (reader.HasValueAt("PlayerStates"))
			{
				reader.ReadContentFromPath("PlayerStates", _playerStates);
				foreach (PlayerState value in _playerStates.Values)
				{
					// Every loaded player state is marked deterministic, so DetPlayerStates and
					// the integrity hash include all of them.
					value.ExistsDeterministically = true;
				}
			}
			if (reader.HasValueAt("LocalPlayerMemory"))
			{
				LocalPlayerMemory.ReadFrom(reader.GetReaderAtPath("LocalPlayerMemory"));
			}
			Stats.ReadFrom(reader.GetReaderAtPath("Stats"));
			Mode = reader.ReadFromPath<GameModeManager>("GameMode");
			if (reader.HasValueAt("Map"))
			{
				MapRoot mapRoot = reader.ReadFromPath<MapRoot>("Map");
				MapNode newCurrentNode;
				if (reader.HasValueAt("CurrentMapNode"))
				{
					newCurrentNode = reader.ReadFromPath<MapNode>("CurrentMapNode");
				}
				else
				{
					// Saves without a current node fall back to the node nearest the origin; a map
					// with no nodes fails the load.
					MapNode mapNode = mapRoot.Nodes.GetNodeClosestTo(Vector2.Zero);
					newCurrentNode = ((mapNode != null) ? mapNode : throw new DeserializeException("Map contains no nodes."));
				}
				SwitchGalaxyMap(mapRoot, newCurrentNode, disposeCurrent: false);
				if (reader.HasValueAt("DestinationMapNode"))
				{
					MapNode destination = reader.ReadFromPath<MapNode>("DestinationMapNode");
					DestinationMapNode = new MPValue<MapNode>(destination);
				}
				else
				{
					DestinationMapNode = new MPValue<MapNode>(null);
				}
			}
			else
			{
				// Saves without a map get a fresh map from the mode, and DestinationMapNode keeps
				// its default value.
				SwitchGalaxyMap(Mode.InitGalaxyMap(out var currentNode), currentNode, disposeCurrent: false);
			}
			// Objects read inside the sim find the current map node as the operation's custom
			// object, in place of the game.
			SerialState.CurrentOperation.SetCustomObject(CurrentMapNode);
			SwitchSimulation(reader.ReadFromPath<SimRoot>("Sim"), disposeCurrent: false);
			if (reader.HasValueAt("SimArchive"))
			{
				SimArchive.ReadFrom(reader.GetReaderAtPath("SimArchive"));
			}
		}
		FinishInit(loaded: true);
	}

	/// <summary>
	/// Hands Mode.Init to the network manager, then tells the mode that the game is starting, with
	/// loaded separating a save from a new game.
	/// </summary>
	private void FinishInit(bool loaded)
	{
		NetManager.OnGameCreated(Mode.Init);
		Mode.OnGameStarting(loaded);
	}

	/// <summary>
	/// Called from PoppedDelayed. The task queue is disposed last, after the sim, map, mode and
	/// GUI.
	/// </summary>
	public void Dispose()
	{
		Sim.Dispose();
		Map.Dispose();
		Mode.Dispose();
		Gui.Dispose();
		SingleThreadTaskQueue.Dispose(true);
	}

	/// <summary>
	/// Feeds the parts in a fixed order that peers must share. A missing destination hashes a
	/// default ObjectID. The player count goes in before the players, and both use the same filter,
	/// so states that are not deterministic or have Team -5 never affect the hash.
	/// </summary>
	public void GetIntegrityHash(IntegrityHash iHash)
	{
		NetManager.LastIntegrityHash.GetIntegrityHash(iHash);
		ObjectID uniqueID = CurrentMapNode.UniqueID;
		uniqueID.GetIntegrityHash(iHash);
		MapNode? confirmed = DestinationMapNode.Confirmed;
		ObjectID value = ((confirmed != null) ? confirmed.UniqueID : default(ObjectID));
		value.GetIntegrityHash(iHash);
		Sim.GetIntegrityHash(iHash);
		Map.GetIntegrityHash(iHash);
		Mode.GetIntegrityHash(iHash);
		(from ps in _playerStates
			where ps.Value.ExistsDeterministically && ps.Value.Team != -5
			select ps).Count().GetIntegrityHash(iHash);
		foreach (var (playerIndex, playerState) in _playerStates)
		{
			if (playerState.ExistsDeterministically && playerState.Team != -5)
			{
				playerIndex.GetIntegrityHash(iHash);
				playerState.GetIntegrityHash(iHash);
			}
		}
	}

	/// <summary>
	/// SwitchSimulation binds the sim to the thread that called it. After TryLoadAsync loads on a
	/// pool thread, this moves the scene and physics threads of the sim, and the map's scene
	/// thread, to the given thread.
	/// </summary>
	public void SetMainThread(Thread thread)
	{
		if (thread == null)
		{
			throw new ArgumentNullException("thread");
		}
		Sim.SceneThread = thread;
		Sim.PhysicsWorld.PhysicsThread = thread;
		Map.SceneThread = thread;
	}

	/// <summary>
	/// Rejects sims made for another game. The old sim is muted and only disposed when
	/// disposeCurrent is set. CurrentMapNode is taken from the new sim, overriding what
	/// SwitchGalaxyMap set. Each ship's owner gets a player state marked deterministic.
	/// </summary>
	[MemberNotNull("Sim")]
	public void SwitchSimulation(SimRoot newSim, bool disposeCurrent)
	{
		if (newSim == null)
		{
			throw new ArgumentNullException("newSim");
		}
		if (newSim.Game != this)
		{
			throw new ArgumentException("The specified SimRoot was not created for this GameRoot.", "newSim");
		}
		newSim.SceneThread = Thread.CurrentThread;
		newSim.PhysicsWorld.PhysicsThread = Thread.CurrentThread;
		this.SwitchingSimulation?.Invoke(this, System.EventArgs.Empty);
		if (Sim != null)
		{
			Mode.OnSwitchingSimulation();
			Sim.DefaultAudioGroup.Volume = 0f;
			if (disposeCurrent)
			{
				Sim.Dispose();
			}
		}
		Sim = newSim;
		CurrentMapNode = newSim.MapNode;
		foreach (Ship ship in newSim.Ships)
		{
			GetPlayerState(ship.Metadata.PlayerIndex, deterministic: true);
		}
		Mode.OnSwitchedSimulation();
		this.SwitchedSimulation?.Invoke(this, System.EventArgs.Empty);
	}

	/// <summary>
	/// Only replaces the map and the current node; no events are raised and the sim is left alone.
	/// </summary>
	[MemberNotNull("Map", "CurrentMapNode")]
	public void SwitchGalaxyMap(MapRoot newMap, MapNode newCurrentNode, bool disposeCurrent)
	{
		if (newMap == null)
		{
			throw new ArgumentNullException("newMap");
		}
		if (newMap.Game != this)
		{
			throw new ArgumentException("The specified galaxy map was not created for this GameRoot.", "newMap");
		}
		if (Map != null && disposeCurrent)
		{
			Map.Dispose();
		}
		Map = newMap;
		CurrentMapNode = newCurrentNode;
	}

	/// <summary>
	/// Throws without a confirmed destination or during a jump, and returns quietly while saving is
	/// blocked or when the fuel check fails. Only human-significant ships that are ready take part.
	/// Fuel is subtracted only after the network manager signals JumpingReadyToJump. The
	/// destination is cleared, which also empties PlayersReadyToJump, only after the
	/// JumpingClearDestination signal.
	/// </summary>
	public async void DoHumanPlayersFtlJump()
	{
		if (DestinationMapNode.Confirmed == null)
		{
			throw new InvalidOperationException("Cannot do warp when no destination is set.");
		}
		if (IsDoingNodeJump)
		{
			throw new InvalidOperationException("Already doing an FTL jump.");
		}
		if (IsGameSavingBlocked)
		{
			return;
		}
		List<Ship> list = new List<Ship>(from s in Sim.Ships.HumanPlayerSignificantShips
			where s.Ftl.IsReadyToJump
			select s);
		using TempDictionary<Ship, int> fuelCosts = TempDictionary<Ship, int>.Alloc();
		// Fills fuelCosts with the cost for each ship and reports whether the group can reach the
		// confirmed destination.
		Map.GetTotalFtlJumpFuelCost(list, DestinationMapNode.Confirmed, out var canJump, out var fuelFactor, fuelCosts);
		if (!canJump)
		{
			return;
		}
		Logger.Log("Starting human players FTL jump...");
		if (Settings.FtlAutoSave)
		{
			// Set during the autosave as well, so another call made while the save dialog is open
			// throws at the IsDoingNodeJump check.
			IsDoingNodeJump = true;
			if (Mode.AllowSaveGame)
			{
				await AutoSave();
			}
			IsDoingNodeJump = false;
		}
		await NetManager.UntilSignalled(MPSignals.JumpingReadyToJump);
		foreach (var (ship, fuelCost) in (Dictionary<Ship, int>)fuelCosts)
		{
			ship.Ftl.SubtractFuel(fuelCost);
		}
		await JumpToNode(DestinationMapNode.Confirmed, doFtlAnimation: true, list);
		await NetManager.UntilSignalled(MPSignals.JumpingClearDestination);
		DestinationMapNode = new MPValue<MapNode>(null);
		GameStats stats = Stats;
		int numFtlJumps = stats.NumFtlJumps;
		// The jump counter is incremented only after the jump and both signals have completed.
		stats.NumFtlJumps = numFtlJumps + 1;
	}

	/// <summary>
	/// Moves the game to another map node. The given ships leave the current sim (after their FTL
	/// jump-out animation when doFtlAnimation is set) and wait in jump limbo, the current sim goes
	/// to the archive, and the destination's archived sim is loaded, or a new one is created. The
	/// ships then jump in there. Jumping to the current node only returns from the map.
	/// </summary>
	public async Task JumpToNode(MapNode destination, bool doFtlAnimation, List<Ship>? ships = null)
	{
		if (destination == null)
		{
			throw new ArgumentNullException("destination");
		}
		// The map closes even when the destination is the current node and nothing else happens.
		ShowMap = false;
		if (destination == CurrentMapNode)
		{
			return;
		}
		// The finally block resets the flag even when the jump throws partway through.
		IsDoingNodeJump = true;
		try
		{
			// Saving and map input stay blocked across the awaited jump-out animation and until
			// the new sim holds the ships.
			using (BlockGameSaving())
			using (BlockMapInteraction())
			{
				MapNode fromNode = CurrentMapNode;
				// The one direction used for the jump-out animation, the placement in the new sim
				// and the jump-in animation.
				Direction jumpDir = fromNode.Location.DirectionTo(destination.Location);
				// The node before the destination on the route: the ships come out of the destination's gate to it.
				MapNode? lastNode = Map.Nodes.GetLastNodeInPathTo(destination, true);
				if (ships != null && ships.Count > 0)
				{
					foreach (Ship ship in ships)
					{
						ship.OnBeforeFtlJump();
					}
					if (doFtlAnimation)
					{
						await Task.WhenAll(ships.Select((Ship s) => s.Renderer.AnimateFtlJumpOut(jumpDir)));
					}
					foreach (Ship ship in ships)
					{
						// Ships lost during the animation stay behind.
						if (ship.Root == Sim)
						{
							// Commands, targets and jobs refer to the sim being left.
							ship.DoPreStasisActions();
							Sim.Ships.Remove(ship, dispose: false, handleLostShip: false);
							_shipsInJumpLimbo.Add(ship);
						}
					}
				}
				// The left sim is stored under its node before the switch disposes it; a later
				// jump back finds it with ContainsSim.
				SimArchive.SaveSim(fromNode, Sim);
				// deleteSaved removes the archived copy, so one node never has both a live and an
				// archived sim.
				SimRoot newSim = SimArchive.ContainsSim(destination) ? SimArchive.LoadSim(destination, deleteSaved: true) : Mode.CreateSimRootForNode(destination);
				SwitchSimulation(newSim, disposeCurrent: true);
				Gui.ShowAreaName(destination.Name);
				if (_shipsInJumpLimbo.Count > 0)
				{
					// The gate in the new sim that leads back to lastNode, or null without a route
					// or a matching gate. The cast to a nullable type makes FirstOrDefault return
					// null instead of a default struct when no gate matches.
					MetaFtlGate? gate = lastNode == null ? null : FtlGate.GetGates(Sim).Where(g => g.DestinationNode == lastNode).Cast<MetaFtlGate?>().FirstOrDefault();
					Dictionary<Ship, Vector2> shipCenters = new Dictionary<Ship, Vector2>();
					Sim.GetFtlJumpInLocations(_shipsInJumpLimbo, gate, jumpDir, shipCenters);
					foreach (Ship ship in _shipsInJumpLimbo)
					{
						// Moves each ship by the gap between its target center and its current
						// center, keeping the offset between its location and its center.
						ship.WorldLocation += shipCenters[ship] - ship.WorldCenter;
						Sim.Ships.Add(ship, giveDefaultCommand: true);
						if (doFtlAnimation)
						{
							// The jump-in animation is not awaited, so the method returns while
							// the ships still animate.
							_ = ship.Renderer.AnimateFtlJumpIn(jumpDir);
						}
					}
					_shipsInJumpLimbo.Clear();
				}
			}
		}
		finally
		{
			IsDoingNodeJump = false;
		}
	}

	/// <summary>
	/// Only the local player's index changes; the human player lists are left as they are.
	/// </summary>
	public void SetObserverPlayerIndex(MessengerID playerID, int playerIndex)
	{
		if (playerID == NetManager.LocalPlayerID)
		{
			LocalPlayerIndex = playerIndex;
			_cachedLocalPlayerState = null;
		}
	}

	public void SetHumanPlayerIndex(MessengerID playerID, int playerIndex)
	{
		// BinarySearch returns the complement of the insertion point for a missing value: with
		// indexes [0, 2], adding 1 gives -2, and inserting at ~(-2) = 1 gives [0, 1, 2]. An index
		// already present is not added twice.
		int searchIndex = _humanPlayersIndexes.BinarySearch(playerIndex);
		if (searchIndex < 0)
		{
			_humanPlayersIndexes.Insert(~searchIndex, playerIndex);
		}
		_humanPlayersByID[playerID] = playerIndex;
		if (playerID == NetManager.LocalPlayerID)
		{
			LocalPlayerIndex = playerIndex;
			_cachedLocalPlayerState = null;
		}
	}

	public void RemoveHumanPlayerIndex(MessengerID playerID, bool disconnected)
	{
		_humanPlayersByID.Remove(playerID, out var playerIndex);
		// The index is only dropped once no remaining ID maps to it. If the ID is unknown,
		// playerIndex is 0 and index 0 may be removed or recorded.
		if (!_humanPlayersByID.ContainsValue(playerIndex))
		{
			_humanPlayersIndexes.Remove(playerIndex);
		}
		// A disconnected ID keeps its index here, so later lookups of that ID still succeed.
		if (disconnected)
		{
			_disconnectedPlayersByID[playerID] = playerIndex;
		}
	}

	/// <summary>
	/// Looks in connected IDs first, then in disconnected IDs. An unknown ID gives -5 when
	/// allowUnknown is set and throws otherwise.
	/// </summary>
	public int GetHumanPlayerIndex(MessengerID playerID, bool allowUnknown = false)
	{
		if (!_humanPlayersByID.TryGetValue(playerID, out var value))
		{
			if (_disconnectedPlayersByID.TryGetValue(playerID, out value))
			{
				return value;
			}
			if (allowUnknown)
			{
				value = -5;
				return value;
			}
			throw new KeyNotFoundException($"No player index matching player ID {playerID}.");
		}
		return value;
	}

	public bool TryGetHumanPlayerIndex(MessengerID playerID, out int index)
	{
		if (!_humanPlayersByID.TryGetValue(playerID, out index))
		{
			return _disconnectedPlayersByID.TryGetValue(playerID, out index);
		}
		return true;
	}

	/// <summary>
	/// Creates a missing state on demand, and states are never removed here. deterministic only
	/// ever sets ExistsDeterministically to true and never clears it.
	/// </summary>
	public PlayerState GetPlayerState(int playerIndex, bool deterministic = false)
	{
		if (!_playerStates.TryGetValue(playerIndex, out var value))
		{
			value = new PlayerState(this, playerIndex);
			_playerStates.Add(playerIndex, value);
		}
		if (deterministic)
		{
			value.ExistsDeterministically = true;
		}
		return value;
	}

	/// <summary>
	/// Throws KeyNotFoundException for an ID that is neither connected nor disconnected.
	/// </summary>
	public PlayerState GetPlayerState(MessengerID playerID, bool deterministic = false)
	{
		return GetPlayerState(GetHumanPlayerIndex(playerID), deterministic);
	}

	/// <summary>
	/// Returns false without creating anything for an unknown ID; a known ID gets its state,
	/// created if needed.
	/// </summary>
	public bool TryGetPlayerState(MessengerID playerID, [MaybeNullWhen(false)] out PlayerState playerState, bool deterministic = false)
	{
		if (TryGetHumanPlayerIndex(playerID, out var index))
		{
			playerState = GetPlayerState(index, deterministic);
			return true;
		}
		playerState = null;
		return false;
	}

	/// <summary>
	/// Appends to the caller's list without clearing it, in ascending index order.
	/// </summary>
	public void GetHumanPlayerStates(List<PlayerState> states, bool deterministic)
	{
		if (states == null)
		{
			throw new ArgumentNullException("states");
		}
		foreach (int humanPlayersIndex in _humanPlayersIndexes)
		{
			states.Add(GetPlayerState(humanPlayersIndex, deterministic));
		}
	}

	/// <summary>
	/// Synchronous save. _lastSaveTime is set before writing, and File.Create replaces an existing
	/// file. LastSaveFile changes only after the write succeeds, so a failed save keeps the
	/// previous one for QuickLoad.
	/// </summary>
	public void SaveAs(string filepath)
	{
		if (filepath == null)
		{
			throw new ArgumentNullException("filepath");
		}
		if (IsGameSavingBlocked)
		{
			throw new InvalidOperationException("Game saving is currently blocked.");
		}
		if (!Mode.AllowSaveGame)
		{
			throw new InvalidOperationException("Game mode does not allow the game to be saved.");
		}
		_lastSaveTime = App.Clock.Time;
		string directoryName = Path.GetDirectoryName(filepath);
		if (directoryName != null)
		{
			Directory.CreateDirectory(directoryName);
		}
		OBNode toNode;
		using (FileStream stream = File.Create(filepath))
		{
			SaveTo(stream, out toNode);
		}
		Logger.Log("Saved game as \"" + Path.GetFileNameWithoutExtension(filepath) + "\".");
		LastSaveFile = new AbsolutePath(filepath);
	}

	/// <summary>
	/// Checks blocking and the mode's permission synchronously and throws before any state changes.
	/// The optional dialog forwards the pause and speed keys so they keep working while it is
	/// shown.
	/// </summary>
	public async Task<bool> TrySaveAsAsync(string filepath, bool showSavingDialog, bool showErrorDialog, string savingStringKey = "LoadSaveGame/Saving")
	{
		if (filepath == null)
		{
			throw new ArgumentNullException("filepath");
		}
		if (IsGameSavingBlocked)
		{
			throw new InvalidOperationException("Game saving is currently blocked.");
		}
		if (!Mode.AllowSaveGame)
		{
			throw new InvalidOperationException("Game mode does not allow the game to be saved.");
		}
		_isSavingAsync = true;
		ZeroButtonDialog zbd = null;
		Task zbdTask = null;
		if (showSavingDialog)
		{
			zbd = new ZeroButtonDialog(Strings.GetText(savingStringKey));
			zbd.BeforeFrameInput += delegate
			{
				if (Inputs.Game.PauseToggle.WasPressed)
				{
					Gui.GameSpeedBar.TogglePaused();
				}
				if (Inputs.Game.IncreaseSpeed.WasPressed)
				{
					Gui.GameSpeedBar.IncreaseSpeed();
				}
				if (Inputs.Game.DecreaseSpeed.WasPressed)
				{
					Gui.GameSpeedBar.DecreaseSpeed();
				}
				Gui.PausedLabel.SelfActive = Sim.IsPaused.Displayed;
			};
			// The dialog is pushed and 0.3 s of app clock pass before the write starts.
			zbdTask = App.Director.PushState(zbd, PopTaskMode.BeforeInputEnds);
			await App.Clock.UntilElapsed(0.3f);
		}
		string text = null;
		bool result = false;
		try
		{
			// SaveAs runs on a pool thread; any exception is logged and reported, and becomes the
			// error dialog text when showErrorDialog is set.
			await Task.Run(delegate
			{
				SaveAs(filepath);
			});
			result = true;
		}
		catch (Exception ex)
		{
			Logger.Log(ex.ToString());
			ErrorReporter.OnException(ex);
			if (showErrorDialog)
			{
				if (ex is UnauthorizedAccessException)
				{
					text = Strings.FormatText("Misc/SaveGameUnauthorizedAccess", StringTools.EscapeForXml(filepath), StringTools.EscapeForXml(ex.Message));
				}
				else
				{
					text = Strings.FormatText("Misc/SaveGameError", StringTools.EscapeForXml(filepath), StringTools.EscapeForXml(ex.Message));
				}
			}
		}
		// Pops the dialog only if it is still the top state.
		if (zbd != null && App.Director.PeekState() == zbd)
		{
			App.Director.PopState(zbd);
			await zbdTask;
		}
		// Cleared only after the dialog is gone, so AlwaysUpdate stays false for the whole save.
		_isSavingAsync = false;
		if (text != null)
		{
			await OneButtonDialog.Show(text);
		}
		// In developer recording mode with auto-load set, a successful save is at once reloaded
		// through QuickLoad.
		if (result && Settings.DevModeSPRecording && Settings.DevModeSPRecordingAutoLoad && AllowLoadGame)
		{
			QuickLoad();
		}
		return result;
	}

	/// <summary>
	/// Stream layout: the header chars, a header-info node written raw, then the game tree gzipped.
	/// force lets the write go ahead while saving is blocked.
	/// </summary>
	public void SaveTo(Stream stream, out OBNode toNode, bool force = false)
	{
		if (stream == null)
		{
			throw new ArgumentNullException("stream");
		}
		if (IsGameSavingBlocked && !force)
		{
			throw new InvalidOperationException("Game saving is currently blocked.");
		}
		stream.WriteHeader(SAVE_FILE_HEADER);
		OBNode oBNode = new OBNode();
		SaveHeaderInfo headerInfo = new SaveHeaderInfo
		{
			Mode = Mode.GetType().GetCustomAttribute<SerialDerivedTypeAttribute>(inherit: false)!.TypeName
		};
		// The thumbnail is a screenshot reduced to fit within THUMBNAIL_SIZE and stored as PNG
		// bytes in the header info.
		using (TextureData textureData = CaptureScreenShot(THUMBNAIL_SIZE))
		{
			using MemoryStream memoryStream = new MemoryStream();
			textureData.SaveTo(memoryStream, ImageFileFormat.Png);
			headerInfo.ThumbnailData = memoryStream.ToArray();
		}
		Mode.FillSaveHeaderInfo(headerInfo);
		// Mods are listed only when any gameplay mod is loaded; otherwise the field stays null.
		if (GameApp.Assets.LoadedGameplayMods.Count > 0)
		{
			headerInfo.Mods = new List<ModData>(GameApp.Assets.LoadedGameplayMods);
		}
		App.ObjectBitsSerializer.Write(oBNode, headerInfo);
		oBNode.WriteTo(stream);
		toNode = new OBNode();
		SaveTo(toNode);
		using GZipStream gZipStream = new GZipStream(stream, CompressionMode.Compress, leaveOpen: true);
		using BinaryWriter binaryWriter = new BinaryWriter(gZipStream);
		toNode.WriteTo(binaryWriter);
	}

	public void SaveTo(OBNode toNode)
	{
		if (toNode == null)
		{
			throw new ArgumentNullException("toNode");
		}
		// A Version child is written next to the game's own data; the serializer then calls
		// IGenericSerializable.WriteTo for this object.
		App.ObjectBitsSerializer.Write(toNode.GetOrMakeChild("Version"), 10);
		App.ObjectBitsSerializer.Write(toNode, this);
	}

	/// <summary>
	/// The keys must match the ones the generic constructor reads. Only the confirmed destination
	/// is saved, with its type given so that null can be written.
	/// </summary>
	void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? pt, MemberInfo? member)
	{
		writer.WriteToPath("PlayerStates", _playerStates);
		LocalPlayerMemory.WriteTo(writer.GetWriterAtPath("LocalPlayerMemory"));
		Stats.WriteTo(writer.GetWriterAtPath("Stats"));
		writer.WriteToPath("GameMode", Mode, typeof(GameModeManager));
		writer.WriteToPath("Sim", Sim, typeof(SimRoot));
		writer.WriteToPath("Map", Map, typeof(MapRoot));
		writer.WriteToPath("CurrentMapNode", CurrentMapNode);
		writer.WriteToPath("DestinationMapNode", DestinationMapNode.Confirmed, typeof(MapNode));
		SimArchive.WriteTo(writer.GetWriterAtPath("SimArchive"));
	}

	/// <summary>
	/// After the file is chosen, this waits one input phase at a time until no save block remains,
	/// then saves with both dialogs.
	/// </summary>
	public async void PromptToSave()
	{
		string filename = await LoadSaveGameDialog.Show(LoadSaveGameDialogMode.Save, false);
		if (filename == null)
		{
			return;
		}
		while (IsGameSavingBlocked)
		{
			await UntilAfterInput();
		}
		await TrySaveAsAsync(filename, showSavingDialog: true, showErrorDialog: true);
		App.Clock.ResetThisFrameElapsedTime();
	}

	/// <summary>
	/// The load goes through the network manager and not through Load directly.
	/// </summary>
	public async void PromptToLoad()
	{
		string text = await LoadSaveGameDialog.Show(LoadSaveGameDialogMode.Load, !NetManager.IsMultiplayer);
		if (text != null)
		{
			NetManager.LoadGame(text);
		}
	}

	/// <summary>
	/// When the dialog starts a new game, this game state is popped, and PoppedDelayed then
	/// disposes it.
	/// </summary>
	public void PromptNewGame()
	{
		NewGameDialog newGameDialog = new NewGameDialog(showFakeBackground: true);
		newGameDialog.StartingNewGame += delegate
		{
			App.Director.PopState(this);
		};
		App.Director.PushState(newGameDialog);
	}

	/// <summary>
	/// Meant for a using block: disposing the returned struct calls UnblockGameSaving once.
	/// </summary>
	public GameSavingUnblocker BlockGameSaving()
	{
		Interlocked.Increment(ref _gameSaveBlocks);
		return new GameSavingUnblocker(this);
	}

	/// <summary>
	/// Throws at zero, so an extra unblock fails loudly and the count never goes negative.
	/// </summary>
	public void UnblockGameSaving()
	{
		if (_gameSaveBlocks == 0)
		{
			throw new InvalidOperationException("Too many calls to UnblockGameSaving.");
		}
		Interlocked.Decrement(ref _gameSaveBlocks);
	}

	/// <summary>
	/// The label comes from the folder the last save is in. Under one minute it shows seconds;
	/// otherwise whole minutes, cut by the int cast, so 2.5 minutes shows as 2.
	/// </summary>
	public string GetLastSaveText()
	{
		if ((FilePath)LastSaveFile != null && File.Exists((FilePath)LastSaveFile))
		{
			string text;
			if (((FilePath)LastSaveFile).IsSubPathOf((FilePath)Paths.AutoSavesFolder))
			{
				text = Strings.GetText("LoadSaveGame/AutoSave");
			}
			else if (((FilePath)LastSaveFile).IsSubPathOf((FilePath)Paths.QuickSavesFolder))
			{
				text = Strings.GetText("LoadSaveGame/QuickSave");
			}
			else
			{
				text = Strings.GetText("LoadSaveGame/ManualSave");
			}
			Time time = App.Clock.Time - _lastSaveTime;
			if (time.Minutes >= 1.0)
			{
				return Strings.FormatText("GameMenu/LastSaveMinutesFmt", (int)time.Minutes, text);
			}
			return Strings.FormatText("GameMenu/LastSaveSecondsFmt", (int)time.Seconds, text);
		}
		return Strings.GetText("GameMenu/LastSaveNever");
	}

	/// <summary>
	/// The map button and the map view controller are switched off only by the first block; later
	/// blocks just count.
	/// </summary>
	public MapInteractionUnblocker BlockMapInteraction()
	{
		if (_mapInteractBlocks == 0)
		{
			Gui.ToggleMapButton.SelfInputActive = false;
			Map.ViewController.SelfActive = false;
		}
		_mapInteractBlocks++;
		return new MapInteractionUnblocker(this);
	}

	/// <summary>
	/// Input comes back only when the last block is released.
	/// </summary>
	public void UnblockMapInteraction()
	{
		if (_mapInteractBlocks == 0)
		{
			throw new InvalidOperationException("Too many calls to UnblockMapInteraction.");
		}
		_mapInteractBlocks--;
		if (_mapInteractBlocks == 0)
		{
			Gui.ToggleMapButton.SelfInputActive = true;
			Map.ViewController.SelfActive = true;
		}
	}

	/// <summary>
	/// Saves with a timestamped name, then prunes the folder and keeps at least one file even when
	/// the setting is 0 or less. Pruning runs whether or not the save worked; its errors are logged
	/// and reported without stopping the method.
	/// </summary>
	public async Task AutoSave()
	{
		string text = $"Auto-Save {DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
		string filepath = (FilePath)(Paths.AutoSavesFolder / (text + ".savedgame"));
		await TrySaveAsAsync(filepath, showSavingDialog: true, showErrorDialog: true, "LoadSaveGame/AutoSaving");
		try
		{
			GameApp.RemoveOldFiles((FilePath)Paths.AutoSavesFolder, ".savedgame", Mathx.Max(Settings.AutoSavesToKeep, 1));
		}
		catch (Exception exception)
		{
			Logger.Log("Attempted to save to: " + filepath);
			ErrorReporter.OnException(exception);
		}
		App.Clock.ResetThisFrameElapsedTime();
	}

	/// <summary>
	/// The quick-save folder gets the same treatment as AutoSave, with its own keep count.
	/// </summary>
	public async void QuickSave()
	{
		string text = $"Quick-Save {DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
		string filepath = (FilePath)(Paths.QuickSavesFolder / (text + ".savedgame"));
		await TrySaveAsAsync(filepath, showSavingDialog: true, showErrorDialog: true, "LoadSaveGame/QuickSaving");
		try
		{
			GameApp.RemoveOldFiles((FilePath)Paths.QuickSavesFolder, ".savedgame", Mathx.Max(Settings.QuickSavesToKeep, 1));
		}
		catch (Exception exception)
		{
			Logger.Log("Attempted to save to: " + filepath);
			ErrorReporter.OnException(exception);
		}
		App.Clock.ResetThisFrameElapsedTime();
	}

	/// <summary>
	/// Does nothing when there has been no save or load yet.
	/// </summary>
	public void QuickLoad()
	{
		if (!string.IsNullOrEmpty((FilePath)LastSaveFile))
		{
			NetManager.LoadGame((FilePath)LastSaveFile);
		}
	}

	/// <summary>
	/// Only the simulation takes over state from the other game.
	/// </summary>
	public void OnResyncedFrom(GameRoot fromGame)
	{
		if (fromGame == null)
		{
			throw new ArgumentNullException("fromGame");
		}
		Sim.OnResyncedFrom(fromGame.Sim);
	}

	protected override string GetDebugText(Func<string?> getParentDebugText)
	{
		using TempStringBuilder tempStringBuilder = TempStringBuilder.Alloc(out var sb);
		sb.AppendLine("Tick: " + Sim.Tick.ToString());
		sb.Append(NetManager.GetDebugText());
		return sb.ToString();
	}

	/// <summary>
	/// Drawing runs on the main thread through the director, and the calling thread spins with
	/// Sleep(0) until the result is set. With maxSize, an image wider than 160:90 keeps the full
	/// width, so 1920x1080 becomes 160x90; a narrower one keeps the height, so 1280x1024 (aspect
	/// 1.25) becomes 112x90, cropped.
	/// </summary>
	public TextureData CaptureScreenShot(IntVector2? maxSize = null)
	{
		TextureData ret = null;
		App.Director.ExecuteOnMainThread(delegate
		{
			using (App.Graphics.BeginDraw())
			{
				using (App.Graphics.PushViewport())
				{
					using RenderTarget rt = App.Graphics.CreateFullViewportRenderTarget(1f, true, 1);
					using (App.Graphics.PushRenderTarget(rt))
					{
						Draw(null);
						ret = rt.ToData();
					}
				}
			}
		});
		while (ret == null)
		{
			Thread.Sleep(0);
		}
		if (maxSize.HasValue)
		{
			float aspect = (float)ret.PixelSize.X / (float)ret.PixelSize.Y;
			float thumbnailAspect = (float)THUMBNAIL_SIZE.X / (float)THUMBNAIL_SIZE.Y;
			IntVector2 size = ((!(aspect >= thumbnailAspect)) ? new IntVector2((int)((float)maxSize.Value.Y * aspect), maxSize.Value.Y) : new IntVector2(maxSize.Value.X, (int)((float)maxSize.Value.X / aspect)));
			ret.Resize(size, ResizeMode.Crop);
		}
		return ret;
	}

	/// <summary>
	/// Creates the player state if needed, without marking it deterministic.
	/// </summary>
	public int GetTeamFromPlayerIndex(int playerIndex)
	{
		return GetPlayerState(playerIndex, false).Team;
	}

	/// <summary>
	/// The file path is pushed on the data stack for the whole load. LastSaveFile is set so that
	/// QuickLoad reloads this file.
	/// </summary>
	public static GameRoot Load(string filepath, NetManagerFactory netManager, bool paused = false)
	{
		using DataStack.StackFramePopper stackFramePopper = DataStack.PushStackFrame(new AbsolutePath(filepath));
		string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filepath);
		using FileStream stream = new FileStream(filepath, FileMode.Open, FileAccess.Read);
		GameRoot gameRoot = Load(stream, netManager, paused);
		gameRoot.LastSaveFile = new AbsolutePath(filepath);
		Logger.Log("Loaded game named '" + fileNameWithoutExtension + "'.");
		return gameRoot;
	}

	/// <summary>
	/// A current-format file has its header-info node read and discarded; an old-format file has
	/// none. Any other header fails as an incompatible version. The rest is decompressed into
	/// memory before parsing.
	/// </summary>
	public static GameRoot Load(Stream stream, NetManagerFactory netManager, bool paused = false)
	{
		if (stream.CheckHeader(SAVE_FILE_HEADER))
		{
			_ = new OBNode(stream, recycleNodes: false);
		}
		else if (!stream.CheckHeader(SAVE_FILE_HEADER_OLD))
		{
			throw new IncompatibleSavedGameVersionException();
		}
		using MemoryStream stream2 = stream.DecompressGzip();
		OBNode node = new OBNode(stream2, recycleNodes: false);
		return Load(node, netManager, paused);
	}

	/// <summary>
	/// Never throws: any error returns whatever was filled so far, and old or unknown files give an
	/// empty result. Fields the content read left null are read again from the node's Mode and
	/// Thumbnail keys.
	/// </summary>
	public static SaveHeaderInfo GetHeaderInfo(string filepath)
	{
		SaveHeaderInfo saveHeaderInfo = new SaveHeaderInfo();
		try
		{
			using FileStream stream = new FileStream(filepath, FileMode.Open, FileAccess.Read);
			if (stream.CheckHeader(SAVE_FILE_HEADER))
			{
				OBNode node = new OBNode(stream, recycleNodes: false);
				App.ObjectBitsSerializer.ReadContent(node, saveHeaderInfo);
				if (saveHeaderInfo.Mode == null)
				{
					saveHeaderInfo.Mode = App.ObjectBitsSerializer.ReadOptionalFromPath<string>(node, "Mode");
				}
				if (saveHeaderInfo.ThumbnailData == null)
				{
					saveHeaderInfo.ThumbnailData = App.ObjectBitsSerializer.ReadOptionalFromPath<byte[]>(node, "Thumbnail");
				}
			}
		}
		catch
		{
		}
		return saveHeaderInfo;
	}

	/// <summary>
	/// The node is upgraded in place before reading. The factory goes into the serial operation,
	/// where the generic constructor picks it up. paused sets the multiplayer pause flag, pauses
	/// the sim clock and sets its scale to 0.
	/// </summary>
	public static GameRoot Load(OBNode node, NetManagerFactory netManager, bool paused = false)
	{
		if (netManager == null)
		{
			throw new ArgumentNullException("netManager");
		}
		SavedGameUpgrader.Upgrade(node);
		using (SerialState.BeginOperation())
		{
			SerialState.CurrentOperation.SetCustomObject(netManager);
			GameRoot result = App.ObjectBitsSerializer.Read<GameRoot>(node);
			if (paused)
			{
				result.Sim.IsPaused = new MPValue<bool>(true);
				result.Sim.Clock.Paused = true;
				result.Sim.Clock.ScaleFactor = 0f;
			}
			return result;
		}
	}

	/// <summary>
	/// Returns null on any failure; the error dialog, when shown, is not awaited.
	/// </summary>
	public static GameRoot? TryLoad(string filepath, NetManagerFactory netManager, bool showErrorDialog = true, bool paused = false)
	{
		GameRoot gameRoot = null;
		try
		{
			gameRoot = Load(filepath, netManager, paused);
		}
		catch (Exception ex)
		{
			Logger.Log(ex.ToString());
			if (showErrorDialog)
			{
				OneButtonDialog.Show(Strings.FormatText("Misc/LoadGameError", StringTools.EscapeForXml(ex.GetBaseException().Message)));
			}
		}
		return gameRoot;
	}

	/// <summary>
	/// The load runs on a pool thread, so the result is bound back to the calling thread with
	/// SetMainThread. The loading dialog is popped whether or not the load worked, before any error
	/// dialog appears.
	/// </summary>
	public static async Task<GameRoot?> TryLoadAsync(string filepath, NetManagerFactory netManager, bool showLoadingDialog = true, bool showErrorDialog = true, bool paused = false)
	{
		ZeroButtonDialog zbd = null;
		Task zbdTask = null;
		if (showLoadingDialog)
		{
			zbd = new ZeroButtonDialog(Strings.GetText("LoadSaveGame/Loading"));
			zbdTask = App.Director.PushState(zbd);
			await App.Clock.UntilElapsed(0.3f);
		}
		GameRoot ret = null;
		string text = null;
		try
		{
			ret = await Task.Run(() => Load(filepath, netManager, paused));
			ret.SetMainThread(Thread.CurrentThread);
		}
		catch (Exception ex)
		{
			Logger.Log(ex.ToString());
			if (showErrorDialog)
			{
				text = Strings.FormatText("Misc/LoadGameError", StringTools.EscapeForXml(ex.GetBaseException().Message));
			}
		}
		if (zbd != null)
		{
			App.Director.PopState(zbd);
			await zbdTask;
		}
		if (text != null)
		{
			await OneButtonDialog.Show(text);
		}
		return ret;
	}

	/// <summary>
	/// Scans the saved, auto and quick folders that exist and returns the file with the latest
	/// write time, or null when none is found.
	/// </summary>
	public static string? GetLastSavedGame()
	{
		List<string> list = new List<string>();
		if (Directory.Exists((FilePath)Paths.SavedGamesFolder))
		{
			list.AddRange(Directory.GetFiles((FilePath)Paths.SavedGamesFolder, "*.savedgame"));
		}
		if (Directory.Exists((FilePath)Paths.AutoSavesFolder))
		{
			list.AddRange(Directory.GetFiles((FilePath)Paths.AutoSavesFolder, "*.savedgame"));
		}
		if (Directory.Exists((FilePath)Paths.QuickSavesFolder))
		{
			list.AddRange(Directory.GetFiles((FilePath)Paths.QuickSavesFolder, "*.savedgame"));
		}
		string text = null;
		DateTime dateTime = DateTime.MinValue;
		foreach (string item in list)
		{
			DateTime lastWriteTime = File.GetLastWriteTime(item);
			if (lastWriteTime > dateTime)
			{
				text = item;
				dateTime = lastWriteTime;
			}
		}
		return text;
	}

	/// <summary>
	/// Drops the folder and a case-insensitive .savedgame ending: "Saves/Run 1.SAVEDGAME" gives
	/// "Run 1"; other names keep their extension.
	/// </summary>
	public static string GetNameFromFilename(string filename)
	{
		filename = Path.GetFileName(filename);
		if (filename.EndsWith(".savedgame", StringComparison.OrdinalIgnoreCase))
		{
			return filename.Substring(0, filename.Length - ".savedgame".Length);
		}
		return filename;
	}

	protected override void PushedDelayed()
	{
		this.PushingDelayed?.Invoke(this, System.EventArgs.Empty);
		// Autosave timing starts from the push, not from the last save of a loaded file.
		_lastSaveTime = App.Clock.Time;
		App.Director.InputEnded += OnAfterAppInput;
		Logger.Log("Game pushed onto stack.");
		Logger.Log("Game mode is: " + Mode.GetType().Name);
	}

	protected override void PoppedDelayed()
	{
		Logger.Log("Game popped off stack.");
		App.Director.InputEnded -= OnAfterAppInput;
		this.PoppingDelayed?.Invoke(this, System.EventArgs.Empty);
		// Unsubscribes from InputEnded before disposing, so NetManager.Update is not called on a
		// disposed game.
		Dispose();
		App.Director.QueueGC();
	}

	protected override void Pushed()
	{
		this.Pushing?.Invoke(this, System.EventArgs.Empty);
	}

	protected override void Popped()
	{
		this.Popping?.Invoke(this, System.EventArgs.Empty);
	}

	/// <summary>
	/// Subscribes to window loss and game-overlay activation; DeactivatedDelayed removes the same
	/// handlers and pauses sim audio.
	/// </summary>
	protected override void ActivatedDelayed()
	{
		App.Window.Deactivated += OnWindowDeactivated;
		Steam.RegisterGameOverlayActivated(OnGameOverlayActivated);
		this.ActivatingDelayed?.Invoke(this, System.EventArgs.Empty);
		Sim.DefaultAudioGroup.ResumeAll();
		Gui.OnActivated();
	}

	protected override void DeactivatedDelayed()
	{
		Sim.DefaultAudioGroup.PauseAll();
		App.Window.Deactivated -= OnWindowDeactivated;
		Steam.UnregisterGameOverlayActivated(OnGameOverlayActivated);
		this.DeactivatingDelayed?.Invoke(this, System.EventArgs.Empty);
		Gui.OnDeactivated();
	}

	/// <summary>
	/// The GUI takes input first, and Gui.Reacted is passed negated so the map and the sim ignore
	/// input the GUI used. During a transition neither the map nor the sim gets input; the mode
	/// always does.
	/// </summary>
	protected override void Input(Action? inputParent)
	{
		Gui.Input();
		Cursor = Gui.Cursor;
		float mapDisplayFactor = MapDisplayFactor;
		if (mapDisplayFactor >= 1f)
		{
			Map.Input(!Gui.Reacted);
		}
		else if (mapDisplayFactor <= 0f)
		{
			Sim.Input(!Gui.Reacted);
		}
		Mode.Input();
		Gui.InputSelectionState();
		Gui.UpdateIndicators();
	}

	private void OnAfterAppInput(object? sender, System.EventArgs e)
	{
		// Runs after input of all states each frame, so the network manager sees the inputs
		// gathered this frame.
		NetManager.Update();
	}

	protected override void Update(Action? updateParent)
	{
		// Read once, so every tick in this frame uses the same factor.
		float mapDisplayFactor = MapDisplayFactor;
		// The loop runs at least once and repeats while AdvanceNetworkTime reports more time to
		// catch up; inputTick marks the passes where input ticks fire.
		NetManager.AdvanceNetworkTime(out var inputTick);
		do
		{
			if (mapDisplayFactor > 0f)
			{
				Map.Update();
			}
			if (inputTick)
			{
				Mode.OnInputTick(NetManager.InputTickInterval);
			}
			// The sim runs unless it is frozen and the map fully covers it. With the map fully
			// shown it still runs when auto-pause is not allowed, or during a node jump holding
			// more than one save block.
			if (!_isSimFrozen && (mapDisplayFactor < 1f || !NetManager.AllowAutoPause || (IsDoingNodeJump && _gameSaveBlocks > 1)))
			{
				if (inputTick)
				{
					Sim.OnInputTick(NetManager.InputTickInterval);
				}
				Sim.Update();
			}
			Mode.Update();
		}
		while (NetManager.AdvanceNetworkTime(out inputTick));
		// Autosave is only considered while the sim is fully visible.
		if (mapDisplayFactor <= 0f)
		{
			HandleAutoSave();
		}
	}

	protected override void Draw(Action? drawParent)
	{
		float mapDisplayFactor = MapDisplayFactor;
		// The factor is squared before zoom interpolation; at display factor 0.5 the zoom is a
		// quarter of the way to its transition value.
		float factor = mapDisplayFactor.Squared();
		if (mapDisplayFactor < 1f)
		{
			// The sim zoom moves from 1 toward MapTransitionSimZoomFactor divided by the camera's
			// scale as the map appears; the sim is skipped once the map covers it fully.
			Sim.Draw(!Gui.Reacted, Mathx.Lerp(1f, Rules.MapTransitionSimZoomFactor / Sim.Camera.UniformScale, factor));
			DebugTools?.DrawSimulationOverlays();
		}
		else
		{
			Sim.Camera.ViewController.UpdateZoomSound();
		}
		if (mapDisplayFactor >= 1f)
		{
			Map.Draw(!Gui.Reacted);
		}
		else if (mapDisplayFactor > 0f)
		{
			// During a transition the map is drawn into a cached full-viewport target and then
			// drawn over the sim as a quad through a Y-flipped transform, with alpha equal to the
			// display factor, so it fades in.
			RenderTarget renderTarget = RenderTargetCache.AllocFullViewport();
			using (App.Graphics.PushRenderTarget(renderTarget))
			{
				Map.Draw(!Gui.Reacted, Mathx.Lerp(Rules.MapTransitionMapZoomFactor / Map.Camera.Node.UniformScale, 1f, factor));
			}
			using (App.Graphics.PushTransform(Matrix.Scaling(1f, -1f, 1f)))
			{
				App.Graphics.SetToMaterial(renderTarget);
				Quad quad = new Quad(new Rect(-1f, -1f, 2f, 2f), new Color(1f, 1f, 1f, mapDisplayFactor));
				App.Graphics.Draw(ref quad);
			}
			RenderTargetCache.Release(renderTarget);
		}
		else
		{
			Map.ViewController.UpdateZoomSound();
		}
		// Cleared before the GUI and mode draw on top.
		App.Graphics.Clear(null, 1f, 0);
		Gui.Draw();
		Mode.Draw();
	}

	private void OnWindowDeactivated(object? sender, System.EventArgs e)
	{
		// Pauses by queueing an MPSetPausedInput through the network manager, and only when the
		// setting is on and the network manager allows auto-pause and is not set to always update.
		if (Settings.AutoPauseOnLostFocus && !NetManager.AlwaysUpdate && NetManager.AllowAutoPause)
		{
			NetManager.EnqueueInput(new MPSetPausedInput(true));
		}
	}

	private void OnGameOverlayActivated(bool active)
	{
		// Only the overlay opening pauses; closing it does nothing.
		if (active)
		{
			OnWindowDeactivated(null, null);
		}
	}

	/// <summary>
	/// When autosave is off or this peer is not the host, the save time keeps moving forward, so
	/// turning autosave on later waits a full interval. Saving also needs the interval passed, no
	/// block, mode permission, no replay, and this game on top of the stack.
	/// </summary>
	private async void HandleAutoSave()
	{
		if (!Settings.AutoSave || !NetManager.IsHost)
		{
			_lastSaveTime = App.Clock.Time;
		}
		else if (!(App.Clock.Time <= _lastSaveTime + Settings.AutoSaveInterval) && !IsGameSavingBlocked && Mode.AllowSaveGame && !NetManager.IsViewingReplay && !(App.Director.PeekState() != this))
		{
			// The saving dialog pushed by TrySaveAsAsync leaves this game off the top of the
			// stack, so calls in the following frames do not start a second save.
			await AutoSave();
		}
	}

	protected override bool AlwaysUpdate()
	{
		// Returns false while an async save runs, whatever the network manager says.
		if (!_isSavingAsync)
		{
			return NetManager.AlwaysUpdate;
		}
		return false;
	}

	/// <summary>
	/// Each Dispose removes one block. Disposing a copy as well removes a second one, and the throw
	/// at zero catches one too many.
	/// </summary>
	public readonly struct GameSavingUnblocker : IDisposable
	{
		private readonly GameRoot _game;

		public GameSavingUnblocker(GameRoot game)
		{
			if (game == null)
			{
				throw new ArgumentNullException("game");
			}
			_game = game;
		}

		public void Dispose()
		{
			_game.UnblockGameSaving();
		}
	}

	/// <summary>
	/// Disposing removes one map-interaction block and re-enables the map UI when the count reaches
	/// zero.
	/// </summary>
	public readonly struct MapInteractionUnblocker : IDisposable
	{
		private readonly GameRoot _game;

		public MapInteractionUnblocker(GameRoot game)
		{
			if (game == null)
			{
				throw new ArgumentNullException("game");
			}
			_game = game;
		}

		public void Dispose()
		{
			_game.UnblockMapInteraction();
		}
	}

	/// <summary>
	/// Only members marked Serialize are written, and each may be absent, so header infos from
	/// older saves still read.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	public class SaveHeaderInfo
	{
		[Serialize(Optional = true)]
		public string? Mode;

		/// <summary>
		/// The Thumbnail alias is the same key GetHeaderInfo reads as its fallback.
		/// </summary>
		[Serialize(Alias = "Thumbnail", Optional = true)]
		public byte[]? ThumbnailData;

		[Serialize(Optional = true)]
		public int? Credits;

		[Serialize(Optional = true)]
		public int? Fame;

		[Serialize(Optional = true)]
		public Halfling.Range<int>? Tier;

		[Serialize(Optional = true)]
		public List<ModData>? Mods;
	}
}
