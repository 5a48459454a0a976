/*
 * Moves ships and nuggets that are far from every root location out of the live simulation into
 * serialized stasis spawners, and brings them back once a root comes near. The world is split into
 * square cells of StasisCellSize. On each fixed update, every root (temporary root locations and
 * Root-mode ships) marks the 3x3 block of cells around it as live and the 5x5 block as
 * preloadable. Normal ships and nuggets outside live cells are then stashed, spawners inside live
 * cells are spawned, and preloads are started or cancelled to match the preloadable cells. A
 * spawner sits in several indexes at once: by cell, by ID, preloadable by cell, preloaded, and
 * updateable. Add, remove, move and spawn must keep all of these in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Garvetix.Game;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.ObjectBits;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Halfling.Geometry.Containers2D;

namespace Garvetix.Simulation.Stasis;

internal partial class SimStasisManager : SimComponent, Nugget.ISimStasisManagerMembers {
	/// <summary>
	/// Holds a ship in stasis as gzip-compressed ObjectBits data, plus a few plain values such as
	/// name, tier, fame and allegiance that stay readable without loading the ship. Its AI stasis
	/// modules can run while the ship is stored.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[TrackMultipleReferences]
	private class SerializedStasisShip : StasisSpawner, IDisposable {
		[Serialize(Optional = true)]
		private readonly string _shipName;

		[Serialize(Optional = true)]
		private readonly int? _shipTier;

		[Serialize(Optional = true)]
		private readonly int _shipFame;

		[Serialize(Optional = true)]
		private readonly int _shipMaxFame;

		[Serialize(Optional = true)]
		private readonly int _shipAllegiance = -1;

		[Serialize(Optional = true, OverrideSerializer = typeof(NullableSerializer), OverrideDeserializer = typeof(NullableSerializer))]
		public Garvetix.Ships.AI.AIParameters? AIParameters { get; set; }

		/// <summary>
		/// The getter blocks until the background serialization started in the constructor has
		/// finished. When the value is deserialized, the setter wraps it in a completed task, so
		/// reads after loading return at once.
		/// </summary>
		[Serialize]
		public byte[] ShipData {
			get {
				return _asyncShipDataTask.Result;
			}
			private set {
				_asyncShipDataTask = Task.FromResult(value);
			}
		}

		[Serialize(Optional = true)]
		public Garvetix.Data.ID<ShipAIRules>? AI {
			get {
				return p_ai;
			}
			set {
				var nid = value;
				var oid = p_ai;
				// The AI counts as changed when exactly one of the old and new IDs is null, or
				// when both are set but differ. Null to null and equal IDs keep the current
				// modules, so setting the same rules again does not rebuild them.
				bool aChanged = true;
				if (!(nid == null ^ oid == null))
					aChanged = nid != null && nid.GetValueOrDefault() != oid.GetValueOrDefault();
				if (aChanged) {
					// Old modules are dropped before new ones are built. If the new rules have no
					// stasis modules, the list is left empty, which turns EnableFixedUpdating off.
					_stasisModules?.Clear();
					p_ai = value;
					if (p_ai is Garvetix.Data.ID<ShipAIRules> id) {
						var ai = GameApp.Rules.ShipAIs[id];
						if (ai.StasisModules.Count > 0) {
							if (_stasisModules == null)
								_stasisModules = new(ai.StasisModules.Count);
							for (int i = 0; i < ai.StasisModules.Count; i++) {
								// Modules are built from the AIParameters set at this point, so
								// AIParameters must be assigned before AI for modules to see it.
								var module = ai.StasisModules[i].CreateModule(AIParameters);
								_stasisModules.Add(module);
							}
						}
					}
				}
			}
		}

		public override string ObjectName => _shipName;

		public override int? ObjectTier => _shipTier;

		public override int ObjectFame => _shipFame;

		public override int ObjectMaxFame => _shipMaxFame;

		public override int ObjectAllegiance => _shipAllegiance;

		private Task<byte[]> _asyncShipDataTask;
		/// <summary>
		/// Holds either the live ship handed over at construction or a ship being loaded by
		/// Preload. A null value means nothing is loaded; IsPreloaded reads this field.
		/// </summary>
		private Task<Ship> _asyncSpawnTask;
		private List<AIStasisModule>? _stasisModules;
		private Garvetix.Data.ID<ShipAIRules>? p_ai;

		public sealed override bool SupportsPreloading => true;

		public sealed override bool IsPreloaded => _asyncSpawnTask != null;

		/// <summary>
		/// True only when at least one AI stasis module exists. The manager reads this when the
		/// spawner is added, to decide whether to put it in its fixed-update list.
		/// </summary>
		public override bool EnableFixedUpdating {
			get  {
				var l = _stasisModules;
				return l != null && l.Count > 0;
			}
		}

		public override bool UsePreciseSpawnRange => true;

		/// <summary>
		/// Starts out preloaded with the original ship object, so AddStasisSpawner puts a freshly
		/// stashed ship into the preloaded set. Spawning nearby can then reuse that object without
		/// deserializing it.
		/// </summary>
		public SerializedStasisShip(Ship ship, SimRoot sim) : base(ship.DetWorldCenter) {
			_asyncSpawnTask = Task.FromResult(ship);
			ReservedObjectID = ship.UniqueID;
			_shipName = ship.Metadata.PlainShipName;
			_shipAllegiance = ship.Metadata.PlayerIndex;
			if (ship.SpecialStasisHandler is StasisShipSpawner.StasisHandler handler)
				_shipTier = GameApp.Rules.BuiltinShips[handler.OriginalSpawner.ShipID].Tier;
			if (sim.Mode is CareerSimModeManager career)
				career.GetShipFameInfo(ship, out _shipFame, out _shipMaxFame);

			if (ship.AI is not null) {
				AIParameters = ship.AI.Parameters;
				AI = ship.AI.Rules.ID;
			}

			// Modules are notified last to first. The flag passed on becomes true once any module
			// returns true, and stays true for all earlier ones.
			if (_stasisModules != null) {
				bool ignoredWork = false;
				for (int i = _stasisModules.Count - 1; i >= 0; i--)
					ignoredWork = _stasisModules[i].OnEnteringStasis(ship, this, ignoredWork) || ignoredWork;
			}

			// Serialization runs on a worker thread while holding the ship's lock, which Spawn
			// also takes.
			_asyncShipDataTask = Task.Run(() => {
				lock (ship) {
					// If the ship has already been put back into a sim before this task gets the
					// lock, an empty array is stored instead of a snapshot of a live ship.
					if (ship.Sim != null)
						return Array.Empty<byte>();
					var node = new OBNode();
					App.ObjectBitsSerializer.Write(node, ship);
					using(var stream = new MemoryStream()) {
						using (var gzip = new GZipStream(stream, CompressionLevel.Fastest)) {
							node.WriteTo(gzip);
						}
						var data = stream.ToArray();
						return data;
					}
				}
			});
		}

		/// <summary>
		/// Restores each module's state from a path of its type name plus how many modules of that
		/// type came before it. For example, modules X, X, Y read X_0, X_1 and Y_0. This matches
		/// WriteTo, and a missing path leaves that module at its defaults.
		/// </summary>
		[GenericConstructor]
		protected SerializedStasisShip(GenericSerialReader reader) : base(reader) {
			if (_stasisModules != null) {
				var typesToProcessed = new Dictionary<Type, int>();
				foreach (var module in _stasisModules) {
					var type = module.GetType();
					typesToProcessed.TryGetValue(type, out var processed);
					var path = $"{type.Name}_{processed}";
					if (reader.HasValueAt(path))
						module.ReadFrom(reader.GetReaderAtPath(path));
					typesToProcessed[type] = processed + 1;
				}
			}
		}

		/// <summary>
		/// A null tier is hashed as int.MinValue, so the hash always gets an entry for the tier.
		/// </summary>
		public override void GetIntegrityHash(IntegrityHash iHash) {
			base.GetIntegrityHash(iHash);
			(_shipTier ?? int.MinValue).GetIntegrityHash(iHash);
			_shipFame.GetIntegrityHash(iHash);
			_shipMaxFame.GetIntegrityHash(iHash);
			_shipAllegiance.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// Releases whatever ship is held or being loaded, via CancelPreload.
		/// </summary>
		public void Dispose() {
			if (_asyncSpawnTask != null)
				CancelPreload();
		}

		/// <summary>
		/// Deserializes the ship on the game's single-thread task queue. IsPreloaded turns true at
		/// once, even before loading has finished.
		/// </summary>
		public sealed override void Preload(SimRoot sim) {
			_asyncSpawnTask = sim.Game.SingleThreadTaskQueue.Run(_ => LoadShip(sim));
		}

		/// <summary>
		/// The field is cleared before awaiting, so IsPreloaded is false right away. The ship is
		/// disposed once the load, or the original ship, is available.
		/// </summary>
		public async override void CancelPreload() {
			var task = _asyncSpawnTask;
			_asyncSpawnTask = null;
			(await task).Dispose();
		}

		public override void Spawn(SimRoot sim) {
			// Uses the preloaded or original ship when there is one; otherwise it deserializes the
			// ship synchronously.
			Ship ship = _asyncSpawnTask?.Result ?? LoadShip(sim);
			lock (ship) {
				_asyncSpawnTask = null;
				// The stored Direction already includes the ship's flight direction, so that
				// offset is subtracted back out here.
				ship.WorldRotation = Direction - (float)ship.FlightDirection;
				ship.WorldCenter = Location;
				sim.Ships.Add(ship);
				if (_stasisModules != null) {
					bool ignoredWork = false;
					for (int i = _stasisModules.Count - 1; i >= 0; i--)
						ignoredWork = _stasisModules[i].OnLeavingStasis(ship, this, ignoredWork) || ignoredWork;
				}
			}
		}

		/// <summary>
		/// Modules run last to first, and the first module that returns true stops the ones before
		/// it from updating this tick. The manager only calls this for spawners that had modules
		/// when they were added.
		/// </summary>
		public override void FixedUpdate(SimRoot sim) {
			for (int i = _stasisModules!.Count - 1; i >= 0; i--) {
				if (_stasisModules[i].Update(sim, this, AIParameters))
					break;
			}
		}

		/// <summary>
		/// Writes each module under the same TypeName_index paths that the reading constructor
		/// expects.
		/// </summary>
		public override void WriteTo(GenericSerialWriter writer) {
			base.WriteTo(writer);
			if (_stasisModules != null) {
				var typesToProcessed = new Dictionary<Type, int>();
				foreach (var module in _stasisModules) {
					var type = module.GetType();
					typesToProcessed.TryGetValue(type, out var processed);
					var path = $"{type.Name}_{processed}";
					module.WriteTo(writer.GetWriterAtPath(path));
					typesToProcessed[type] = processed + 1;
				}
			}
		}

		/// <summary>
		/// Gunzips ShipData and reads the ship with the sim set as the current operation's custom
		/// object, so deserialization can reach it.
		/// </summary>
		private Ship LoadShip(SimRoot sim) {
			using var compressed = new MemoryStream(ShipData);
			using var uncompressed = compressed.DecompressGzip();
			var node = new OBNode(uncompressed);
			using var _ = SerialState.BeginOperation();
			SerialState.CurrentOperation.SetCustomObject(sim);
			var ship = App.ObjectBitsSerializer.Read<Ship>(node);
			return ship;
		}
	}

	/// <summary>
	/// Holds a nugget as uncompressed ObjectBits data, serialized synchronously in the constructor.
	/// It is never preloaded in this file.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[TrackMultipleReferences]
	private class SerializedStasisNugget : StasisSpawner {
		[Serialize]
		private readonly byte[] _nuggetData;

		/// <summary>
		/// Nuggets spawn as soon as their cell is live, with no distance check against the roots.
		/// </summary>
		public override bool UsePreciseSpawnRange => false;

		public SerializedStasisNugget(Nugget n) : base(n.DetWorldLocation) {
			ReservedObjectID = n.UniqueID;
			var node = new OBNode();
			App.ObjectBitsSerializer.Write(node, n);
			using(var stream = new MemoryStream()) {
				node.WriteTo(stream);
				_nuggetData = stream.ToArray();
			}
		}

		public override void Spawn(SimRoot sim) {
			using var stream = new MemoryStream(_nuggetData);
			var node = new OBNode(stream);
			var nugget = App.ObjectBitsSerializer.Read<Nugget>(node);
			sim.Nuggets.AddNugget(nugget);
		}
	}

	public event EventHandler<StasisSpawner>? SpawnerAdded;
	public event EventHandler<StasisSpawner>? SpawnerRemoved;

	public SimRules Rules => Sim.Rules;

	/// <summary>
	/// Set while UpdateStasis removes nuggets itself. OnNuggetRemoved then skips its bookkeeping,
	/// because UpdateStasis trims the per-cell lists directly with RemoveRange.
	/// </summary>
	private bool _addingNuggetsToStasis;

	/// <summary>
	/// Root positions gathered during the most recent UpdateStasis. Every distance test in the
	/// manager reads these.
	/// </summary>
	private readonly List<Vector2> _rootLocs = new();
	/// <summary>
	/// Every spawner in stasis, grouped by cell. This is the list that WriteTo saves.
	/// </summary>
	private readonly Dictionary<IntVector2, TempList<StasisSpawner>> _stasisSpawners = new();
	private readonly Dictionary<ObjectID, StasisSpawner> _stasisSpawnersByID = new();
	/// <summary>
	/// Spawners that support preloading but are not preloaded yet, grouped by cell. A spawner is in
	/// this map or in the preloaded set, never both.
	/// </summary>
	private readonly Dictionary<IntVector2, TempList<StasisSpawner>> _preLoadableStasisSpawners = new();
	private readonly HashSet<StasisSpawner> _preloadedStasisSpawners = new();
	private readonly List<StasisSpawner> _updateableStasisSpawners = new();
	/// <summary>
	/// Sorted, so cells are visited in the same order on every run when nuggets are stashed.
	/// </summary>
	private readonly SortedDictionary<IntVector2, List<Nugget>> _nuggetsByCell = new();
	private readonly List<TemporaryPreloadPoint> _temporaryPreloadPoints = new();
	private readonly List<TemporaryRootLoc> _tempRootLocs = new();

	public StasisSpawner this[ObjectID id] => _stasisSpawnersByID.TryGetValue(id, out var result) ? result : null;

	/// <summary>
	/// The component adds itself to the sim's components and starts inactive.
	/// </summary>
	public SimStasisManager(SimRoot sim) : base(sim) {
		FixedUpdateBucket = 12;
		SelfActive = false;
		sim.Components.Add(this);
	}

	/// <summary>
	/// Flattens all cell lists into one list. Indexes other than the cell map are not saved,
	/// because ReadFrom rebuilds them.
	/// </summary>
	public void WriteTo(GenericSerialWriter writer) {
		if (writer is null)
			throw new ArgumentNullException(nameof(writer));
		var list = new List<StasisSpawner>(_stasisSpawners.Values.SelectMany(l => l));
		writer.WriteToPath("StasisSpawners", list);
	}

	/// <summary>
	/// Each loaded spawner goes through AddStasisSpawner, which rebuilds the ID, preload and update
	/// indexes and subscribes to location changes.
	/// </summary>
	public void ReadFrom(GenericSerialReader reader) {
		if (reader is null)
			throw new ArgumentNullException(nameof(reader));
		if (reader.HasValueAt("StasisSpawners")) {
			var list = reader.ReadFromPath<List<StasisSpawner>>("StasisSpawners");
			foreach (var spawner in list)
				AddStasisSpawner(spawner);
		}
	}

	public void AddStasisSpawner(StasisSpawner spawner) {
		if (spawner is null)
			throw new ArgumentNullException(nameof(spawner));
		// Draws random IDs until the ID is non-default and the sim reports it available.
		while (spawner.ReservedObjectID == default || !Sim.IsObjectIDAvailable(spawner.ReservedObjectID))
			spawner.ReservedObjectID = ObjectID.NewRandom(Sim.Rand);
		// Dictionary.Add throws if another spawner already holds the same reserved ID.
		_stasisSpawnersByID.Add(spawner.ReservedObjectID, spawner);
		var cell = GetCell(spawner.Location);
		if (!_stasisSpawners.TryGetValue(cell, out var list))
			_stasisSpawners.Add(cell, list = TempList<StasisSpawner>.Alloc());
		list.Add(spawner);
		// A spawner that is already preloaded, such as a just-stashed ship holding its original
		// object, goes straight into the preloaded set. Others wait in the preloadable map for
		// their cell.
		if (spawner.SupportsPreloading) {
			if (spawner.IsPreloaded)
				_preloadedStasisSpawners.Add(spawner);
			else {
				if (!_preLoadableStasisSpawners.TryGetValue(cell, out list))
					_preLoadableStasisSpawners.Add(cell, list = TempList<StasisSpawner>.Alloc());
				list.Add(spawner);
			}
		}
		if (spawner.EnableFixedUpdating)
			_updateableStasisSpawners.Add(spawner);
		if (spawner.Node != null)
			Sim.Children.Add(spawner.Node);
		spawner.LocationChanged += OnStasisSpawnerLocationChanged;
		SpawnerAdded?.Invoke(this, spawner);
	}

	/// <summary>
	/// Keeps a moving spawner in the lists of the cell it is now in.
	/// </summary>
	private void OnStasisSpawnerLocationChanged(StasisSpawner spawner, Vector2 oldLoc, Vector2 newLoc) {
		var oldCell = GetCell(oldLoc);
		var newCell = GetCell(newLoc);
		if (oldCell == newCell)
			return;
		// The preloadable map is only updated if the spawner was found in the main cell map,
		// supports preloading, and is not preloaded. Preloaded spawners are tracked by a set, not
		// by cell.
		if (MoveBetweenCells(_stasisSpawners) && spawner.SupportsPreloading && !_preloadedStasisSpawners.Contains(spawner))
			MoveBetweenCells(_preLoadableStasisSpawners);

		bool MoveBetweenCells(Dictionary<IntVector2, TempList<StasisSpawner>> lists) {
			if (!lists.TryGetValue(oldCell, out var oldList) || !oldList.Remove(spawner))
				return false;
			if (oldList.Count == 0) {
				lists.Remove(oldCell);
				oldList.Dispose();
			}
			if (!lists.TryGetValue(newCell, out var newList))
				lists.Add(newCell, newList = TempList<StasisSpawner>.Alloc());
			newList.Add(spawner);
			return true;
		}
	}

	/// <summary>
	/// A spawner not found in its current cell's list is ignored, and none of the other indexes are
	/// touched.
	/// </summary>
	public void RemoveStasisSpawner(StasisSpawner spawner) {
		if (spawner is null)
			throw new ArgumentNullException(nameof(spawner));
		var cell = GetCell(spawner.Location);
		if (!_stasisSpawners.TryGetValue(cell, out var list) || !list.Remove(spawner))
			return;
		if (list.Count == 0) {
			_stasisSpawners.Remove(cell);
			list.Dispose();
		}
		spawner.LocationChanged -= OnStasisSpawnerLocationChanged;
		if (spawner.EnableFixedUpdating)
			_ = _updateableStasisSpawners.Remove(spawner);
		// A preloaded spawner has its load cancelled. Otherwise it must be found in the
		// preloadable list for its cell, or the indexes are out of step and an exception is
		// thrown.
		if (spawner.SupportsPreloading) {
			if (_preloadedStasisSpawners.Remove(spawner))
				spawner.CancelPreload();
			else {
				if (!_preLoadableStasisSpawners.TryGetValue(cell, out list) || !list.Remove(spawner))
					throw new InvalidOperationException("The specified StasisSpawner supports preloading but was not in either the pre-loadable or preloaded lists.");
			}
		}
		if (spawner.ReservedObjectID != default)
			_ = _stasisSpawnersByID.Remove(spawner.ReservedObjectID);
		if (spawner.Node != null)
			_ = Sim.Children.Remove(spawner.Node);
		SpawnerRemoved?.Invoke(this, spawner);
	}

	/// <param name="point">
	/// The point in world space where bodies should be preloaded.
	/// </param>
	/// <summary>
	/// <para>
	/// Returns an <see cref="IDisposable"/> that causes bodies to be preloaded
	/// within <c><see cref="SimRules">SimRules</see>.StasisPreloadRange</c> of
	/// <paramref name="point"/>.
	/// </para>
	/// <para>
	/// Disposing the result of this method reverts the change.
	/// </para>
	/// </summary>
	public IDisposable StartPreloadingNear(Vector2 point) {
		var tempPreloadPoint = new TemporaryPreloadPoint(this, point);
		_temporaryPreloadPoints.Add(tempPreloadPoint);
		return tempPreloadPoint;
	}

	/// <param name="point">
	/// The point in world space where bodies should be forced to spawn from stasis.
	/// </param>
	/// <summary>
	/// <para>
	/// Returns an <see cref="IDisposable"/> that causes bodies to be not enter stasis
	/// within <c><see cref="SimRules">SimRules</see>.StasisLiveRange</c> of <paramref name="point"/>.
	/// This also serves the similar effect of causing bodies to be spawned when they're in this range.
	/// </para>
	/// <para>
	/// Disposing the result of this method reverts the change.
	/// </para>
	/// </summary>
	public IDisposable ForceSpawnsNear(Vector2 point) {
		var tempRootLoc = new TemporaryRootLoc(this, point);
		_tempRootLocs.Add(tempRootLoc);
		// When active, the stasis pass runs at once, so bodies near the point spawn now instead of
		// on the next fixed update.
		if (IsActive)
			UpdateStasis();
		return tempRootLoc;
	}

	public bool IsObjectIDInStasis(ObjectID id) => _stasisSpawnersByID.ContainsKey(id);

	/// <summary>
	/// Checks only the cells covered by the area's bounding rectangle, then tests each spawner's
	/// exact location against the shape. It returns at the first spawner that passes the optional
	/// condition.
	/// </summary>
	public bool DetHasSpawnersWithin<TShape>(TShape area, Predicate<StasisSpawner>? condition = null) where TShape : IBounded2D, IShapeMethods<Vector2> {
		var ar = area.BoundingRect;
		var topLeftCell = GetCell(ar.TopLeftCorner);
		var bottomRightCell = GetCell(ar.BottomRightCorner);
		for (int y = topLeftCell.Y; y <= bottomRightCell.Y; y++) {
			for (int x = topLeftCell.X; x <= bottomRightCell.X; x++) {
				var cell = new IntVector2(x, y);
				if (_stasisSpawners.TryGetValue(cell, out var list)) {
					for (int i = 0; i < list.Count; i++) {
						var spawner = list[i];
						if (area.Contains(spawner.Location)) {
							if (condition is null || condition(list[i]))
								return true;
						}
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// True when the location is at least StasisLiveRange from every root recorded by the last
	/// stasis pass.
	/// </summary>
	public bool ShouldSpawnIntoStasis(Vector2 loc) {
		var liveRangeSquared = Rules.StasisLiveRange.Squared();
		for (int i = 0; i < _rootLocs.Count; i++) {
			if (loc.DistanceSquaredTo(_rootLocs[i]) < liveRangeSquared)
				return false;
		}
		return true;
	}

	/// <summary>
	/// Existing nuggets are indexed before the events are subscribed, so every nugget present at
	/// activation is in the cell index.
	/// </summary>
	protected sealed override void OnComponentActivated() {
		foreach (var n in Sim.Nuggets)
			OnNuggetAdded(null, n);
		Sim.Nuggets.NuggetAdded += OnNuggetAdded;
		Sim.Nuggets.NuggetRemoved += OnNuggetRemoved;
	}

	protected override void OnComponentDeactivated() {
		Sim.Nuggets.NuggetAdded -= OnNuggetAdded;
		Sim.Nuggets.NuggetRemoved -= OnNuggetRemoved;
		_nuggetsByCell.Clear();
	}

	protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root) {
		UpdateStasis();
	}

	/// <summary>
	/// The order matters. Roots must be known before ships are judged, live cells before anything
	/// is spawned, and spawning comes before preloads are adjusted.
	/// </summary>
	private void UpdateStasis() {
		for (int i = 0; i < _updateableStasisSpawners.Count; i++)
			_updateableStasisSpawners[i].FixedUpdate(Sim);
		TempDictionary<IntVector2, TempList<Ship>>? shipsToStasis = null;
		using var liveCells = TempHashSet<IntVector2>.Alloc();
		using var preloadableCells = TempHashSet<IntVector2>.Alloc();
		_rootLocs.Clear();
		// Temporary roots are processed before any ship is queued, so they pass no queue to clear.
		for (int i = 0; i < _tempRootLocs.Count; i++)
			ProcessRoot(_tempRootLocs[i].WorldLoc, liveCells, shipsToStasis, preloadableCells);
		// A Normal ship is queued by cell only if its cell is not live yet. A Root ship met later
		// in this loop removes the queue for every cell it makes live, which keeps nearby ships
		// running whatever their order in the list.
		for (var i = 0; i < Sim.Ships.Count; i++) {
			var ship = Sim.Ships[i];
			var mode = Sim.Mode.GetShipStasisMode(ship);
			switch (mode) {
			case StasisMode.Exempt:
				break;
			case StasisMode.Normal:
				var shipCell = GetCell(ship);
				if (!liveCells.Contains(shipCell)) {
					shipsToStasis ??= TempDictionary<IntVector2, TempList<Ship>>.Alloc();
					if (!shipsToStasis.TryGetValue(shipCell, out var list))
						shipsToStasis.Add(shipCell, list = TempList<Ship>.Alloc());
					list.Add(ship);
				}
				break;
			case StasisMode.Root:
				ProcessRoot(ship.DetWorldCenter, liveCells, shipsToStasis, preloadableCells);
				break;
			default:
				throw new Exception("Unknown StasisMode.");
			}
		}
		// A temporary preload point adds only its own cell, not a 5x5 block.
		for (int i = 0; i < _temporaryPreloadPoints.Count; i++)
			preloadableCells.Add(GetCell(_temporaryPreloadPoints[i].WorldLoc));
		if (shipsToStasis != null) {
			foreach (var (cell, list) in shipsToStasis) {
				foreach (var ship in list) {
					// A ship can refuse stasis by returning false. An accepted ship is removed
					// without being disposed, because the new spawner keeps the object.
					if (ship.OnEnteringStasis()) {
						Sim.Ships.Remove(ship, dispose: false, handleLostShip: false);
						AddStasisSpawner(new SerializedStasisShip(ship, Sim));
					}
				}
				list.Dispose();
			}
			shipsToStasis.Dispose();
		}
		if (_nuggetsByCell.Count > 0) {
			_addingNuggetsToStasis = true;
			TempList<IntVector2>? removeCells = null;
			foreach (var (cell, nuggets) in _nuggetsByCell) {
				if (!liveCells.Contains(cell)) {
					// Stash a few at a time, so that a large area of clumped Nuggets don't cause
					// a lag spike.
					int nuggetsToStash = Mathx.Min(nuggets.Count, 100);
					// Takes up to 100 nuggets from the end of the list. For example, a cell with
					// 250 nuggets stashes indexes 150 to 249 and keeps 150. Later passes take 100
					// and then 50, after which the cell entry is dropped.
					int stasisIndex = nuggets.Count - nuggetsToStash;
					for (int i = stasisIndex; i < nuggets.Count; i++) {
						var nugget = nuggets[i];
						Sim.Nuggets.RemoveNugget(nugget);
						AddStasisSpawner(new SerializedStasisNugget(nugget));
					}
					nuggets.RemoveRange(stasisIndex, nuggetsToStash);
					if (nuggets.Count == 0)
						(removeCells ??= TempList<IntVector2>.Alloc()).Add(cell);
				}
			}
			_addingNuggetsToStasis = false;
			// Empty cells are removed after the loop, because a SortedDictionary cannot be changed
			// while it is being enumerated.
			if (removeCells is not null) {
				foreach (var rc in removeCells)
					_nuggetsByCell.Remove(rc);
				removeCells.Dispose();
			}
		}
		// Only live cells are searched for spawners to wake.
		foreach (var cell in liveCells) {
			if (_stasisSpawners.TryGetValue(cell, out var list)) {
				TempList<StasisSpawner>? toSpawn = null;
				for (int i = 0; i < list.Count; i++) {
					var spawner = list[i];
					// Precise spawners in a live cell also need to be within StasisLiveRange of a
					// root. Spawners that are not precise wake anywhere in the cell.
					if (spawner.UsePreciseSpawnRange && !ShouldSpawnIntoStasis(spawner.Location, Rules.StasisLiveRange))
						continue;
					(toSpawn ??= TempList<StasisSpawner>.Alloc()).Add(spawner);
				}
				if (toSpawn is not null) {
					// Spawners wake in ascending SpawnSortOrder, whatever order they were added
					// in.
					toSpawn.Sort((s1, s2) => s1.SpawnSortOrder.CompareTo(s2.SpawnSortOrder));
					for (int i = 0; i < toSpawn.Count; i++) {
						var spawner = toSpawn[i];
						// Each spawned spawner is taken out of the ID index, cell list, preloaded
						// set, update list and scene children, and its location handler is
						// unsubscribed.
						_ = _stasisSpawnersByID.Remove(spawner.ReservedObjectID);
						spawner.Spawn(Sim);
						list.Remove(spawner);
						_ = _preloadedStasisSpawners.Remove(spawner);
						if (spawner.EnableFixedUpdating)
							_ = _updateableStasisSpawners.Remove(spawner);
						if (spawner.Node != null)
							_ = Sim.Children.Remove(spawner.Node);
						spawner.LocationChanged -= OnStasisSpawnerLocationChanged;
						SpawnerRemoved?.Invoke(this, spawner);
					}
					toSpawn.Dispose();
					if (list.Count == 0) {
						list.Dispose();
						_ = _stasisSpawners.Remove(cell);
					}
				}
			}
			// Preloadable spawners within live range of a root were spawned just above, so they
			// are dropped from the preloadable list for this cell.
			if (_preLoadableStasisSpawners.TryGetValue(cell, out list)) {
				for (int i = list.Count - 1; i >= 0; i--) {
					var spawner = list[i];
					if (ShouldSpawnIntoStasis(spawner.Location, Rules.StasisLiveRange))
						list.RemoveAt(i);
				}
				if (list.Count == 0) {
					list.Dispose();
					_ = _preLoadableStasisSpawners.Remove(cell);
				}
			}
		}
		// Preloaded spawners whose cell is no longer preloadable cancel their load and go back
		// into the preloadable map. Removals are collected first, because the set cannot change
		// during enumeration.
		if (_preloadedStasisSpawners.Count > 0) {
			TempList<StasisSpawner>? preloadRemovals = null;
			foreach (var spawner in _preloadedStasisSpawners) {
				var cell = GetCell(spawner.Location);
				if (!preloadableCells.Contains(cell)) {
					spawner.CancelPreload();
					(preloadRemovals ??= TempList<StasisSpawner>.Alloc()).Add(spawner);
					if (!_preLoadableStasisSpawners.TryGetValue(cell, out var list))
						_preLoadableStasisSpawners.Add(cell, list = TempList<StasisSpawner>.Alloc());
					list.Add(spawner);
				}
			}
			if (preloadRemovals is not null) {
				foreach (var sp in preloadRemovals)
					_ = _preloadedStasisSpawners.Remove(sp);
				preloadRemovals.Dispose();
			}
		}
		// Within each preloadable cell, a spawner starts loading only if it is within
		// StasisPreloadRange of a root or a temporary preload point. The list is walked backwards
		// so RemoveAt does not skip entries.
		foreach (var cell in preloadableCells) {
			if (_preLoadableStasisSpawners.TryGetValue(cell, out var list)) {
				for (int i = list.Count - 1; i >= 0; i--) {
					var spawner = list[i];
					if (ShouldSpawnIntoPreload(spawner.Location)) {
						spawner.Preload(Sim);
						list.RemoveAt(i);
						_ = _preloadedStasisSpawners.Add(spawner);
					}
				}
				if (list.Count == 0) {
					list.Dispose();
					_ = _preLoadableStasisSpawners.Remove(cell);
				}
			}
		}
	}

	private void OnNuggetAdded(object? sender, Nugget n) {
		var cell = GetCell(n);
		if (!_nuggetsByCell.TryGetValue(cell, out var list))
			_nuggetsByCell.Add(cell, list = new());
		list.Add(n);
	}

	/// <summary>
	/// The cell is computed from the nugget's current location, so the entry is only found if the
	/// nugget is in the cell it was indexed under.
	/// </summary>
	private void OnNuggetRemoved(object? sender, Nugget n) {
		if (_addingNuggetsToStasis)
			return;
		var cell = GetCell(n);
		var list = _nuggetsByCell[cell];
		_ = list.Remove(n);
		if (list.Count == 0)
			_ = _nuggetsByCell.Remove(cell);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private IntVector2 GetCell(Ship ship) => GetCell(ship.DetWorldCenter);

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private IntVector2 GetCell(Nugget n) => GetCell(n.DetWorldLocation);

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private IntVector2 GetCell(Vector2 loc) {
		var cellSize = Rules.StasisCellSize;
		// Floor division sends negative coordinates to the cell below zero. For example, with a
		// cell size of 1000, the point (-1, 2500) falls in cell (-1, 2), not (0, 2).
		return new IntVector2((int)Mathx.Floor(loc.X / cellSize), (int)Mathx.Floor(loc.Y / cellSize));
	}

	/// <summary>
	/// Records the root, marks the 3x3 block around its cell as live and the 5x5 block as
	/// preloadable. For example, a root in cell (4, 7) makes x 3 to 5 and y 6 to 8 live, and x 2 to
	/// 6 and y 5 to 9 preloadable.
	/// </summary>
	private void ProcessRoot(Vector2 rootLoc, TempHashSet<IntVector2> liveCells, TempDictionary<IntVector2, TempList<Ship>>? shipsToStasis, TempHashSet<IntVector2> preloadableCells) {
		_rootLocs.Add(rootLoc);
		var rootCell = GetCell(rootLoc);
		for (int dy = -2; dy <= 2; dy++) {
			for (int dx = -2; dx <= 2; dx++) {
				var cell = new IntVector2(rootCell.X + dx, rootCell.Y + dy);
				// When a cell becomes live for the first time in this pass, any ships already
				// queued for stasis there are released from the queue.
				if (Mathx.Abs(cell.X - rootCell.X) <= 1 && Mathx.Abs(cell.Y - rootCell.Y) <= 1) {
					if (liveCells.Add(cell) && shipsToStasis != null && shipsToStasis.Remove(cell, out var removedList))
						removedList.Dispose();
				}
				preloadableCells.Add(cell);
			}
		}
	}

	/// <summary>
	/// Returns true when the location is within the given range of any root, the opposite of the
	/// public one-argument overload.
	/// </summary>
	private bool ShouldSpawnIntoStasis(Vector2 loc, float range) {
		var liveRangeSquared = range.Squared();
		for (int i = 0; i < _rootLocs.Count; i++) {
			if (loc.DistanceSquaredTo(_rootLocs[i]) < liveRangeSquared)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Uses StasisPreloadRange for both the roots and the temporary preload points.
	/// </summary>
	private bool ShouldSpawnIntoPreload(Vector2 loc) {
		var liveRangeSquared = Rules.StasisPreloadRange.Squared();
		for (int i = 0; i < _rootLocs.Count; i++) {
			if (loc.DistanceSquaredTo(_rootLocs[i]) < liveRangeSquared)
				return true;
		}
		for (int i = 0; i < _temporaryPreloadPoints.Count; i++) {
			if (loc.DistanceSquaredTo(_temporaryPreloadPoints[i].WorldLoc) < liveRangeSquared)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Handle returned by StartPreloadingNear. Its point counts for preloading until it is
	/// disposed.
	/// </summary>
	private class TemporaryPreloadPoint : IDisposable {
		private readonly SimStasisManager _stasis;
		public Vector2 WorldLoc { get; }

		public TemporaryPreloadPoint(SimStasisManager stasis, Vector2 worldLoc) {
			if (stasis is null)
				throw new ArgumentNullException(nameof(stasis));
			_stasis = stasis;
			WorldLoc = worldLoc;
		}

		/// <summary>
		/// After removal, spawners preloaded because of this point are cancelled at the next stasis
		/// pass, when their cell is no longer preloadable.
		/// </summary>
		public void Dispose() {
			_ = _stasis._temporaryPreloadPoints.Remove(this);
		}
	}

	/// <summary>
	/// Handle returned by ForceSpawnsNear. Its point acts as a root in every stasis pass until it
	/// is disposed.
	/// </summary>
	private class TemporaryRootLoc : IDisposable {
		private readonly SimStasisManager _stasis;
		public Vector2 WorldLoc { get; }

		public TemporaryRootLoc(SimStasisManager stasis, Vector2 worldLoc) {
			if (stasis is null)
				throw new ArgumentNullException(nameof(stasis));
			_stasis = stasis;
			WorldLoc = worldLoc;
		}

		/// <summary>
		/// Removing the point does not run a stasis pass, so bodies near it are stashed again at
		/// the next fixed update.
		/// </summary>
		public void Dispose() {
			_ = _stasis._tempRootLocs.Remove(this);
		}
	}
}
