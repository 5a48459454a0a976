/*
 * Pairs a sprite, serialized under an empty alias, with an optional proportional-size flag
 * defaulting to false.
 */
using Halfling.Serialization;
using Halfling.Graphics;
using Halfling.Graphics.Text;

namespace Garvetix.Data;

[ReflectiveSerialization(Explicit = true)]
internal class TextSprite {
	[Serialize(Alias = "")] public ISprite Sprite;
	[Serialize(Optional = true)] public bool ProportionalSize = false;
}
