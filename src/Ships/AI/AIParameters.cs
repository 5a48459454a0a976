/*
 * Holds optional AI tuning values that are serialized, portable-hashed, folded into a multiplayer
 * integrity hash, and copied field by field by Clone.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.AI
{
    /// <summary>
    /// Configurable AI variables that aren't dependent on ship state and are constant.
    /// Each of the other ai modules can then use this information to change their behavior.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal class AIParameters : ICloneable<AIParameters>
    {
        [Serialize(Optional = true), PortableHash]
        public float? PatrolRadius;
        [Serialize(Optional = true), PortableHash]
        public bool PatrolAroundWorldOrigin;
        [Serialize(Optional = true), PortableHash]
        public float? TargetAcquireRangeFromOrigin;
        [Serialize(Optional = true), PortableHash]
        public float? TargetUnacquireRangeFromOrigin;
        [Serialize(Optional = true), PortableHash]
        public float? StasisSpeed;
        [Serialize(Optional = true), PortableHash]
        public ObjectID? FleetLeader;

        /// <summary>
        /// Hashes every field in a fixed order, so reordering the calls changes the hash. A null
        /// float is hashed as NaN and a null FleetLeader as the default ObjectID, so those nulls
        /// hash the same as NaN or a default ID.
        /// </summary>
        public void GetIntegrityHash(IntegrityHash iHash)
        {
            (PatrolRadius ?? float.NaN).GetIntegrityHash(iHash);
            PatrolAroundWorldOrigin.GetIntegrityHash(iHash);
            (TargetAcquireRangeFromOrigin ?? float.NaN).GetIntegrityHash(iHash);
            (TargetUnacquireRangeFromOrigin ?? float.NaN).GetIntegrityHash(iHash);
            (StasisSpeed ?? float.NaN).GetIntegrityHash(iHash);
            FleetLeader.GetValueOrDefault().GetIntegrityHash(iHash);
        }

        #region ICloneable

        object System.ICloneable.Clone() => Clone();
        /// <summary>
        /// Copies each field one to one; every field is a value type or nullable value type, so the
        /// clone shares no state with this instance.
        /// </summary>
        public AIParameters Clone() => new AIParameters()
        {
            PatrolRadius = PatrolRadius,
            PatrolAroundWorldOrigin = PatrolAroundWorldOrigin,
            TargetAcquireRangeFromOrigin = TargetAcquireRangeFromOrigin,
            TargetUnacquireRangeFromOrigin = TargetUnacquireRangeFromOrigin,
            StasisSpeed = StasisSpeed,
            FleetLeader = FleetLeader
        };

        #endregion
    }
}
