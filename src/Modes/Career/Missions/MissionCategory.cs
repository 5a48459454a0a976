using Garvetix.Data;
using Garvetix.Localization;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.Missions
{
	/// <summary>
	/// A group of mission metatypes, such as deliveries or bounties, named in the mission log.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class MissionCategory
	{
		[Serialize, PortableHash] public ID<MissionCategory> ID;

		[Serialize] public KeyString NameKey;
	}
}
