using Halfling.Developer.Editing;
using Halfling.Serialization;
using Garvetix.Ships.Rendering;

namespace Garvetix.Backgrounds
{
	/// <summary>
	/// One kind of object scattered over a background style (BackgroundStyleRules.Objects); the
	/// BackgroundRenderer keeps a map of regions for each.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	class BackgroundObjectRules
	{
		/// <summary>
		/// The object's images, packed with the objects of every style into the background atlas.
		/// </summary>
		[Serialize(Optional = true), Editable]
		public AtlasSprite? Sprite;
	}
}
