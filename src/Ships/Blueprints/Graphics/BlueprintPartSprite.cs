using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Parts.UI;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Blueprints.Graphics;

/// <summary>
/// The single blueprint sprite of a part, drawn over the part's cells on the blueprint overlay:
/// with the blueprint material while the part is valid, with the invalid material while it is
/// not. With ShowOnlyInToggleMode it shows only while that UI toggle of the part is in that mode.
/// </summary>
internal class BlueprintPartSprite : BaseBlueprintPartGraphicsComponent
{
	public new BlueprintPartSpriteRules Rules { get; }

	private ManagedShipQuad? _quad;
	private bool _quadIsValid;

	public BlueprintPartSprite(BlueprintPartSpriteRules rules) : base(rules)
	{
		Rules = rules;
	}

	protected override void CreateGraphics()
	{
		_quadIsValid = Part.IsValid;
		var renderer = Ship.BlueprintRenderer;
		_quad = new ManagedShipQuad(
			_quadIsValid ? renderer.PartQuads : renderer.InvalidPartQuads,
			GetShownSprite(),
			0,
			Part.FlipX,
			((Rect)Part.Rect).Center,
			Vector2.Zero,
			(Direction)(Part.Rotation * Mathx.PI / 2f),
			Ship.WorldUniformScale,
			Color.White,
			0f,
			1f,
			Part.Sim?.Clock);
	}

	protected override void DestroyGraphics()
	{
		// The sprite is cleared before the reference is dropped, so the quad leaves its layer.
		if (_quad is not null)
		{
			_quad.Sprite = null;
			_quad = null;
		}
	}

	/// <summary>
	/// Valid and invalid sprites are drawn in different layers, so the quad moves to the other
	/// layer.
	/// </summary>
	protected override void OnPartValidityChanged()
	{
		if (_quad is not null && _quadIsValid != Part.IsValid)
		{
			DestroyGraphics();
			CreateGraphics();
		}
	}

	protected override void OnPartUIToggleStatesChanged()
	{
		if (_quad is not null)
			_quad.Sprite = GetShownSprite();
	}

	/// <summary>
	/// The sprite, or null while the part's toggle is not in the mode the rules ask for.
	/// </summary>
	private AtlasSprite? GetShownSprite()
	{
		if (Rules.ShowOnlyInToggleMode is { } toggleMode)
		{
			// A toggle left at its default is not in the metadata; its rules' default applies.
			int mode = Part.GetToggleMode(toggleMode.ToggleID) ?? GetDefaultMode(toggleMode.ToggleID);
			if (mode != toggleMode.Mode)
				return null;
		}
		return Rules.AtlasSprite;
	}

	private int GetDefaultMode(ID<PartToggleGuiRules> toggleID)
	{
		foreach (var component in Part.Rules.Components)
		{
			if (component is PartUIToggleRules toggle && toggle.ToggleID == toggleID)
				return toggle.Default;
		}
		return 0;
	}
}
