/*
 * Holds the serialized settings for an FTL drive, creates the drive component from them, and
 * computes jump efficiency over tile distance.
 */
using Garvetix.Data;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts.Ftl
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "FtlDrive")]
    [ReflectivePortableHashing(Explicit = true)]
    class FtlDriveRules : OperationalPartComponentRules
    {
        /// <summary>
        /// IDs of resource storage components on the same part, resolved by the drive when it is
        /// added to the part; either one may be absent.
        /// </summary>
        [Serialize(Optional = true)]
        [PortableHash]
        public ID<PartComponentRules>? PowerStorage;

        [Serialize(Optional = true)]
        [PortableHash]
        public ID<PartComponentRules>? FuelStorage;

        /// <summary>
        /// Time, in the units of the fixed-update interval, for a full spin-down from a readiness
        /// of 1 to 0.
        /// </summary>
        [Serialize]
        public float SpinDownDuration;

        [Serialize(Optional = true), PortableHash]
        public float JumpEfficiency = 1;

        /// <summary>
        /// This scales <see cref="JumpEfficiency"/>, and refers to the distance
        /// you're jumping <i>in tiles</i> (squares in the grid). As the jump
        /// distance increases, efficiency decreases.
        /// </summary>
        [Serialize, PortableHash]
        public Range<float> JumpEfficiencyDistanceRange;

        [Serialize(Optional = true)]
        public MultiMediaEffectRules JumpOutMediaEffects;

        [Serialize(Optional = true)]
        public MultiMediaEffectRules JumpOutGateMediaEffects;

        [Serialize(Optional = true)]
        public MultiMediaEffectRules JumpInMediaEffects;

        [Serialize(Optional = true)]
        public MultiMediaEffectRules JumpInGateMediaEffects;

        public override PartComponent CreateComponent()
        {
            return new FtlDrive(this);
        }

        public float GetJumpEfficiency(float tileDist)
        {
            // Efficiency falls linearly across the distance range. With a range of 10 to 30 and a
            // distance of 20, InverseLerp gives 0.5, so the result is half of JumpEfficiency.
            return (1 - Mathx.InverseLerp(JumpEfficiencyDistanceRange, tileDist)) * JumpEfficiency;
        }
    }
}
