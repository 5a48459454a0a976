using Garvetix.Ships.Parts;
using Halfling.Geometry;

namespace Garvetix.Ships.Blueprints.Graphics;

/// <summary>
/// The blueprint graphics of a component whose rules draw it themselves (an arc shield's arc):
/// while visible, the ship's blueprint renderer asks the rules to draw it with the blueprint each
/// frame, as the build tools draw a part being placed.
/// </summary>
internal class RulesRenderedCustomBlueprint : BaseBlueprintPartGraphicsComponent
{
	public RulesRenderedCustomBlueprint(PartComponentRules rules) : base(rules)
	{
	}

	protected override void CreateGraphics()
	{
		Ship.BlueprintRenderer.AddCustomBlueprint(this);
	}

	protected override void DestroyGraphics()
	{
		Ship.OptionalBlueprintRenderer?.RemoveCustomBlueprint(this);
	}

	/// <summary>
	/// Draws the component's blueprint at the part's place in ship space, with the part's rotation
	/// and flip, its validity, and its toggle modes.
	/// </summary>
	public void DrawBlueprint()
	{
		var ship = Ship;
		Rules.DrawBlueprint(Part.Rules, (Vector2)Part.Location, Part.Rotation * Halfling.Mathx.PI / 2f, Part.Rotation, Part.FlipX, Part.IsValid, false,
			(cell, rectType) => ship.BlueprintParts[cell, rectType],
			Part.GetToggleMode);
	}
}
