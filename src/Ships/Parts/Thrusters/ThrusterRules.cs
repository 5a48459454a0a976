/*
 * Serialized, portably hashed rules for a thruster: force, commanded and uncommanded activation
 * bounds, ramp times, output smoothing, auto-fire permission and fuel draw, plus a factory for
 * Thruster components. Fuel draw is a list of storage and rate pairs, and the reader constructor
 * also accepts a single top-level FuelStorage with FuelUsagePerSecond and appends it as one more
 * entry.
 */
#define DEBUG
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Buffs;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Thrusters
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Thruster")]
    [ReflectivePortableHashing(Explicit = true)]
    internal class ThrusterRules : OperationalChainablePartComponentRules
    {
        /// <summary>
        /// Initialized to an empty list, which the reader constructor may append to.
        /// </summary>
        [Serialize(Optional = true, ReadContentOnly = true)]
        [PortableHash]
        public List<FuelUsageRules> FuelUsage = new List<FuelUsageRules>();

        [Serialize]
        [PortableHash]
        public BuffableFloat Force;

        [Serialize]
        [PortableHash]
        public BuffableFloat MinActivation;

        [Serialize]
        [PortableHash]
        public BuffableFloat MaxActivation;

        [Serialize]
        [PortableHash]
        public BuffableFloat MinUncommandedActivation;

        [Serialize]
        [PortableHash]
        public BuffableFloat MaxUncommandedActivation;

        [Serialize(Optional = true)]
        [PortableHash]
        public BuffableTime ActivationIncreaseTime;

        [Serialize(Optional = true)]
        [PortableHash]
        public BuffableTime ActivationRecoveryTime;

        /// <summary>
        /// The initializer supplies the value whenever the optional field is not read.
        /// </summary>
        [Serialize(Optional = true)]
        [PortableHash]
        public int ValueOutputSmoothing = 2;

        [Serialize(Optional = true)]
        [PortableHash]
        public bool AllowAutoFire = true;

        [ReflectiveSerialization(Explicit = true)]
        [ReflectivePortableHashing(Explicit = true)]
        public class FuelUsageRules
        {
            [Serialize]
            [PortableHash]
            public ID<PartComponentRules> FuelStorage;
            
            [Serialize]
            [PortableHash]
            public BuffableFloat FuelUsagePerSecond;
        }
        
        /// <summary>
        /// Field initializers run before this body, so FuelUsage exists before the reflective read
        /// and the append.
        /// </summary>
        [GenericConstructor]
        protected ThrusterRules(GenericSerialReader reader)
        {
            reader.ReflectiveRead(this);
            // Once a top-level FuelStorage is present, FuelUsagePerSecond is read from the top
            // level as well and the pair goes after any listed entries.
            if (reader.HasValueAt("FuelStorage"))
            {
                FuelUsage.Add(
                    new FuelUsageRules
                    {
                        FuelStorage = reader.ReadFromPath<ID<PartComponentRules>>("FuelStorage"),
                        FuelUsagePerSecond = reader.ReadFromPath<BuffableFloat>("FuelUsagePerSecond")
                    });
            }
        }

    
        /// <summary>
        /// Each call creates a new Thruster bound to these same rules.
        /// </summary>
        public override PartComponent CreateComponent()
        {
            return new Thruster(this);
        }
    }
}
