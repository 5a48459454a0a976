/*
 * Serialized settings naming a decal group's source folders, its localized name key and its icon.
 */
using Garvetix.Localization;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.Serialization;

namespace Garvetix.Ships
{
	[ReflectiveSerialization(Explicit = true)]
	class DecalGroupRules
	{
		[Serialize] public AbsolutePath[] Folders;
		[Serialize] public KeyString NameKey;
		[Serialize] public ISprite Icon;
	}
}
