using Garvetix.Data;
using Garvetix.Modes.Career.Missions;
using Garvetix.Resources;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;
using System;

namespace Garvetix.Modes.Career;

/// <summary>
/// Rules for resource-delivery missions. Metatype is serialized but left out of the portable hash.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class ResourceDeliveryMissionRules
{
    [Serialize] public ID<MissionMetatype> Metatype;

    /// <summary>
    /// One resource a delivery mission may ask for; an entry is chosen at random by RandomWeight.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    public class DeliveryTypeRules
    {
        [Serialize, PortableHash] public ID<ResourceRules> ResourceType;
        // How many resources the player must deliver
        [Serialize, PortableHash] public Range<int> Quantity;
        // Weight for random resource selection.
        [Serialize(Optional = true), PortableHash]
        public float RandomWeight = 1;
        // Round the delivery quantity to this multiple (e.g. multiple of 5):
        [Serialize(Optional = true), PortableHash] public int RoundQuantityToMultiple = 1;
    }

    [Serialize, PortableHash] public Time TimeLimit;
    // How many simultaneous delivery missions can be open per station
    [Serialize, PortableHash] public int SimultaneousMissionsPerStation;
    // How much money to give rewards for each unit of resource the player hypothetically sold
    [Serialize, PortableHash] public float RewardMoneyPerSellPrice;
    // Round the reward money to this multiple (e.g. multiple of 5)
    [Serialize(Optional = true), PortableHash] public int RoundRewardMoneyToMultiple = 1;
    /// <summary>
    /// The pool that DeliveryTypeRules entries are chosen from; required in data.
    /// </summary>
    [Serialize, PortableHash] public DeliveryTypeRules[] DeliveryTypes;
}
