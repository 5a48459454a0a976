/*
 * Holds a ship outside the simulation and turns it back into a live ship. Spawn takes the
 * preloaded or kept ship, or builds one in LoadSpawnShip, places it, adds it to the sim and
 * attaches a StasisHandler. When the ship enters stasis again, that handler moves the spawner to
 * the ship, keeps the ship in memory, as compressed bytes or as remembered resources, and returns
 * the spawner to the stasis list. AI stasis modules built from the AI rules act on entering and
 * leaving stasis and on fixed updates. Station or landmark features add scene components whose
 * state is copied to and from the ship.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Garvetix.Modes.Career;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using Halfling.ObjectBits;
using Halfling.Performance;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using DefaultSerializers = Halfling.Serialization.DefaultSerializers;

namespace Garvetix.Simulation.Stasis;

[ReflectiveSerialization(Explicit = true), SerialBaseType]
internal class StasisShipSpawner : StasisSpawner, IDisposable, ITextProvider
{
    [Serialize] public ID<BuiltinShipRules> ShipID { get; private set; }

    /// <summary>
    /// Returns the ship file used to spawn the ships.
    /// </summary>
    public ShipFile ShipFile => GameApp.Rules.BuiltinShips[ShipID].File;

    /// <summary>
    /// Reading waits for the result of the background compression task started in OnEnteringStasis,
    /// so writing this property out makes that task finish first. The task yields null when the
    /// ship went back into the sim before it ran. Assigning wraps the bytes in an already completed
    /// task.
    /// </summary>
    [Serialize(Optional = true)] public byte[]? ShipData
    {
        get => _asyncShipDataTask?.Result;
        private set => _asyncShipDataTask = value != null ? Task.FromResult(value) : null;
    }

    [Serialize(Optional = true)] public StoredResourcesMemory? ResourcesMemory { get; set; }

    [Serialize(Optional = true)] public int PlayerIndex { get; set; } = -1;
    [Serialize(Optional = true)] public bool InitToMax { get; set; } = true;
    [Serialize(Optional = true)] public bool SpawnCrew { get; set; } = true;

    [Serialize(Optional = true)]
    public ID<ShipAIRules>? AI
    {
        get => p_ai;
        set
        {
            // Assigning a different AI discards the current modules and builds one per
            // StasisModules entry of the new rules, each from the AIParameters value present at
            // this moment. Null or an AI without modules leaves the list empty or absent, which
            // turns fixed updating off.
            if (p_ai != value)
            {
                _stasisModules?.Clear();

                p_ai = value;
                if (p_ai is { } ai)
                {
                    ShipAIRules rules = GameApp.Rules.ShipAIs[ai];
                    if (rules.StasisModules.Count > 0)
                    {
                        _stasisModules ??= new List<AIStasisModule>(rules.StasisModules.Count);
                        for (int i = 0; i < rules.StasisModules.Count; ++i)
                        {
                            AIStasisModule module = rules.StasisModules[i].CreateModule(AIParameters);
                            _stasisModules.Add(module);
                        }
                    }
                }
            }
        }
    }

    [Serialize(Optional = true, OverrideSerializer = typeof(DefaultSerializers.NullableSerializer),
               OverrideDeserializer = typeof(DefaultSerializers.NullableSerializer))]
    public AIParameters? AIParameters { get; set; }

    [Serialize(Optional = true)] public SpawnedShipFeatures Features { get; private init; }
    [Serialize(Optional = true)] public ulong RandSeed { get; set; }

    [Serialize(Optional = true)] public bool RememberPhysicalState { get; set; }
    [Serialize(Optional = true)] public bool RememberResourcesAndCrew { get; set; }

    [Serialize(Optional = true)]
    public string? OverrideName
    {
        get => p_overrideName;
        // The event carries ObjectName before and after, so its values fall back to the ship
        // file's name when the override is null.
        set { if (value != p_overrideName) { string? old = ObjectName; p_overrideName = value; e_textChanged?.Invoke(this, new ValueChangedEventArgs<string?>(old, ObjectName)); } }
    }

    [Serialize(Optional = true)] public int Fame { get; set; }
    [Serialize(Optional = true)] public int MaxFame { get; set; }

    [Serialize(Optional = true)] public Range<float>? RandomHealthRange { get; set; }

    [Serialize(Optional = true)] public List<ResourceTypeLoadoutRules>? ResourceLoadout { get; set; }

    [Serialize(Optional = true)] public List<string>? Labels { get; set; }

    /// <inheritdoc/>
    public override int SpawnSortOrder
    {
        get
        {
            // Stations, operational stations and landmarks return -1, every other ship 0.
            if ((Features & SpawnedShipFeatures.Landmark) != 0 ||
                (Features & SpawnedShipFeatures.Station) != 0 ||
                (Features & SpawnedShipFeatures.OperationalStation) != 0)
                return -1;
            else
                return 0;
        }
    }

    /// <inheritdoc/>
    public override string?  ObjectName => OverrideName ?? ShipFile.ShipName;
    string ITextProvider.Text => ObjectName;
    private event EventHandler<ValueChangedEventArgs<string>>? e_textChanged;
    event EventHandler<ValueChangedEventArgs<string>>? ITextProvider.TextChanged { add => e_textChanged += value; remove => e_textChanged -= value; }

    /// <inheritdoc/>
    public override int? ObjectTier => GameApp.Rules.BuiltinShips[ShipID].Tier;
    /// <inheritdoc/>
    public override int ObjectFame => Fame;
    /// <inheritdoc/>
    public override int ObjectMaxFame => MaxFame;
    /// <inheritdoc/>
    public override int ObjectAllegiance => PlayerIndex;

    /// <inheritdoc/>
    public sealed override bool SupportsPreloading => true;
    /// <inheritdoc/>
    public sealed override bool IsPreloaded => _asyncSpawnTask != null;
    /// <inheritdoc/>
    public override bool EnableFixedUpdating => _stasisModules?.Count > 0;

    /// <inheritdoc/>
    public override SceneNode? Node => _node;
    private SceneNode? _node;

    /// <inheritdoc/>
    public override bool UsePreciseSpawnRange => true;

    /// <summary>
    /// Holds the ship for the next Spawn. Preload sets it to a pending load, and StasisHandler sets
    /// it to the live ship it keeps; IsPreloaded only tests it for non-null.
    /// </summary>
    private Task<Ship>? _asyncSpawnTask;
    private Task<byte[]>? _asyncShipDataTask;
    /// <summary>
    /// Null until an AI with modules is assigned; its Count decides EnableFixedUpdating.
    /// </summary>
    private List<AIStasisModule>? _stasisModules;
    private ID<ShipAIRules>? p_ai;
    private string? p_overrideName;

    /// <summary>
    /// CreateComponents reads Features, so it must run after Features is assigned.
    /// </summary>
    public StasisShipSpawner(SimRoot sim, ID<BuiltinShipRules> shipID, Vector2 loc, SpawnedShipFeatures features, ulong randSeed) : base(loc)
    {
        if (sim == null)
            throw new ArgumentNullException(nameof(sim));

        ShipID = shipID;
        Features = features;
        RandSeed = randSeed;
        CreateComponents(sim);
    }

    /// <summary>
    /// The base constructor reads the serialized properties first, so Features, Location and AI
    /// (and with it the modules) are in place before components are built. Each component and
    /// module then reads its saved state from the paths WriteTo uses, and an absent path leaves
    /// that object at its defaults.
    /// </summary>
    [GenericConstructor]
    protected StasisShipSpawner(GenericSerialReader reader) : base(reader)
    {
        // The sim comes from the custom object of the current serialization operation.
        SimRoot sim = SerialState.CurrentOperation.GetCustomObject<SimRoot>();

        CreateComponents(sim);

        if (Node is { } node)
        {
            foreach (SceneComponent sc in node.Components)
            {
                string name = sc.GetType().Name;
                if (reader.HasValueAt(name))
                    reader.ReadContentFromPath(name, sc);
            }
        }
        if (_stasisModules != null)
        {
            // Paths number modules per type in list order, so modules A, B, A read from A_0, B_0
            // and A_1; this must match WriteTo or saved state lands on the wrong module.
            Dictionary<Type, int> indices = new Dictionary<Type, int>();
            foreach (AIStasisModule module in _stasisModules)
            {
                Type type = module.GetType();
                indices.TryGetValue(type, out int index);
                string path = $"{type.Name}_{index}";
                if (reader.HasValueAt(path))
                    module.ReadFrom(reader.GetReaderAtPath(path));
                indices[type] = index + 1;
            }
        }
    }

    /// <summary>
    /// Station flags take precedence over Landmark when both are set; with neither, no node is made
    /// and Node stays null.
    /// </summary>
    void CreateComponents(SimRoot sim)
    {
        bool hasFtlPoint = (Features & SpawnedShipFeatures.FtlPoint) != 0;

        if ((Features & SpawnedShipFeatures.Station) != 0 ||
            (Features & SpawnedShipFeatures.OperationalStation) != 0)
        {
            BuiltinShipRules sRules = GameApp.Rules.BuiltinShips[ShipID];
            // IsOperating is true only for OperationalStation, and both kinds start undiscovered
            // when HideUntilDiscovered is set.
            _AddComponent(new StasisSpaceStation(this, this, sRules.StasisLandmarkIcons, hasFtlPoint)
            {
                IsDiscovered = ((Features & SpawnedShipFeatures.HideUntilDiscovered) == 0),
                IsOperating = ((Features & SpawnedShipFeatures.OperationalStation) != 0),
            });
        }
        else if ((Features & SpawnedShipFeatures.Landmark) != 0)
        {
            BuiltinShipRules lRules = GameApp.Rules.BuiltinShips[ShipID];
            _AddComponent(new StasisLandmark(this, this, lRules.StasisLandmarkIcons, hasFtlPoint)
            {
                IsDiscovered = ((Features & SpawnedShipFeatures.HideUntilDiscovered) == 0),
            });
        }

        [MemberNotNull(nameof(_node))]
        void _AddComponent(SceneComponent sc)
        {
            // The node is made lazily at the spawner's current location and direction; afterwards
            // the base Location and Direction setters keep it in step.
            if (_node == null)
            {
                _node = new SceneNode
                {
                    Location = Location,
                    Rotation = Direction,
                };
            }
            _node.Components.Add(sc);
        }
    }

    /// <inheritdoc/>
    public override void GetIntegrityHash(IntegrityHash iHash)
    {
        // The order of values is fixed; a null AI hashes as the default ID and null AIParameters
        // as 0, so absent values still contribute a value.
        base.GetIntegrityHash(iHash);
        ShipID.GetIntegrityHash(iHash);
        AI.GetValueOrDefault().GetIntegrityHash(iHash);
        if (AIParameters != null)
            AIParameters.GetIntegrityHash(iHash);
        else
            (0).GetIntegrityHash(iHash);
        Features.GetIntegrityHash(iHash);
        PlayerIndex.GetIntegrityHash(iHash);
        InitToMax.GetIntegrityHash(iHash);
        SpawnCrew.GetIntegrityHash(iHash);
        Fame.GetIntegrityHash(iHash);
        MaxFame.GetIntegrityHash(iHash);
    }

    public void Dispose()
    {
        // CancelPreload is only entered while a ship or load is held.
        if (_asyncSpawnTask != null)
        {
            CancelPreload();
        }
    }

    /// <inheritdoc/>
    public sealed override void Preload(SimRoot sim)
    {
        // LoadSpawnShip runs on the game's single-thread task queue at high priority, and
        // IsPreloaded turns true at once, before the load finishes.
        _asyncSpawnTask = sim.Game.SingleThreadTaskQueue.Run(tq => LoadSpawnShip(), QueuePriorities.High);
    }

    /// <inheritdoc/>
    public override async void CancelPreload()
    {
        // The field is cleared before awaiting so IsPreloaded is false immediately; the ship is
        // disposed once its load completes, since it will not be added to the sim.
        var task = _asyncSpawnTask;
        _asyncSpawnTask = null;
        var ship = await task!;
        ship.Dispose();
    }

    /// <inheritdoc/>
    public override void Spawn(SimRoot sim)
    {
        if (sim == null)
            throw new ArgumentNullException(nameof(sim));
        // Computed before the stored data is cleared: true when neither saved ship bytes nor
        // remembered resources exist.
        bool createdNewOrder = ShipData == null && ResourcesMemory == null;
        // Uses the preloaded or kept ship, waiting on an unfinished load, or loads synchronously;
        // the task, bytes and memory are then dropped so the next stasis cycle starts afresh.
        Ship ship = _asyncSpawnTask?.Result ?? LoadSpawnShip();
        _asyncSpawnTask = null;
        ShipData = null;
        ResourcesMemory = null;
        // The same lock is taken by the compression task in OnEnteringStasis, which checks
        // ship.Sim inside it and returns null once the ship is back in the sim.
        lock (ship)
        {
            // Subtracting FlightDirection turns the ship so that its flight direction, not its raw
            // rotation, matches Direction, the same quantity OnEnteringStasis saves.
            ship.WorldRotation = Direction - ship.FlightDirection;
            ship.WorldCenter = ShipSpawner.GetSpawnLocation(sim, Location, ship.WorldBoundingRadius, sim.Rand);
            sim.Ships.Add(ship, false, true, false);
            // The first spawn reserves the ship's ID, which LoadSpawnShip passes to later loads
            // from the ship file.
            if (ReservedObjectID == default(ObjectID))
                ReservedObjectID = ship.UniqueID;
            sim.Mode.OnShipSpawned(ship, createdNewOrder);
            if (_stasisModules != null)
            {
                // Modules run from last to first, each told whether any module already run
                // returned true; the call comes before the OR so every module is still called.
                // With three modules where index 2 returns true, modules 1 and 0 receive true.
                bool stopWorking = false;
                for (int i = _stasisModules.Count - 1; i >= 0; --i)
                    stopWorking = _stasisModules[i].OnLeavingStasis(ship, this, stopWorking) || stopWorking;
            }
            // The link back to this spawner is added only when the ship has no stasis handler
            // already.
            if (ship.SpecialStasisHandler == null)
                ship.AddSpecialComponent(new StasisHandler(this));
            if (Node is { } node)
            {
                // Scene component state is copied into the ship's special components.
                foreach (SpecialShipComponent component in ship.SpecialComponents)
                    component.CopyFromStasisComponents(node.Components);
            }
            // Fame is applied only in career mode and only when positive.
            if (Fame > 0)
            {
                if (sim.Mode is CareerSimModeManager careerMode)
                {
                    careerMode.SetShipFameInfo(ship, Fame, MaxFame);
                }
            }
            OnShipSpawned(ship);
        }
    }

    /// <summary>
    /// Returns an <see cref="AIStasisModule"/> module attached to this spawner.
    /// </summary>
    /// <typeparam name="TModule">Type of AI module to find.</typeparam>
    /// <returns>AI Module of the desired type, or null if it was not found.</returns>
    public TModule? GetStasisModule<TModule>() where TModule : AIStasisModule
        => _stasisModules?.OfType<TModule>().FirstOrDefault();

    /// <inheritdoc/>
    public override void FixedUpdate(SimRoot sim)
    {
        // Runs only when EnableFixedUpdating is true, which means the list is non-empty; modules
        // run from last to first and the first that returns true ends this update.
        for (int i = _stasisModules!.Count - 1; i >= 0; --i)
        {
            if (_stasisModules[i].Update(sim, this, AIParameters!))
                break;
        }
    }

    /// <inheritdoc/>
    public override void WriteTo(GenericSerialWriter writer)
    {
        // Components and modules go under the type-name and per-type indexed paths the reading
        // constructor expects.
        base.WriteTo(writer);
        if (Node is { } node)
        {
            foreach (SceneComponent sc in node.Components)
                writer.WriteToPath(sc.GetType().Name, sc);
        }
        if (_stasisModules != null)
        {
            Dictionary<Type, int> indices = new Dictionary<Type, int>();
            foreach (AIStasisModule module in _stasisModules)
            {
                Type type = module.GetType();
                indices.TryGetValue(type, out int index);
                string path = $"{type.Name}_{index}";
                module.WriteTo(writer.GetWriterAtPath(path));
                indices[type] = index + 1;
            }
        }
    }

    /// <summary>
    /// Loads the spawned ship.
    /// </summary>
    /// <returns>Spawned ship.</returns>
    private Ship LoadSpawnShip()
    {
        // Runs either on the task queue during Preload or synchronously in Spawn.
        Ship ship;
        // Saved bytes restore the exact stored ship, so none of the build settings below apply to
        // it; only Labels are added on both paths.
        if (ShipData is { } saveData)
        {
            using (MemoryStream ms = new MemoryStream(saveData))
            using (MemoryStream buffer = ms.DecompressGzip())
            {
                OBNode node = new OBNode(buffer, false);
                ship = Halfling.App.ObjectBitsSerializer.Read<Ship>(node);
            }
        }
        else
        {
            // No crew is spawned when remembered resources exist, since that memory was taken with
            // crew; the file's own maximum initialization is off because InitToMax is handled in
            // two passes below.
            ship = ShipFile.LoadFullShip(PlayerIndex,
                                         blueprintsOnly: false,
                                         centerOnZero: false,
                                         spawnWithCrew: SpawnCrew && ResourcesMemory == null,
                                         initializeToMax: false,
                                         builtByPlayer: false,
                                         randSeed: RandSeed,
                                         id: ReservedObjectID);

            if (OverrideName != null)
                ship.Metadata.PlainShipName = OverrideName;

            ShipSpawner.AddFeatures(ship, Features);
            ShipSpawner.SetRandomHealth(ship, RandomHealthRange, RandSeed);

            // The first pass teleports crew without filling resources, so remembered resources or
            // the loadout are applied before the second, filling pass.
            if (InitToMax)
                ship.InitializeToMax(fillResources: false, teleportCrew: true);

            // Remembered resources take precedence over the configured loadout.
            if (ResourcesMemory != null)
                ResourcesMemory.RestoreResources(ship);
            else if (ResourceLoadout != null)
                ShipSpawner.AddResourceLoadout(ship, ResourceLoadout, RandSeed);

            // The filling pass runs when InitToMax is set or a loadout was given.
            if (InitToMax || ResourceLoadout != null)
                ship.InitializeToMax(fillResources: true, teleportCrew: false);

            // The AI is built from the AI rules and the current AIParameters.
            if (AI is { } id)
                ship.AI = new ShipAI(GameApp.Rules.ShipAIs[id], AIParameters!);
        }

        if (Labels is not null)
        {
            foreach (string label in Labels)
                ship.AddLabel(label);
        }

        return ship;
    }

    /// <summary>
    /// Called when the ship is spawned.
    /// </summary>
    /// <param name="ship">Spawned ship.</param>
    protected virtual void OnShipSpawned(Ship ship)
    {
    }

    /// <summary>
    /// Called when the ship is about to despawn.
    /// </summary>
    /// <param name="ship">Ship being despawned.</param>
    protected virtual void OnShipDespawning(Ship ship)
    {
    }

    /// <summary>
    /// Check if the currently spawned ship is the same as the default one to be spawned.
    /// </summary>
    /// <param name="ship">Ship instance to check.</param>
    /// <returns>
    /// Whether the ship was altered from the original.
    /// </returns>
    protected virtual bool IsShipAltered(Ship ship)
    {
        // A blueprint mismatch counts as altered before health or crew is checked.
        if (!ship.PhysicalMatchesBlueprints)
            return true;
        // With a health range each part is checked against it; without one, any needed physical
        // repair counts as altered.
        if (RandomHealthRange is { } healthRange)
        {
            foreach (Garvetix.Ships.Parts.Part part in ship.Parts)
            {
                // Bounds are at least 1 and at most MaxHealth: with MaxHealth 200 and range 0.5 to
                // 0.8 they are 100 and 160, so health 90 or 170 counts as altered.
                int min = Mathx.Max((int)(part.Rules.MaxHealth * healthRange.Min), 1);
                int max = Mathx.Min((int)(part.Rules.MaxHealth * healthRange.Max), part.Rules.MaxHealth);
                if (part.Health < min || part.Health > max)
                    return true;
            }
        }
        else if (ship.NeedsPhysicalRepairs)
            return true;
        // Crew counts as altered when it differs from what spawning gives: any free slot when crew
        // spawns, any crew at all when it does not.
        if (SpawnCrew)
        {
            if (ship.Crew.Assigned.Count < ship.Crew.TotalCrewCapacity)
                return true;
        }
        else
        {
            if (ship.Crew.Assigned.Count > 0)
                return true;
        }
        return false;
    }
    /// <summary>
    /// Special component on a spawned ship that links it to its spawner; it sends the ship into
    /// stasis through the spawner and removes itself when the ship becomes junk or a human player's
    /// ship.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "ShipStasis")]
    public class StasisHandler : SpecialShipComponent, ISpecialStasisHandler
    {
        [Serialize] public StasisShipSpawner OriginalSpawner { get; private set; }

        public StasisHandler(StasisShipSpawner spawner)
        {
            if (spawner == null)
                throw new ArgumentNullException(nameof(spawner));
            OriginalSpawner = spawner;
        }
        [GenericConstructor]
        protected StasisHandler(GenericSerialReader reader)
        {
            reader.ReflectiveRead(this);
        }

        bool ISpecialStasisHandler.OnEnteringStasis()
        {
            Ship ship = Ship;
            // Location and direction come from the deterministic world values; Direction holds the
            // flight direction, which Spawn turns back into rotation.
            OriginalSpawner.Location = ship.DetWorldCenter;
            OriginalSpawner.Direction = ship.DetWorldFlightDirection;
            // An unaltered ship, or any ship when physical state is remembered, is kept as the
            // preloaded ship, so the next Spawn reuses it without loading.
            bool wasAltered = OriginalSpawner.IsShipAltered(ship);
            if (!wasAltered || OriginalSpawner.RememberPhysicalState)
                OriginalSpawner._asyncSpawnTask = Task.FromResult(ship);
            // Special components write their state back into the scene components before the ship
            // leaves.
            if (OriginalSpawner.Node is { } node)
            {
                foreach (SpecialShipComponent component in ship.SpecialComponents)
                    component.CopyToStasisComponents(node.Components);
            }
            if (OriginalSpawner._stasisModules != null)
            {
                // Same last-to-first order and accumulated flag as on leaving stasis in Spawn.
                bool stopWorking = false;
                for (int i = OriginalSpawner._stasisModules.Count - 1; i >= 0; --i)
                    stopWorking = OriginalSpawner._stasisModules[i].OnEnteringStasis(ship, OriginalSpawner, stopWorking) || stopWorking;
            }

            OriginalSpawner.OnShipDespawning(ship);

            // The sim is captured before this component is removed from the ship.
            SimRoot sim = Sim;
            ship.DoPreStasisActions();
            ship.RemoveSpecialComponent(this);
            sim.Ships.Remove(ship, false, handleLostShip: false, doingLocalJump: false);
            // Only an altered ship with physical state remembered is compressed: on a background
            // thread, under the ship's lock, with ObjectBits and gzip at fastest level. Otherwise
            // only resources and crew are remembered, when requested.
            if (wasAltered && OriginalSpawner.RememberPhysicalState)
            {
                OriginalSpawner._asyncShipDataTask = Task.Run(() =>
                {
                    lock (ship)
                    {
                        if (ship.Sim != null) return null;
                        OBNode shipNode = new OBNode();
                        Halfling.App.ObjectBitsSerializer.Write(shipNode, ship);
                        byte[] saveData;
                        using (MemoryStream ms = new MemoryStream())
                        {
                            using (GZipStream compression = new GZipStream(ms, CompressionLevel.Fastest))
                                shipNode.WriteTo(compression);
                            saveData = ms.ToArray();
                        }
                        return saveData;
                    }
                });
            }
            else if (OriginalSpawner.RememberResourcesAndCrew)
                OriginalSpawner.ResourcesMemory = new StoredResourcesMemory(ship, saveCrew: true);

            // The spawner returns to the stasis list to wait for the next spawn.
            sim.Stasis.AddStasisSpawner(OriginalSpawner);
            return false;
        }
        /// <summary>
        /// Activation registers this as the ship's stasis handler and subscribes to allegiance
        /// changes; deactivation undoes both.
        /// </summary>
        protected override void OnComponentActivated()
        {
            Ship.SpecialStasisHandler = this;
            Ship.Metadata.PlayerIndexChanged += OnShipAllegianceChanged;
        }
        protected override void OnComponentDeactivated()
        {
            Ship.SpecialStasisHandler = null;
            Ship.Metadata.PlayerIndexChanged -= OnShipAllegianceChanged;
        }

        private void OnShipAllegianceChanged(object? sender, EventArgs e)
        {
            // Allegiance is no longer that of spawning slot, so this stasis handler is no longer needed
            if (Ship.IsJunk || Ship.IsHumanPlayerShip)
                Ship.RemoveSpecialComponent(this);
        }
    }
}
