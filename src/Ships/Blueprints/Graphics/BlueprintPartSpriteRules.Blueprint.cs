/*
 * Rules for a blueprint part drawn with a single atlas sprite, which they report as their only
 * blueprint atlas sprite and use to create the blueprint and destroyed-part sprite components.
 */
using System.Collections.Generic;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.UI;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Repairs;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Blueprints.Graphics;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "BlueprintSprite")]
[ReflectivePortableHashing(Explicit = true)]
internal class BlueprintPartSpriteRules : PartComponentRules
{
	[Serialize(Alias = "")] public AtlasSprite AtlasSprite;
	/// <summary>
	/// Optional and nullable, so it stays null when the data leaves it out.
	/// </summary>
	[Serialize(Optional = true)] public UIToggleModePair? ShowOnlyInToggleMode;

	public override BlueprintPartComponent CreateBlueprintComponent() => new BlueprintPartSprite(this);

	public override DestroyedPartComponent CreateDestroyedComponent() => new Repairs.Graphics.RedprintPartSprite(this);

	public override IEnumerable<AtlasSprite> GetBlueprintAtlasSprites()
	{
		yield return AtlasSprite;
	}
}
