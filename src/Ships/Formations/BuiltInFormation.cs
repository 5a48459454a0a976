/*
 * Abstract base for formations that carry a serialized localization key for their name and an icon
 * sprite, both filled by subclasses or deserialization.
 */
using Garvetix.Localization;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Formations;

[ReflectiveSerialization(Explicit = true)]
[SerialBaseType(Explicit = true, ValueFieldName = "")]
[ReflectivePortableHashing(Explicit = true)]
internal abstract class BuiltInFormation : Formation
{
	[Serialize] public KeyString NameKey;
	[Serialize] public ISprite Icon;

	protected BuiltInFormation()
	{
	}
}
