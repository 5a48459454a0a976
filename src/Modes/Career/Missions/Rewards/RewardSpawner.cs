using Halfling;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.Missions.Rewards
{
	/// <summary>
	/// Rules for one reward of a mission: money and fame, each drawn from its range when the
	/// mission is made.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class RewardSpawner
	{
		[Serialize(Optional = true), PortableHash] public Range<int> Money;

		[Serialize(Optional = true), PortableHash] public Range<int> Fame;

		public void SpawnReward(Mission mission, Rand rand)
		{
			mission.RewardMoney += rand.Int32(Money);
			mission.RewardFame += rand.Int32(Fame);
		}
	}
}
