/*
 * Describes a point-of-interest doodad. The serialized rule fields set the HUD icons, whether the
 * POI starts undiscovered and how its indicator sorts. Each placement also carries its own
 * Parameters, which ReadParameters reads. SpawnAt resolves the placement's tag searches against
 * objects already spawned. The discovery search gives one landmark ID, and the destruction
 * searches give a list of ship targets, both used for auto-removal. It then builds the doodad
 * through the overridable CreateDoodad and adds it to sim.Doodads. A subclass changes the spawned
 * type only by overriding CreateDoodad, as the ringed variant does.
 */
using Garvetix.Game;
using Garvetix.Generators.Simulation;
using Garvetix.Modes.Career.Missions.Objectives;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.Doodads;

[SerialDerivedType("POI")]
[ReflectivePortableHashing(Explicit = true)]
[ReflectiveSerialization(Explicit = true)]
class POIDoodadRules : DoodadRules
{
    [Serialize(Optional = true)]
    public ISprite? HudIcon;

    [Serialize(Optional = true)]
    public ISprite? UndiscoveredHudIcon;

    [Serialize(Optional = true)]
    public bool DefaultToUndiscovered;

    [Serialize(Optional = true)]
    public int IndicatorSort;

    [SerialDerivedType("POI")]
    [ReflectivePortableHashing(Explicit = true)]
    [ReflectiveSerialization(Explicit = true)]
    public class Parameters : DoodadParameters
    {
        [Serialize(Optional = true), PortableHash]
        public bool AutoRemoveWhenDiscovered { get; set; }

        [Serialize(Optional = true), PortableHash]
        public SpawnedObjectSearch? AutoRemoveWhenTagDiscovered { get; set; }

        [Serialize(Optional = true), PortableHash]
        public SpawnedObjectSearch? AutoRemoveWhenTagDestroyed { get; set; }

        [Serialize(Optional = true), PortableHash]
        public MultiSpawnedObjectSearch? AutoRemoveWhenTagsDestroyed { get; set; }

        /// <summary>
        /// Backing field for ShowOnlyInFog, so that the setter can raise its change event.
        /// </summary>
        bool p_showOnlyInFog;
        [Serialize(Optional = true)]
        public bool ShowOnlyInFog
        {
            get => p_showOnlyInFog;
            set
            {
                // Setting the value it already holds raises no event, so listeners react only to
                // real changes.
                if (value != p_showOnlyInFog)
                {
                    p_showOnlyInFog = value;
                    ShowOnlyInFogChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Null leaves the choice unset. RingRenderer reads it only when it has no POI to ask, and
        /// treats null as discovered.
        /// </summary>
        [Serialize(Optional = true)]
        public bool? Undiscovered { get; set; }

        [Serialize(Optional = true)]
        public bool HideIfUnexplored { get; set; }

        /// <summary>
        /// Raised by the ShowOnlyInFog setter. RingRenderer listens weakly so it can move between
        /// its two render buckets.
        /// </summary>
        public event EventHandler<EventArgs>? ShowOnlyInFogChanged;
    }

    [GenericConstructor]
    public POIDoodadRules(GenericSerialReader reader, ProgressTracker pt)
        : base(reader, pt)
    {
    }

    /// <summary>
    /// A POI never spawns into stasis.
    /// </summary>
    public override bool CanSpawnIntoStasis(DoodadParameters parameters) => false;

    public override DoodadParameters? ReadParameters(GenericSerialReader reader) => reader.Read<Parameters>();

    public override SimObject SpawnAt(SimRoot sim, Vector2 loc, Direction rot, Rand rand, DoodadParameters parameters, SpawnedObjectCollection spawnedObjects, byte[]? savedData, bool loadInstantly, ObjectID id = default, float scaleFactor = 1)
    {
        // If the parameters are not POI Parameters, this cast throws. Null passes through, and the
        // p?. checks below then give no auto-removal targets.
        var p = (Parameters)parameters;
        // C# evaluates arguments left to right, so the landmark search runs with rand before
        // CreateMissionTargets runs its ship searches. UniqueID can be null here, which leaves the
        // doodad with no landmark to wait for.
        var doodad = CreateDoodad(loc, scaleFactor, (Parameters)parameters, id,
            autoRemoveWhenLandmarkDiscovered: p?.AutoRemoveWhenTagDiscovered is { } ard ? spawnedObjects.FindObject(ard, loc, rand).UniqueID
                : null,
            autoRemoveWhenShipsDestroyed: CreateMissionTargets());
        sim.Doodads.Add(doodad);
        return doodad;

        // Gathers ship targets from both the single-tag search and the multi-tag search. It
        // returns null rather than an empty list when neither search is set.
        List<ObjectiveTargetShip>? CreateMissionTargets()
        {
            List<ObjectiveTargetShip>? list = null;
            if (p?.AutoRemoveWhenTagDestroyed is { } tagToDestroy)
            {
                // The list is created only when the first search is present, and the second search
                // adds to the same list.
                list ??= new List<ObjectiveTargetShip>();
                // The found object must have a UniqueID, or .Value throws. Each target is bound to
                // the current map node.
                list.Add(new ObjectiveTargetShip(sim.Game, sim.MapNode.UniqueID, spawnedObjects.FindObject(tagToDestroy, loc, rand).UniqueID!.Value));
            }

            if (p?.AutoRemoveWhenTagsDestroyed is { } multipleTagsToDestroy)
            {
                list ??= new List<ObjectiveTargetShip>();
                // Every object the multi-tag search finds becomes its own target. An empty result
                // still leaves a non-null, empty list.
                foreach (var obj in spawnedObjects.FindObjects(multipleTagsToDestroy, loc, rand))
                    list.Add(new ObjectiveTargetShip(sim.Game, sim.MapNode.UniqueID, obj.UniqueID!.Value));
            }

            return list;
        }
    }

    public override Game.Gui.ISelectionState CreateSpawnerSelectionState(Game.GameRoot game) => new PlacePOIDoodadState(game, this);

    /// <summary>
    /// Subclass hook that picks the concrete POIDoodad type. SpawnAt has already resolved the IDs
    /// and targets it receives.
    /// </summary>
    protected virtual POIDoodad CreateDoodad(Vector2 loc, float scale, Parameters parameters, ObjectID id, ObjectID? autoRemoveWhenLandmarkDiscovered, List<ObjectiveTargetShip>? autoRemoveWhenShipsDestroyed) =>
        new POIDoodad(this, loc, parameters, id, autoRemoveWhenLandmarkDiscovered, autoRemoveWhenShipsDestroyed);
}
