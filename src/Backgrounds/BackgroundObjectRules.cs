using Halfling.Developer.Editing;
using Halfling.Serialization;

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
	}
}
