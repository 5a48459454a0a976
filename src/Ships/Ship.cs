/*
 * Represents one ship as a sim object that owns a fixed set of per-ship managers: parts, doors,
 * crew, physics, blueprints, build histories, repairs and more. The private constructor builds
 * them all in one order and gives each this ship. The load constructor then fills them from named
 * sections of a generic reader. Four members are created only on first access: the construction
 * manager, the blueprint and redprint renderers and script access. Creating the construction
 * manager notifies the managers that depend on it. Most read-only properties combine these
 * managers with the simulation mode and the local player's state, and the integrity hash reads the
 * managers in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes;
using Garvetix.Modes.Creative;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Ships.AI;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Paint;
using Garvetix.Ships.Parts.Ftl;
using Garvetix.Ships.Parts.Sensors;
using Garvetix.Ships.Parts.Thrusters;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Ships.Repairs;
using Garvetix.Ships.Repairs.Graphics;
using Garvetix.Ships.Roles;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Blueprints.Graphics;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Fires;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Special;
using Halfling;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships
{
  [TrackMultipleReferences(ExcludeSerializers = new [] { typeof(BinarySerializer) })]
  internal partial class Ship : SimObject, IGenericSerializable, ITarget, IFocusTarget, IFrameOfReference, IFrameOfRotation, IDeletableSimObject, ITransformableSimObject, ISelectableSimObject
  {
    // Caches IsWithinSightOfTeam for the local player's team. It is filled on the first read of
    // IsWithinSightOfLocalPlayer and returned unchanged while it holds a value.
    private bool? _inSightOfLocalPlayer;
    // Cached flag that every construction or deconstruction queue change clears to null, so a
    // later read has to recompute it.
    private bool? _constructionEqualsRebuild;
    // When true, a construction manager created by the getter below gets handlers that clear the
    // cached rebuild flag.
    private bool _constructionEqualsRebuildHandlersRegistered;

    public event EventHandler<EventArgs> BeforeFtlJump;

    //
    // UI
    //

    public bool IsDisposed { get; private set; }

    //
    // Rules
    //

    public ShipRules Rules { get; }

    //
    // Components
    //

    public ShipMetadata Metadata { get; }

    public RoleManager Roles { get; }

    public PartsManager Parts { get; }

    public bool IsUsableFtlPointForLocalPlayer => IsUsableFtlPointFor(Game.LocalPlayerIndex);

    public DoorsManager Doors { get; }

    //
    // Construction stuff
    //

    public ConstructionManager ConstructionManager
    {
      // Creates the manager on first access and adds it to Components. It then tells parts,
      // blueprint parts, the redprint renderer (only if one exists yet), doors, blueprint doors
      // and jobs about it, so those managers can hook into it once.
      get
      {
        if (p_constructionManager == null)
        {
          p_constructionManager = new ConstructionManager(this);
          Components.Add(p_constructionManager);

          Parts.OnConstructionManagerCreated(p_constructionManager);
          BlueprintParts.OnConstructionManagerCreated(p_constructionManager); 
          OptionalRedprintRenderer?.OnConstructionManagerCreated(p_constructionManager);
          Doors.OnConstructionManagerCreated(p_constructionManager);
          BlueprintDoors.OnConstructionManagerCreated(p_constructionManager);
          Jobs.OnConstructionManagerCreated(p_constructionManager);
          // The eight handlers cover queuing and unqueuing both construction and deconstruction,
          // for parts and for doors. Any such change resets the cached flag.
          if (_constructionEqualsRebuildHandlersRegistered)
          {
            p_constructionManager.PartConstructionQueued += a => _constructionEqualsRebuild = null;
            p_constructionManager.PartConstructionUnqueued += a => _constructionEqualsRebuild = null;
            p_constructionManager.PartDeconstructionQueued += a => _constructionEqualsRebuild = null;
            p_constructionManager.PartDeconstructionUnqueued += a => _constructionEqualsRebuild = null;
            p_constructionManager.DoorConstructionQueued += a => _constructionEqualsRebuild = null;
            p_constructionManager.DoorConstructionUnqueued += a => _constructionEqualsRebuild = null;
            p_constructionManager.DoorDeconstructionQueued += a => _constructionEqualsRebuild = null;
            p_constructionManager.DoorDeconstructionUnqueued += a => _constructionEqualsRebuild = null;
          }
        }

        return p_constructionManager;
      }
    }
    
    // Returns null rather than creating the manager, for callers that must not cause its creation.
    public ConstructionManager OptionalConstructionManager => p_constructionManager;

    public StructureContiguityManager StructureContiguity { get; }
    public PathContiguityManager PathContiguity { get; }
    public ThrusterManager Thrusters { get; }
    public FtlManager Ftl { get; }
    public WeaponManager Weapons { get; }
    public SensorManager Sensors { get; }

    public ShipCrewManager Crew { get; }
    public ResourceManager Resources { get; }

    //
    // Rendering
    //

    public ShipRenderer Renderer { get; }

    // Decal layer managers.
    public DecalsManager[] DecalLayers { get; } = new DecalsManager[3];

    //
    // Physics
    //
    
    public ShipPhysics Physics { get; }

    //
    // Fires
    //

    public FireManager Fires { get; }

    //
    // Commands
    //

    public CommandManager Commands { get; }

    //
    // Crew stuff
    //

    public PathManager Paths { get; }
    public JobManager Jobs { get; }

    //
    // Blueprints
    //
    private ConstructionManager p_constructionManager;

    public BlueprintPartsManager BlueprintParts { get; }
    public BlueprintDoorsManager BlueprintDoors { get; }

    // Created on first access. OptionalBlueprintRenderer gives the current instance or null
    // without creating one, and Dispose only disposes one that exists.
    public BlueprintRenderer BlueprintRenderer => p_blueprintRenderer ?? (p_blueprintRenderer = new BlueprintRenderer(this));

    public BlueprintRenderer OptionalBlueprintRenderer => p_blueprintRenderer;
    private BlueprintRenderer p_blueprintRenderer;

    public BlueprintContiguityManager BlueprintContiguity { get; }

    //
    // Build history
    //

    public ShipHistoryManager BuildHistory { get; }
    public PaintHistoryManager PaintHistory { get; }
    public RoleHistoryManager RoleHistory { get; }
    public ResourcesHistoryManager ResourcesHistory { get; }

    //
    // Repairs
    //
    
    public DestroyedPartsManager DestroyedParts { get; }
    public DestroyedDoorsManager DestroyedDoors { get; }

    //
    // Redprint repair graphics
    //

    public RedprintRenderer RedprintRenderer
    {
      // If a construction manager already exists, the new renderer is told about it here. The
      // construction manager getter only notifies a redprint renderer that exists when it runs, so
      // between them either creation order is covered.
      get 
      {
        if (p_redprintRenderer == null)
        {
          p_redprintRenderer = new RedprintRenderer(this);
          var cm = OptionalConstructionManager;
          if (cm != null)
            p_redprintRenderer.OnConstructionManagerCreated(cm);
        }

        return p_redprintRenderer;
      }
    }

    public RedprintRenderer OptionalRedprintRenderer => p_redprintRenderer;
    private RedprintRenderer p_redprintRenderer;

    //
    // Indicators
    //

    public ShipIndicatorSource IndicatorSource { get; }

    // Per-ship generator. It is seeded in the constructor, overwritten by the saved "Rand" state
    // on load, and included in the integrity hash.
    public FastRand Rand { get; }

    //
    // Scripting & XML
    //

    public ShipScriptAccess ScriptAccess => p_scriptAccess ?? (p_scriptAccess = new ShipScriptAccess(this));
    private ShipScriptAccess p_scriptAccess;

    public ShipAI AI
    {
      get { return p_ai; }
      // Assigning the same instance does nothing. Otherwise the old controller is detached by
      // clearing its Node, and the new one is attached by setting its Node to this ship.
      set
      {
        if (value != p_ai)
        {
          // remove ai-controller as a subcomponent of the ship.
          if (p_ai != null)
            p_ai.Node = null;

          p_ai = value;

          // add ai-controller as a subcomponent of the ship.
          if (p_ai != null)
            p_ai.Node = this;
        }
      }
    }
    private ShipAI p_ai;

    public IReadOnlyList<SpecialShipComponent> SpecialComponents => _specialComponents;
    // Every entry here is also in Components. AddSpecialComponent and RemoveSpecialComponent
    // change both lists together.
    private readonly List<SpecialShipComponent> _specialComponents = new();

    public ISpecialCommandContext SpecialCommandContext { get; set; }
    public ISpecialShipIndicator SpecialShipIndicator { get; set; }
    public ISpecialSightProvider SpecialSightProvider { get; set; }
    public ISpecialStasisHandler SpecialStasisHandler { get; set; }
    public ISpecialSignificanceProvider SpecialSignificanceProvider { get; set; }

    #region misc simulation stuff

    // Is this ship "currently simulating" with full resources?
    public bool IsSignificant => Sim.Mode.IsShipSignificant(this);

    public bool IsLocalPlayerShip => Commands.IsCommandableByLocalPlayer;

    public bool IsHumanPlayerShip => Sim?.Mode.IsHumanPlayerShip(this) ?? false;

    // Will this object be rendered by the local display?
    public bool IsViewableByLocalPlayer
    {
      get
      {
        // A ship is viewable if it is the local player's ship, if the local team is -5, or if the
        // ship's owner is allied with the local player. When Game is null, only the first test can
        // pass.
        if (IsLocalPlayerShip)
          return true;

        if (Game != null)
        {
          if (Game.LocalPlayerState.Team == -5)
            return true;

          if (Sim.Mode.AreAllies(Metadata.PlayerIndex, Game.LocalPlayerIndex))
            return true;
        }

        return false;
      }
    }

    // Uses the cached value once computed, so later changes in sight are not seen while the cache
    // holds a value.
    public bool IsWithinSightOfLocalPlayer => _inSightOfLocalPlayer ??= IsWithinSightOfTeam(Game.LocalPlayerState.Team);

    public bool IsWithinRadarOfLocalPlayer => IsWithinRadarOfTeam(Game.LocalPlayerState.Team);

    public bool IsEnemiesWithLocalPlayer => IsEnemiesWith(Game.LocalPlayerIndex);

    public bool IsAlliesWithLocalPlayer => IsAlliesWith(Game.LocalPlayerIndex);

    public bool IsJunk => Metadata.PlayerIndex == -3;

    // Should the selections of this ship set the default weapon target shortcuts?
    public bool DefaultToAttack => Sim.PlayerInput.SelectedShips.Any(DefaultToAttackFrom) ||
                                   Sim.PlayerInput.HasSelectedWeapons(w => w.Rules.CanBeGivenExplicitTarget && w.Ship != null && DefaultToAttackFrom(w.Ship));

    public bool CanBeAttackedByLocalPlayer => CanBeAttackedBy(Game.LocalPlayerIndex);

    // Sim is checked first so a detached ship reports false instead of reaching the mode.
    public bool IsConstructionLegal => Sim != null
                                    // ReSharper disable once ConditionIsAlwaysTrueOrFalse (sims can be detached early)
                                    && Sim.Mode.GetConstructionLegality(this) == ConstructionLegality.Legal;

    public bool IsSelected => Sim != null && Sim.PlayerInput.IsShipSelected(this);

    public bool IsSelectedBySelectTool => (Game?.Mode as CreativeGameModeManager)?.SelectObjectsState.IsObjectSelected(this) ?? false;

    // Requires the ship to be in sight. Then, unless deselection is allowed or this is the local
    // player's ship, no selected ship may belong to the local player. So while one of the local
    // player's ships is selected, other players' ships cannot be selected.
    public bool IsSelectable => IsWithinSightOfLocalPlayer && (Settings.AllowShipDeselection || IsLocalPlayerShip || !Sim.PlayerInput.SelectedShips.Any(s => s.IsLocalPlayerShip));

    /// <summary>
    /// Tests if the object is currently on screen.
    /// </summary>
    public bool IsOnScreen => Sim is {WorldViewRect: var wvr} && wvr.IntersectsWith(WorldBoundingCircle);

    // Unlike IsOnScreen, which needs only the bounding circle to overlap the view, this tests just
    // the center point. IsEntirelyOnScreen needs the whole circle inside. All three are false when
    // Sim is null.
    public bool IsCenterOnScreen => Sim is {WorldViewRect: var wvr} && wvr.Contains(WorldCenter);

    public bool IsEntirelyOnScreen => Sim is {WorldViewRect: var wvr} && wvr.Contains(WorldBoundingCircle);

    public Direction FlightDirection => Metadata.FlightDirection.Confirmed.ToDirection();

    // Adds the confirmed ship-local flight direction to the rendered rotation. The Det variant
    // adds it to the physics wrapper's rotation instead.
    public Direction WorldFlightDirection => Rotation + FlightDirection;

    public Direction DetWorldFlightDirection => DetRotation + FlightDirection;

    public Vector2 DetLocation => Physics.PhysicsWrapper.Location;

    public Direction DetRotation => Physics.PhysicsWrapper.Rotation;

    /// <summary>
    /// The difference between the deterministic rotation and the ship's rotation.
    /// </summary>
    public Angle DetRotationOffset => (Angle)(DetRotation - Rotation);

    /// <summary>
    /// Setting it moves the ship so that the center of its parts lands on the value.
    /// </summary>
    public Vector2 WorldCenter
    {
      get => Parts.WorldCenter;
      // The setter moves WorldLocation by the world-space offset of LocalCenter. For example, if
      // that offset is (2,0), setting the center to (10,5) puts WorldLocation at (8,5).
      set => WorldLocation = value - TransformOffsetToWorld(LocalCenter);
    }
    public Vector2 LocalCenter => Parts.LocalCenter;
    public Vector2 DetWorldCenter => Parts.DetWorldCenter;
    public Circle WorldBoundingCircle => Parts.WorldBoundingCircle;
    public Circle DetWorldBoundingCircle => Parts.DetWorldBoundingCircle;
    public float BoundingRadius => Parts.BoundingRadius;
    public float WorldBoundingRadius => Parts.WorldBoundingRadius;

    // For example, parts worth 1000 with repairs costing 150, plus doors worth 200, give 1050.
    // TotalPhysicalValue adds crew and resources to that, and DifficultyValue adds only crew.
    public int BasePhysicalValue => Parts.TotalMoneyValue - Parts.GetTotalCostToRepairDamagedParts() + Doors.TotalMoneyValue;
    public int TotalPhysicalValue => BasePhysicalValue + Crew.TotalMoneyValue + Resources.TotalMoneyValue;
    public int DifficultyValue => BasePhysicalValue + Crew.TotalMoneyValue;

    public int BaseBlueprintCost => BlueprintParts.TotalMoneyValue + BlueprintDoors.TotalMoneyValue;
    // Computes the same sum as BaseBlueprintCost.
    public int TotalBlueprintCostWithoutCrew => BlueprintParts.TotalMoneyValue + BlueprintDoors.TotalMoneyValue;

    public bool PhysicalMatchesBlueprints => Parts.MatchesBlueprints && Doors.MatchesBlueprints;
    public bool AreBlueprintsValid => BlueprintParts.IsValid && BlueprintDoors.IsValid;
    // An empty blueprint cannot be saved even when valid.
    public bool CanSaveBlueprints => BlueprintParts.Count > 0 && AreBlueprintsValid;

    /// <summary>
    /// Do we need to check for possibilities of repairs?
    /// </summary>
    public bool NeedsPhysicalRepairs => Parts.DamagedRepairableParts.Count > 0 || NeedsRebuild;

    /// <summary>
    /// Do we actually need repairs?
    /// </summary>
    public bool NeedsRepairs => NeedsPhysicalRepairs || (Crew.KilledCrew > 0 && Crew.Assigned.Count < Crew.TotalCrewCapacity + DestroyedParts.TotalCrewCapacity && Sim.Mode.RepairHiresCrew(this));

    // A single destroyed part or door counts. It also makes NeedsPhysicalRepairs and NeedsRepairs
    // true.
    public bool NeedsRebuild => DestroyedParts.Count > 0 || DestroyedDoors.Count > 0;

    /// <summary>
    /// Whether the ship is invulnerable as a result of
    /// some special request. This is per-ship; if the
    /// game mode requests invulnerability, <see cref="IsInvulnerable"/>.
    /// </summary>
    public bool SelfInvulnerable { get; set; }

    /// <summary>
    /// Whether the ship is invulnerable.
    /// </summary>
    public bool IsInvulnerable => SelfInvulnerable || Sim.Mode.IsInvulnerable(this);

    /// <summary>
    /// Whether the ship is in a simulation with its body taking part in collisions, so that other
    /// ships run into it.
    /// </summary>
    public bool IsBlockingShipToShipCollisions => Sim != null && Physics.Body is { Enabled: true };

    public bool IsSelfDestructing { get; private set; }

    // Uses the special indicator's visibility when one is set, and otherwise whether the ship is
    // significant. The ship must also belong to the local player or be within the local player's
    // radar.
    public bool ShowOnMinimap => (SpecialShipIndicator?.IsVisible ?? IsSignificant) && (IsLocalPlayerShip || IsWithinRadarOfLocalPlayer);

    #endregion
    #region Constructors

    // Managers are created in a fixed order, each given this ship. Decal layers come after
    // Renderer because each takes its quads from it. ComponentsCreated is raised last, so a
    // handler sees every manager assigned.
    private Ship(ShipRules rules, string shipName, int playerIndex, ulong? randSeed, bool createDefaultRole, ObjectID id = default)
      : base(id, "Ship: " + shipName)
    {
      Rules = rules;
      Name = "Ship: " + shipName;
      UniformScale = rules.ShipScale;

      Metadata = new ShipMetadata(this, shipName, playerIndex);

      Roles = new RoleManager(this, createDefaultRole);
      Parts = new PartsManager(this);
      Doors = new DoorsManager(this);

      StructureContiguity = new StructureContiguityManager(this);
      PathContiguity = new PathContiguityManager(this);
      Ftl = new FtlManager(this);
      Weapons = new WeaponManager(this);
      Sensors = new SensorManager(this);

      Crew = new ShipCrewManager(this);

      Resources = new ResourceManager(this);

      Renderer = new ShipRenderer(this);

      Physics = new ShipPhysics(this);

      Fires = new FireManager(this);

      Commands = new CommandManager(this);

      Thrusters = new ThrusterManager(this);

      Paths = new PathManager(this);
      Jobs = new JobManager(this);

      BlueprintParts = new BlueprintPartsManager(this);
      BlueprintDoors = new BlueprintDoorsManager(this);
      BlueprintContiguity = new BlueprintContiguityManager(this);

      DestroyedParts = new DestroyedPartsManager(this);
      DestroyedDoors = new DestroyedDoorsManager(this);

      for (var i = 0; i < DecalLayers.Length; i++)
        DecalLayers[i] = new DecalsManager(this, Renderer.GetDecalLayerQuads(i));

      IndicatorSource = new ShipIndicatorSource(this);

      // The build history is created with both the Build and DestroyBlocking update flags.
      BuildHistory = new ShipHistoryManager(this, Garvetix.Game.Multiplayer.MPInputs.UpdateShipFlags.Build | Garvetix.Game.Multiplayer.MPInputs.UpdateShipFlags.DestroyBlocking);
      PaintHistory = new PaintHistoryManager(this);
      RoleHistory = new RoleHistoryManager(this);
      ResourcesHistory = new ResourcesHistoryManager(this);

      // Without a seed, the application-wide generator supplies a 64-bit seed, so two ships
      // created without one get different streams.
      Rand = new FastRand(randSeed ?? Halfling.App.Rand.UInt64());

      ComponentsCreated?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler<EventArgs> ComponentsCreated;

    // Public creation always adds the default role, unlike loading, which reads roles from the
    // save.
    public Ship(ShipRules rules, string shipName, int playerIndex, ulong? randSeed = null, ObjectID id = default)
      : this(rules, shipName, playerIndex, randSeed, createDefaultRole: true, id) { }

    // Loads a saved ship. The chained constructor uses an empty name, player 0, seed 0 and no
    // default role, with the ID from the optional "UniqueID" path. Metadata, the generator state
    // and the rest are then read from their sections.
    [GenericConstructor]
    private Ship(GenericSerialReader reader)
      : this(LoadRules(reader), "", 0, 0, createDefaultRole: false, reader.ReadOptionalFromPath<ObjectID>("UniqueID"))
    {
      if (reader == null) throw new ArgumentNullException(nameof(reader));
      // Registers this ship under the reader's source key and as the custom object, so nested
      // reads in this operation can resolve references to it.
      using (var state = SerialState.BeginOperation(null))
      {
        state.TrackObject(reader.SourceKey, this);
        state.SetCustomObject(this);

        if (reader.HasValueAt("Roles"))
          Roles.ReadFrom(reader.GetReaderAtPath("Roles"));

        // Ensures at least one role, whether the "Roles" section was missing or empty.
        if (Roles.Count == 0)
          Roles.AddDefaultExistingShipRole();

        // Sections guarded by HasValueAt are optional. The others are read without a check.
        Metadata.ReadFrom(reader.GetReaderAtPath("Metadata"));

        Parts.ReadFrom(reader.GetReaderAtPath("Parts"));
        Doors.ReadFrom(reader.GetReaderAtPath("Doors"));

        Crew.ReadFrom(reader.GetReaderAtPath("Crew"));
        if (reader.HasValueAt("Resources"))
          Resources.ReadFrom(reader.GetReaderAtPath("Resources"));

        Jobs.ReadFrom(reader.GetReaderAtPath("Jobs"));

        Physics.ReadFrom(reader.GetReaderAtPath("Physics"));

        Commands.ReadFrom(reader.GetReaderAtPath("Commands"));

        if (reader.HasValueAt("Weapons"))
          Weapons.ReadFrom(reader.GetReaderAtPath("Weapons"));

        BlueprintParts.ReadFrom(reader.GetReaderAtPath("BlueprintParts"));
        BlueprintDoors.ReadFrom(reader.GetReaderAtPath("BlueprintDoors"));

        if (reader.HasValueAt("DestroyedParts"))
          DestroyedParts.ReadFrom(reader.GetReaderAtPath("DestroyedParts"));

        if (reader.HasValueAt("DestroyedDoors"))
          DestroyedDoors.ReadFrom(reader.GetReaderAtPath("DestroyedDoors"));

        // Reading the getter here creates the construction manager, so managers loaded above are
        // notified before its saved state is read.
        if (reader.HasValueAt("ConstructionManager"))
          ConstructionManager.ReadFrom(reader.GetReaderAtPath("ConstructionManager"));

        // Layer indices 0, 1 and 2 read from "Decals1", "Decals2" and "Decals3". A missing section
        // leaves that layer as created.
        for (var i = 0; i < DecalLayers.Length; i++)
        {
          var decalLayerName = "Decals" + (i + 1);
          if (reader.HasValueAt(decalLayerName))
            DecalLayers[i].ReadFrom(reader.GetReaderAtPath(decalLayerName));
        }

        if (reader.HasValueAt("Fires"))
          Fires.ReadFrom(reader.GetReaderAtPath("Fires"));

        // Saved state replaces the seed-0 generator built by the chained constructor.
        if (reader.HasValueAt("Rand"))
          reader.ReadContentFromPath("Rand", Rand);

        // load the AI controller (type, params & state).
        var aiType = reader.HasValueAt("AIType") ? reader.ReadFromPath<ID<ShipAIRules>?>("AIType") : null;
        // An AI is created only when a type is present and its text is not empty. Its rules come
        // from GameApp.Rules.ShipAIs, and the AI setter attaches it before its state is read from
        // "AI".
        if (aiType != null && aiType.ToString() != "")
        {
          var aiRules = GameApp.Rules.ShipAIs[aiType.Value];
          AI = new ShipAI(aiRules, null);
          AI.ReadFrom(reader.GetReaderAtPath("AI"));
        }

        if (reader.HasValueAt("SpecialComponents"))
        {
          // Added through AddSpecialComponent so each one also lands in Components.
          var specialComponents = reader.ReadFromPath<List<SpecialShipComponent>>("SpecialComponents");
          foreach (var specialComponent in specialComponents)
            AddSpecialComponent(specialComponent);
        }

        SelfInvulnerable = reader.ReadOptionalFromPath<bool>("IsInvulnerable");

        // Deal with metadata to physical part desync errors
        Metadata.CullPartMetadata();
        // Runs after every section is loaded, so culling sees the final parts and contiguity
        // covers the loaded layout.
        PathContiguity.UpdateContiguity();
      }

    }
    #endregion

    // The two renderers are disposed only if they were ever created, and accessing them here
    // through the Optional properties avoids creating them.
    public override void Dispose()
    {
      base.Dispose();

      OptionalBlueprintRenderer?.Dispose();
      OptionalRedprintRenderer?.Dispose();

      Paths.Dispose();

      IsDisposed = true;
    }

    // Components are hashed in a fixed order, so two hashes only match when both sides use this
    // same order. A missing AI writes 0, so the following values keep their positions.
    public override void GetIntegrityHash(IntegrityHash iHash)
    {
      base.GetIntegrityHash(iHash);

      if (AI != null)
        AI.GetIntegrityHash(iHash);
      else
        0.GetIntegrityHash(iHash);

      Roles.GetIntegrityHash(iHash);
      Crew.GetIntegrityHash(iHash);
      Jobs.GetIntegrityHash(iHash);
      Parts.GetIntegrityHash(iHash);
      Doors.GetIntegrityHash(iHash);
      Weapons.GetIntegrityHash(iHash);
      Fires.GetIntegrityHash(iHash);
      Commands.GetIntegrityHash(iHash);
      Thrusters.GetIntegrityHash(iHash);
      Sensors.GetIntegrityHash(iHash);
      Physics.GetIntegrityHash(iHash);
      Resources.GetIntegrityHash(iHash);
      Rand.GetIntegrityHash(iHash);
    }

    // Null is rejected before either list changes.
    public void AddSpecialComponent(SpecialShipComponent component)
    {
      if (component == null) throw new ArgumentNullException(nameof(component));

      Components.Add(component);
      _specialComponents.Add(component);
    }

    // Throws if Components does not hold the component. If Components held it but the special list
    // did not, it has already been removed from Components when the second exception is thrown.
    public void RemoveSpecialComponent(SpecialShipComponent component)
    {
      if (component == null) throw new ArgumentNullException(nameof(component));

      if (!Components.Remove(component))
        throw new InvalidOperationException("The specified special component was not added to the ship.");

      if (!_specialComponents.Remove(component))
        throw new InvalidOperationException("The specified special component was not added to the ship.");
    }

    // Scans in insertion order and returns the first component of TComponent or a subtype. The out
    // value is null when none matches.
    public bool TryGetSpecialComponent<TComponent>([MaybeNullWhen(false)] out TComponent component)
      where TComponent : SpecialShipComponent
    {
      for (var i = 0; i < _specialComponents.Count; i++)
      {
        if (_specialComponents[i] is TComponent candidate)
        {
          component = candidate;
          return true;
        }
      }

      component = null;
      return false;
    }

    // Same lookup as TryGetSpecialComponent, but a missing component throws instead of returning
    // false.
    public TComponent GetSpecialComponent<TComponent>()
      where TComponent : SpecialShipComponent
    {
      if (!TryGetSpecialComponent(out TComponent component))
        throw new InvalidOperationException($"SpecialShipComponent of type {typeof(TComponent)} does not exist.");

      return component;
    }
  }
}
