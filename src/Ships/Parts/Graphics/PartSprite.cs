/*
 * Draws a single sprite for an operational part, choosing a random variant by a value derived from
 * the part's ship location and a damage level by the part's damage or construction progress. The
 * quad exists only while the part is operational. Health or construction events, color changes,
 * movement and animation resets rebuild its data through RefreshQuad. The trigger and color
 * sources are sibling components resolved when this component joins a part.
 */
using Garvetix.Ships.Parts.Construction;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling;
using Halfling.Graphics;
using System;

namespace Garvetix.Ships.Parts.Graphics;

internal partial class PartSprite : OperationalChainablePartComponent
{
	private ManagedAtlasQuad _quad;
	private IPartComponentTrigger _resetAnimationTrigger;
	private IPartComponentColor _getColorFrom;
	/// <summary>
	/// Clock time at which the current animation started; set when the part becomes operational and
	/// whenever the reset trigger fires.
	/// </summary>
	private float _animStartTime;

	public PartSpriteRules Rules { get; }

	public PartSprite(PartSpriteRules rules)
		: base(rules)
	{
		Rules = rules;
	}

	protected sealed override void OnAddedToPart3(Part part)
	{
		if (Rules.ResetAnimationTrigger is not null)
		{
			_resetAnimationTrigger = part.GetComponent<IPartComponentTrigger>(Rules.ResetAnimationTrigger.GetValueOrDefault());
			_resetAnimationTrigger.Triggered += OnResetAnimation;
		}
		if (Rules.GetColorFrom is not null)
		{
			_getColorFrom = part.GetComponent<IPartComponentColor>(Rules.GetColorFrom.GetValueOrDefault());
			_getColorFrom.ColorChanged += OnColorChanged;
		}
	}

	protected sealed override void OnRemovedFromPart3(Part part)
	{
		if (_resetAnimationTrigger is not null)
		{
			_resetAnimationTrigger.Triggered -= OnResetAnimation;
			_resetAnimationTrigger = null;
		}
		if (_getColorFrom is not null)
		{
			_getColorFrom.ColorChanged -= OnColorChanged;
			_getColorFrom = null;
		}
	}

	protected sealed override void OnOperational()
	{
		int uniqueValue = GetShipCellHash(Part.Location);
		// C# remainders keep the sign of the dividend, so Abs keeps the index in range: a hash of
		// -7 with 3 variants gives -1 and then 1.
		int randomIndex = Mathx.Abs(uniqueValue % Rules.RandomDamageLevelSprites.Length);
		float damageFraction =
			Rules.UseConstructionProgressAsDamage
				? PartConstructionTracker.GetConstructionTracker(Part).Color.R
				: Part.DamageFraction;
		AtlasSprite sprite = Rules.GetAtlasSpriteForDamage(randomIndex, damageFraction);
		_animStartTime = (float)sprite.GetAnimationStartTime(Part.Sim?.Clock);
		_quad = Ship.Renderer.GetLayerQuads(Rules.Layer).CreateQuad(MakeQuad(sprite, uniqueValue), sprite.SubLayerIndex);
		// Only variants with several levels can change sprite with damage, so without them no
		// health or construction events are subscribed.
		if (Rules.HasDamageLevels)
		{
			if (Rules.UseConstructionProgressAsDamage)
			{
				PartConstructionTracker.GetConstructionTracker(Part).ColorChanged += OnConstructionColorChanged;
			}
			else
			{
				Part.HealthChanged += OnHealthChanged;
			}
		}
	}

	protected sealed override void OnNonOperational()
	{
		if (Rules.HasDamageLevels)
		{
			if (Rules.UseConstructionProgressAsDamage)
			{
				PartConstructionTracker.GetConstructionTracker(Part).ColorChanged -= OnConstructionColorChanged;
			}
			else
			{
				Part.HealthChanged -= OnHealthChanged;
			}
		}
		if (_quad is not null)
		{
			_quad.Dispose();
			_quad = null;
		}
	}

	protected override void OnLocationChanged()
	{
		RefreshQuad();
	}

	protected override void OnRotationChanged()
	{
		RefreshQuad();
	}

	private void OnColorChanged(object sender, EventArgs e)
	{
		RefreshQuad();
	}

	private void OnResetAnimation(object sender, EventArgs e)
	{
		if (Part is null)
		{
			return;
		}
		_animStartTime = (float)Part.Sim.Clock.Time;
		RefreshQuad();
	}

	private void OnHealthChanged(Part part, int oldHealth, int newHealth)
	{
		RefreshQuad();
	}

	private void OnConstructionColorChanged(object sender, EventArgs e)
	{
		RefreshQuad();
	}

	private void RefreshQuad()
	{
		// The quad is null when the part is not operational, so events that arrive then are
		// ignored; otherwise the sprite is chosen again and the quad's data is replaced in place.
		if (_quad is not null)
		{
			int uniqueValue = GetShipCellHash(Part.Location);
			int randomIndex = Mathx.Abs(uniqueValue % Rules.RandomDamageLevelSprites.Length);
			float damageFraction =
				Rules.UseConstructionProgressAsDamage
					? PartConstructionTracker.GetConstructionTracker(Part).Color.R
					: Part.DamageFraction;
			AtlasSprite sprite = Rules.GetAtlasSpriteForDamage(randomIndex, damageFraction);
			_quad.Data = MakeQuad(sprite, uniqueValue);
		}
	}
}
