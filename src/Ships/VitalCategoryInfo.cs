/*
 * Serialized pairing of a part category with the localization key of its warning.
 */
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Ships.Parts;
using Halfling.Serialization;

namespace Garvetix.Ships
{
	[ReflectiveSerialization(Explicit = true)]
	class VitalCategoryInfo
	{
		[Serialize] public ID<PartCategory> Category;
		[Serialize] public KeyString WarningKey;
	}

}
