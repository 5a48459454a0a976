/*
 * Groups part stats under a localization name key, mapping each stat rule ID to its values.
 */
using Garvetix;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Localization;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;

namespace Garvetix.Ships.Parts;

[ReflectiveSerialization(Explicit = true)]
internal class PartStatsCategory
{
	[Serialize]
	public KeyString NameKey;

	[Serialize]
	public Dictionary<ID<PartStatRules>, PartStatValues> Stats;
}
