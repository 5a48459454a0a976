using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.Special;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Garvetix.Simulation.Stasis;

/// <summary>
/// A doodad (a ship, a landmark, an FTL gate) placed by a generator where no player is near: it
/// waits in stasis until a player comes close, and is spawned then from its rules, its parameters
/// and its own seed. While it waits, the components its rules give it (a landmark's indicator)
/// stand in for it.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class StasisDoodadSpawner : StasisSpawner, IDisposable
{
    [Serialize] public ID<DoodadRules> DoodadID { get; private set; }

    [Serialize] public ulong RandSeed { get; private set; }

    [Serialize(Optional = true)] public DoodadParameters? Parameters { get; private set; }

    [Serialize(Optional = true)] public float Scale { get; private set; } = 1;

    public DoodadRules Rules => GameApp.Rules.GetDoodadRules(DoodadID);

    /// <summary>
    /// Stand-ins such as landmarks spawn before ordinary objects.
    /// </summary>
    public override int SpawnSortOrder => Node != null ? -1 : 0;

    public override string? ObjectName => Rules.DescriptionKey?.Text;

    public override int ObjectAllegiance => (Rules as ShipDoodadRules)?.Allegiance ?? -1;

    /// <summary>
    /// Doodads whose rules spawn in the background (ships) are loaded ahead, as players approach.
    /// </summary>
    public override bool SupportsPreloading => Rules.SupportsAsyncSpawning;

    public override bool IsPreloaded => _asyncSpawnObj != null;

    public override SceneNode? Node => _node;

    public override bool UsePreciseSpawnRange => true;

    private SceneNode? _node;
    private object? _asyncSpawnObj;

    public StasisDoodadSpawner(SimRoot sim, ID<DoodadRules> doodadID, Vector2 loc, Direction rot, ulong randSeed, DoodadParameters? parameters, float scale)
        : base(loc)
    {
        if (sim == null)
            throw new ArgumentNullException(nameof(sim));

        DoodadID = doodadID;
        Direction = rot;
        RandSeed = randSeed;
        Parameters = parameters;
        Scale = scale;

        // The ID is reserved now, so objects and missions can refer to the doodad before it
        // exists; it spawns under this ID.
        ObjectID id;
        do
            id = ObjectID.NewRandom(sim.Rand);
        while (id == default || !sim.IsObjectIDAvailable(id));
        ReservedObjectID = id;

        CreateComponents(sim);
    }

    [GenericConstructor]
    protected StasisDoodadSpawner(GenericSerialReader reader)
        : base(reader)
    {
        // The generic constructor gets no sim; the running serialization operation carries it.
        SimRoot sim = SerialState.CurrentOperation.GetCustomObject<SimRoot>();

        // Components must exist before their saved state is read into them, keyed by type name
        // as WriteTo writes them.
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
    }

    private void CreateComponents(SimRoot sim)
    {
        foreach (SceneComponent sc in Rules.CreateStasisSpawnerComponents(sim, this, Parameters))
        {
            // The node is made only for a doodad that has stand-ins, so other spawners keep Node
            // null.
            _node ??= new SceneNode
            {
                Location = Location,
                Rotation = Direction,
            };
            _node.Components.Add(sc);
        }
    }

    public override void GetIntegrityHash(IntegrityHash iHash)
    {
        base.GetIntegrityHash(iHash);
        DoodadID.GetIntegrityHash(iHash);
        RandSeed.GetIntegrityHash(iHash);
        Scale.GetIntegrityHash(iHash);
    }

    public void Dispose()
    {
        if (_asyncSpawnObj != null)
            CancelPreload();
    }

    public override void Preload(SimRoot sim)
    {
        _asyncSpawnObj = Rules.StartAsyncSpawn(sim, Location, Direction, new FastRand(RandSeed), Parameters, null, false, ReservedObjectID, Scale);
    }

    public override async void CancelPreload()
    {
        // Cleared first, so a later Spawn or Preload does not take an object that is being
        // dropped. Ship doodads load their ship in a task; a ship loaded for nothing is disposed.
        object? asyncSpawnObj = _asyncSpawnObj;
        _asyncSpawnObj = null;
        if (asyncSpawnObj is Task<Ship> task)
            (await task).Dispose();
    }

    public override void Spawn(SimRoot sim)
    {
        if (sim == null)
            throw new ArgumentNullException(nameof(sim));

        DoodadRules rules = Rules;
        // The same seed as the preload, so a preloaded and a direct spawn come out the same.
        var rand = new FastRand(RandSeed);
        SimObject spawned = _asyncSpawnObj is { } asyncSpawnObj
            ? rules.FinishAsyncSpawn(asyncSpawnObj, sim, Location, Direction, rand, Parameters, false, Scale)
            : rules.SpawnAt(sim, Location, Direction, rand, Parameters, null, null, false, ReservedObjectID, Scale);
        _asyncSpawnObj = null;

        // What happened to the stand-ins while in stasis (a landmark discovered) carries over to
        // the spawned ship's special components.
        if (spawned is Ship ship && Node is { } node)
        {
            foreach (SpecialShipComponent component in ship.SpecialComponents)
                component.CopyFromStasisComponents(node.Components);
        }
    }

    public override void WriteTo(GenericSerialWriter writer)
    {
        base.WriteTo(writer);
        if (Node is { } node)
        {
            foreach (SceneComponent sc in node.Components)
                writer.WriteToPath(sc.GetType().Name, sc);
        }
    }
}
