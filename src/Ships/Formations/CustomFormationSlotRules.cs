/*
 * Serialized localization keys for a custom formation slot's letter and name.
 */
using Garvetix.Localization;
using Halfling.Serialization;

namespace Garvetix.Ships.Formations
{
	[ReflectiveSerialization(Explicit = true)]
	class CustomFormationSlotRules
	{
		[Serialize]
		public KeyString LetterKey, NameKey;
	}
}
