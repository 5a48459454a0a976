/*
 * Abstract base for data-defined doodad kinds, filled in by reflective serialization. On
 * construction it checks the shape of its ID. It then records itself under that ID, and under
 * every alias, in a lookup dictionary shared by the current serialization operation. Subclasses
 * decide whether a doodad can spawn into stasis and which editor selection state places it. They
 * also decide how it is spawned: through SpawnAt, or through StartAsyncSpawn followed by
 * FinishAsyncSpawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Generators.Simulation;
using Garvetix.Localization;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.Doodads {

    [ReflectiveSerialization (Explicit = true)]
    [SerialBaseType (Explicit = true, ValueFieldName = "")]
    [ReflectivePortableHashing (Explicit = true)]
    abstract class DoodadRules
    {
        [Serialize]
        [PortableHash]
        public ID <DoodadRules> ID;

        /// <summary>
        /// Aliases that resolve to this same rules object. Each one is added to the shared lookup
        /// alongside ID.
        /// </summary>
        [Serialize (Optional = true)]
        [PortableHash]
        public ID<DoodadRules>[] OtherIDs;

        [Serialize (Optional = true)]
        public ISprite Icon;

        [Serialize (Optional = true)]
        public KeyString DescriptionKey, UndiscoveredDescriptionKey;

        [Serialize]
        public KeyString CategoryKey;

        [Serialize (Optional = true)]
        [PortableHash]
        public bool HideInCreativeMode;

        [Serialize (Optional = true)]
        [PortableHash]
        public float SpawnRadius;

        [GenericConstructor]
        protected DoodadRules (GenericSerialReader reader, ProgressTracker pt)
        {
            reader.ReflectiveRead (this, false, pt);
            // A dot must come after at least one character and before the last one. "a.b" passes,
            // while ".b", "a." and "ab" throw. Only the first dot is checked, so "a.b.c" also
            // passes.
            int dotIndex = ID.ToString().IndexOf ('.');
            if (dotIndex < 1 || dotIndex >= ID.ToString().Length - 1)
                throw new Exception (string.Format ("Doodad ID '{0}' must be in the form of 'author_name.doodad_name'.", (object) ID));

            // One dictionary serves the whole serialization operation, and rules constructors may
            // add to it concurrently, hence the lock. Dictionary.Add throws on a key already
            // present, so a repeated ID or alias stops loading.
            Dictionary<Garvetix.Data.ID<DoodadRules>, DoodadRules> doodadLookup = SerialState.CurrentOperation.GetCustomObject<Dictionary<Garvetix.Data.ID<DoodadRules>, DoodadRules>>();
            lock (doodadLookup)
            {
                doodadLookup.Add (ID, this);
                if (OtherIDs != null)
                {
                    foreach (ID<DoodadRules> id in OtherIDs)
                        doodadLookup.Add (id, this);
                }
            }
        }

        /// <summary>
        /// By default a doodad kind takes no parameters and returns null.
        /// </summary>
        public virtual DoodadParameters ReadParameters (GenericSerialReader reader)
        {
            return null;
        }

        public abstract bool CanSpawnIntoStasis (DoodadParameters parameters);

        /// <summary>
        /// By default no stasis spawner components are added.
        /// </summary>
        public virtual IEnumerable<SceneComponent> CreateStasisSpawnerComponents (SimRoot sim, StasisDoodadSpawner spawner, DoodadParameters parameters)
        {
            return Enumerable.Empty<SceneComponent>();
        }

        /// <summary>
        /// The asynchronous pair below throws NotSupportedException unless overridden, so a
        /// subclass returning true must override both.
        /// </summary>
        public virtual bool SupportsAsyncSpawning => false;

        public abstract SimObject SpawnAt (SimRoot sim, Vector2 loc, Direction rot, Rand rand, DoodadParameters parameters, SpawnedObjectCollection spawnedObjects, byte[] savedData, bool loadInstantly, ObjectID id = default (ObjectID), float scaleFactor = 1.0f);

        public virtual object StartAsyncSpawn(SimRoot sim, Vector2 loc, Direction rot, Rand rand, DoodadParameters parameters, byte[] savedData, bool loadInstantly, ObjectID id = default(ObjectID), float scaleFactor = 1f)
        {
            throw new NotSupportedException();
        }

        public virtual SimObject FinishAsyncSpawn(object asyncSpawnObj, SimRoot sim, Vector2 loc, Direction rot, Rand rand, DoodadParameters parameters, bool loadInstantly, float scaleFactor = 1f)
        {
            throw new NotSupportedException();
        }

        public abstract ISelectionState CreateSpawnerSelectionState (GameRoot game);

        /// <summary>
        /// By default the button's alt-click is left unchanged.
        /// </summary>
        public virtual void ConfigureAltClick (GameRoot game, SelectableButton btn)
        {
        }
    }
}
