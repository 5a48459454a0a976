/*
 * Spawns a ship, either read from gzip-compressed saved data or built fresh from blueprints.
 * Building and placing are split. CreateShip makes the ship, and SpawnShip sets its rotation,
 * finds a free spawn location near loc and adds it to sim.Ships. SpawnAt runs both steps at once.
 * StartAsyncSpawn runs CreateShip on the game's single-thread task queue and returns the task as
 * an object, which FinishAsyncSpawn then unwraps and places. Subclasses can adjust blueprint-built
 * ships through ConfigureSpawnedShip.
 */
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Generators.Simulation;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.ObjectBits;
using Halfling.Performance;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.Doodads;

[SerialDerivedType("Ship")]
[ReflectivePortableHashing(Explicit = true)]
[ReflectiveSerialization(Explicit = true)]
class ShipDoodadRules : DoodadRules
{
    [Serialize, PortableHash]
    public ShipFile Ship;

    /// <summary>
    /// When null, the ship keeps the player index it loaded with.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public int? Allegiance;

    public override bool SupportsAsyncSpawning => true;

    [GenericConstructor]
    public ShipDoodadRules(GenericSerialReader reader, ProgressTracker pt)
        : base(reader, pt)
    {
    }

    public override DoodadParameters? ReadParameters(GenericSerialReader reader) => reader.Read<Parameters>();

    [SerialDerivedType("Ship")]
    [ReflectivePortableHashing(Explicit = true)]
    [ReflectiveSerialization(Explicit = true)]
    public class Parameters : DoodadParameters
    {
        [Serialize(Optional = true), PortableHash]
        public bool Invulnerable;
    }

    public override bool CanSpawnIntoStasis(DoodadParameters parameters) => true;

    public sealed override SimObject SpawnAt(SimRoot sim, Vector2 loc, Direction rot, Rand rand, DoodadParameters parameters, SpawnedObjectCollection spawnedObjects, byte[]? savedData, bool loadInstantly, ObjectID id = default, float scaleFactor = 1)
    {
        var ship = CreateShip(sim, rand, parameters, savedData, id, loc, rot);
        SpawnShip(sim, ship, loc, rot);
        return ship;
    }

    /// <summary>
    /// The returned Task&lt;Ship&gt; is the object that FinishAsyncSpawn expects back.
    /// </summary>
    public sealed override object StartAsyncSpawn(SimRoot sim, Vector2 loc, Direction rot, Rand rand, DoodadParameters parameters, byte[]? savedData, bool loadInstantly, ObjectID id = default, float scaleFactor = 1) =>
        sim.Game.SingleThreadTaskQueue.Run(_ => CreateShip(sim, rand, parameters, savedData, id, loc, rot));

    public sealed override SimObject FinishAsyncSpawn(object asyncSpawnObj, SimRoot sim, Vector2 loc, Direction rot, Rand rand, DoodadParameters parameters, bool loadInstantly, float scaleFactor = 1)
    {
        var task = (Task<Ship>)asyncSpawnObj;
        // Result blocks until CreateShip finishes, and rethrows any failure wrapped in an
        // AggregateException.
        var ship = task.Result;
        SpawnShip(sim, ship, loc, rot);
        return ship;
    }

    public override ISelectionState CreateSpawnerSelectionState(GameRoot game) => new Modes.Creative.SelectionStates.PlaceSavedShipState(game, Ship, DescriptionKey) { Allegiance = Allegiance };

    protected virtual Ship CreateShip(SimRoot sim, Rand rand, DoodadParameters parameters, byte[]? savedData, ObjectID id, Vector2 loc, Direction rot)
    {
        Ship ship;
        // A saved ship keeps its stored state: none of the blueprint setup, allegiance,
        // invulnerability or ConfigureSpawnedShip below applies.
        if (savedData != null)
        {
            using var savedDataStream = new MemoryStream(savedData);
            using var decompressedStream = savedDataStream.DecompressGzip();
            var obBits = new OBNode(decompressedStream);
            ship = App.ObjectBitsSerializer.Read<Ship>(obBits);
        }
        else
        {
            ship = Ship.LoadShipBlueprints(id);
            if (DescriptionKey?.Text is { } shipName)
                ship.Metadata.PlainShipName = shipName;
            // Reseeding to 0 gives every fresh ship the same starting random state, independent of
            // the spawn rand.
            ship.Rand.Reseed(0);
            ship.MatchPhysicalToBlueprints(true, false);
            ship.InitializeToMax(true, true);
            ship.WorldRotation = rot;
            // Set before configuration, and set again later by SpawnShip, which may move the ship
            // away from loc.
            ship.WorldCenter = loc;
            if (Allegiance != null)
                ship.Metadata.PlayerIndex = Allegiance.Value;
            // Null parameters leave the ship vulnerable. Parameters of another type make this cast
            // throw.
            ship.SelfInvulnerable = ((Parameters?)parameters)?.Invulnerable ?? false;
            ConfigureSpawnedShip(sim, ship, rand, parameters);
        }
        return ship;
    }

    protected virtual void SpawnShip(SimRoot sim, Ship ship, Vector2 loc, Direction rot)
    {
        ship.WorldRotation = rot;
        // The search uses sim.Rand, not the spawn rand, and the ship's bounding radius, so the
        // final centre can differ from loc.
        ship.WorldCenter = ShipSpawner.GetSpawnLocation(sim, loc, ship.WorldBoundingRadius, sim.Rand);
        sim.Ships.Add(ship, false, true, false);
    }

    /// <summary>
    /// Empty by default. It is called only for blueprint-built ships, after allegiance and
    /// invulnerability are set.
    /// </summary>
    protected virtual void ConfigureSpawnedShip(SimRoot sim, Ship ship, Rand rand, DoodadParameters? parameters)
    {
    }
}
