/*
 * Rules for one kind of trade ship, read by reflective serialization, plus two derived parts. The
 * constructor reads "ResourcesCarried" separately and fills a float roulette wheel weighted by
 * each entry's RandomWeight. Storage capacities are computed on a thread-pool task.
 * BeginLoadTradeMetrics must be called first to start loading the builtin ship and measuring it,
 * and StorageCapacities then waits on that task. ShipFile looks the builtin ship up by ShipID on
 * every access.
 */
using System;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Localization;
using System.Collections.Generic;
using Garvetix.Simulation.Stasis;
using Halfling;
using System.Threading.Tasks;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.AI;
using Garvetix.Simulation.Doodads;
using Halfling.PortableHashing;
using Garvetix.Game.Gui.Build;

namespace Garvetix.Modes.Career.TradeRoutes
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal class TradeShipRules
    {
        [Serialize, PortableHash] public ID<BuiltinShipRules> ShipID;
        [Serialize, PortableHash] public ID<FactionRules> Faction;
        [Serialize, PortableHash] public Range<int> TierRange;
        [Serialize, PortableHash] public ID<ShipAIRules> AI;
        [Serialize, PortableHash] public float RandomWeight;
        [Serialize, PortableHash] public Time MultiThreadedSpawnDelay;
        [Serialize, PortableHash] public float StasisSpeed;
        [Serialize, PortableHash] public Time StasisTradeTime;
        [Serialize(Optional = true), PortableHash] public HashSet<ID<IAvoidableDoodad>> AvoidableDoodadTags;
        [Serialize(Optional = true), PortableHash] public float AvoidableDoodadBuffer;
        [Serialize, PortableHash] public float EmptyTileChance;
        [Serialize, PortableHash] public float TransferableCrew;

        private Task<ResourceStorageCapacities> _storageCapacities;

        public ShipFile ShipFile => GameApp.Rules.BuiltinShips[this.ShipID].File;

        public ResourceStorageCapacities StorageCapacities
        {
            get
            {
                // Task.Result blocks until loading finishes and rethrows any load failure wrapped
                // in an AggregateException. A task that was never started leaves the value null,
                // which leads to the exception below.
                ResourceStorageCapacities capacities = this._storageCapacities?.Result;
                if (capacities == null)
                    throw new InvalidOperationException("Attempting to retrieve trade ship storage capacities before beginning to load them.");
                return capacities;
            }
        }

        /// <summary>
        /// The wheel is filled only by the constructor, one entry per carried resource.
        /// </summary>
        public readonly FloatRouletteWheel<TradeShipResourceRules> ResourcesCarried = new FloatRouletteWheel<TradeShipResourceRules>();

        [GenericConstructor]
        protected TradeShipRules(GenericSerialReader reader, ProgressTracker pt)
        {
            reader.ReflectiveRead(this, false, pt);
            TradeShipResourceRules[] resources = reader.ReadFromPath<TradeShipResourceRules[]>("ResourcesCarried");
            foreach (TradeShipResourceRules resource in resources)
                this.ResourcesCarried.Add(resource, resource.RandomWeight);
        }

        public void BeginLoadTradeMetrics()
        {
            // The task is created once, and later calls reuse it rather than loading the ship
            // again.
            if (this._storageCapacities == null)
                this._storageCapacities = Task.Run<ResourceStorageCapacities>(this.LoadStorageCapacities);
        }

        private ResourceStorageCapacities LoadStorageCapacities()
        {
            // The fully loaded ship is disposed as soon as its capacities have been built from it.
            using (Ship ship = this.ShipFile.LoadFullShip(0, false, false, true, false, false, null, default))
                return new ResourceStorageCapacities(ship);
        }
    }
}
