using Garvetix.Localization;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.Career
{
	/// <summary>
	/// One title of the player's standing with a faction. The wanted factors scale how long and
	/// how hard the faction's police hunt a wanted player holding it.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class ReputationTitleRules
	{
		[Serialize] public KeyString NameKey;

		[Serialize, PortableHash] public int MinReputation;

		[Serialize, PortableHash] public float WantedDurationFactor = 1;

		[Serialize, PortableHash] public float WantedSearchRadiusFactor = 1;

		[Serialize, PortableHash] public int WantedPoliceCount;
	}
}
