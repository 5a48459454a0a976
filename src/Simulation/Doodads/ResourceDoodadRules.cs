/*
 * Rules for a resource doodad. Spawning it creates no doodad object: it adds a Nugget of
 * ResourceType to sim.Nuggets at the given location and rotation. The nugget's quantity is drawn
 * from the Quantity range, and any placement parameters are ignored.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Generators.Simulation;
using Garvetix.Resources;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.Doodads;

[SerialDerivedType("Resource")]
[ReflectivePortableHashing(Explicit = true)]
[ReflectiveSerialization(Explicit = true)]
class ResourceDoodadRules : DoodadRules
{
    [Serialize, PortableHash]
    public ID<ResourceRules> ResourceType;

    /// <summary>
    /// Looks up the rules for ResourceType on each access, through the shared resource lookup.
    /// </summary>
    public ResourceRules ResourceTypeRules => Extensions.GetResourceRules(ResourceType);

    /// <summary>
    /// Defaults to 1 when omitted, so the nugget gets that quantity.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public Range<int> Quantity = 1;

    [GenericConstructor]
    public ResourceDoodadRules(GenericSerialReader reader, ProgressTracker pt)
        : base(reader, pt)
    {
    }

    public override bool CanSpawnIntoStasis(DoodadParameters parameters) => false;

    public override SimObject SpawnAt(SimRoot sim, Vector2 loc, Direction rot, Rand rand, DoodadParameters parameters, SpawnedObjectCollection spawnedObjects, byte[]? savedData, bool loadInstantly, ObjectID id = default, float scaleFactor = 1)
    {
        // With the default Quantity of 1, every nugget holds one unit.
        var quantity = rand.Int32(Quantity);
        // The nugget carries no flags, leaves its two optional values at their defaults and takes
        // the caller's id.
        var nugget = new Nugget(ResourceType, quantity, loc, rot, NuggetFlags.None, default, default, id);
        sim.Nuggets.AddNugget(nugget);
        return nugget;
    }

    public override ISelectionState CreateSpawnerSelectionState(GameRoot game) => new Modes.Creative.SelectionStates.PlaceResourceDoodadState(game, this);
}
