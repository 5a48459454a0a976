using Garvetix.Localization;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.Pvp.Elimination
{
	/// <summary>
	/// One victory condition offered in the elimination lobby: a team is out once it has lost
	/// DestructionGoal of its starting strength.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class VictoryCondition
	{
		/// <summary>
		/// Fraction of a team's starting strength that must be destroyed, from 0 to 1; the name
		/// shows it as a percentage.
		/// </summary>
		[Serialize] [PortableHash] public float DestructionGoal;

		/// <summary>
		/// Format key of the name; its argument is the goal in percent.
		/// </summary>
		[Serialize] public string NameFmtKey;

		[Serialize(Optional = true)] public bool IsDefault;
	}
}
