/*
 * Defines a doodad kind that spawns a single space crew member. Its optional serialized fields fix
 * the crew's name, allegiance and parts of its look. SpawnAt draws three random seeds and builds a
 * CrewSoul from them, then applies any fixed look indices. It wraps the soul in a SpaceCrew and
 * adds that to the simulation's crew collection. Editor placement goes through its own selection
 * state.
 */
using System;
using Garvetix.Crew;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Generators.Simulation;
using Garvetix.Modes.Creative.SelectionStates;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.Doodads {

    [ReflectiveSerialization (Explicit = true)]
    [SerialDerivedType ("Crew")]
    [ReflectivePortableHashing (Explicit = true)]
    class CrewDoodadRules : DoodadRules
    {
        [Serialize (Optional = true)]
        [PortableHash]
        public string Name;

        /// <summary>
        /// A null index leaves that trait to the appearance seed. A set value is cast to uint and
        /// replaces it.
        /// </summary>
        [Serialize (Optional = true)]
        [PortableHash]
        public int? BodyTypeIndex, SkinColorIndex, HairColorIndex;

        [Serialize (Optional = true)]
        [PortableHash]
        public int? Allegiance;

        [GenericConstructor]
        public CrewDoodadRules (GenericSerialReader reader, ProgressTracker pt) : base (reader, pt)
        {
        }

        /// <summary>
        /// Crew never spawn into stasis, whatever the parameters.
        /// </summary>
        public override bool CanSpawnIntoStasis (DoodadParameters parameters)
        {
            return false;
        }


        public override SimObject SpawnAt (SimRoot sim, Vector2 loc, Direction rot, Rand rand, DoodadParameters parameters, SpawnedObjectCollection spawnedObjects, Byte [] savedData, bool loadInstantly, ObjectID id = default (ObjectID), float scaleFactor = 1)
        {
            // These three draws happen in this order on every spawn, so the Rand stream advances
            // by three values even when every index is fixed. Reordering them changes which seed
            // feeds each part of the look.
            uint headSeed = rand.UInt32();
            uint bodySeed = rand.UInt32();
            uint hairSeed = rand.UInt32();
            uint appearanceSeed = CrewSoul.CreateAppearanceSeed (headSeed, bodySeed, hairSeed);

            // A null Allegiance is passed on as -1.
            CrewSoul soul = new CrewSoul (Name, appearanceSeed, 0, Allegiance ?? -1);
            // Indices the rules set replace the soul's defaults; the seeds are drawn either way.
            if (BodyTypeIndex != null)
                soul.BodyTypeIndex = (uint) BodyTypeIndex.Value;
            if (SkinColorIndex != null)
                soul.SkinColorIndex = (uint) SkinColorIndex.Value;
            if (HairColorIndex != null)
                soul.HairColorIndex = (uint) HairColorIndex.Value;
            SpaceCrew crew = new SpaceCrew (soul, loc, rot, id);
            // The soul gets its Form before the crew is added to the simulation, so it is linked
            // to its body from the moment the crew is registered.
            soul.Form = crew;
            sim.Crew.AddSpaceCrew (crew, true);
            return crew;
        }

        public override ISelectionState CreateSpawnerSelectionState (GameRoot game)
        {
            return new PlaceCrewDoodadState (game, this);
        }
    }
}
