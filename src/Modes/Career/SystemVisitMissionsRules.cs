/*
 * Configuration data for system-visit missions, loaded by explicit serialization, where only
 * fields marked for hashing contribute to the portable hash.
 */
using Garvetix.Data;
using Garvetix.Modes.Career.Missions;
using Garvetix.Modes.Career.Missions.Rewards;
using Garvetix.Ships;
using Garvetix.Resources;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Timing;
using System.Collections.Generic;
using Halfling.PortableHashing;

namespace Garvetix.Modes.Career;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class SystemVisitMissionsRules
{
    /// <summary>
    /// Serialized but left out of the portable hash, unlike the other two fields.
    /// </summary>
    [Serialize] public ID<MissionMetatype> Metatype;
    /// <summary>
    /// Maps a tier number to a fame value.
    /// </summary>
    [Serialize, PortableHash, KeyValuePairNames(Key = "Tier", Value = "Fame")]
    public Dictionary<int, int> FamePrereqPerLowTier;
    [Serialize, PortableHash] public List<RewardSpawner> Rewards;
}
