using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Modes.Career.Missions.Objectives;
using Garvetix.Modes.Career.Missions.Rewards;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.Missions
{
	/// <summary>
	/// A template of missions: their category, their texts, the objectives spawned for each
	/// mission of the type, its rewards and how long an offered mission stays open.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class MissionMetatype
	{
		[Serialize, PortableHash] public ID<MissionMetatype> ID;

		[Serialize, PortableHash] public ID<MissionCategory> CategoryID;

		/// <summary>
		/// Format keys of the title and description; their named arguments come from the
		/// objectives' string arguments.
		/// </summary>
		[Serialize] public string TitleFmtKey;

		[Serialize(Optional = true)] public string DescriptionFmtKey;

		[Serialize, PortableHash] public List<ObjectiveSpawner> Objectives;

		[Serialize(Optional = true), PortableHash] public List<RewardSpawner> Rewards = new List<RewardSpawner>();
	}
}
