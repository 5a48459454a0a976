/*
 * Shows one sprite for a part that tracks how full a sibling resource storage is, and plays its
 * animation at a speed driven by optional sibling toggle and value components. Sibling components
 * are resolved when the component is added to a part. The quad is built once the part is attached
 * to a ship, and every change in stored resources picks the sprite again through the rules'
 * GetAtlasSprite. Location, rotation and animation-speed changes update the quad in place, and
 * detaching drops it.
 */
using Garvetix.Data;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Rendering;
using Halfling.Gui.Quick;
using Halfling.Graphics;
using Halfling;
using static Halfling.Extensions;
using Halfling.Serialization;
using Halfling.Geometry;
using Halfling.PortableHashing;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts.Graphics;

internal class PartResourceSprites : ChainablePartComponent
{
	private ManagedShipQuad _quad;
	private IResourceStorage _resourceStorage;
	private IPartComponentToggle _animationToggle;
	private IPartComponentValue _animationSpeedFactor;

	public PartResourceSpritesRules Rules { get; }

	public PartResourceSprites(PartResourceSpritesRules rules)
		: base (rules)
	{
		Rules = rules;
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_resourceStorage, "ResourceStorage");
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_animationToggle, "AnimationToggle");
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_animationSpeedFactor, "AnimationSpeedFactor");
	}

	protected override void OnAddedToPart2(Part part)
	{
		_resourceStorage = part.GetComponent<IResourceStorage>(Rules.ResourceStorage);
		if (Rules.AnimationToggle is not null)
		{
			_animationToggle = part.GetComponent<IPartComponentToggle>(Rules.AnimationToggle.GetValueOrDefault());
			// Toggle changes go to the same handler as speed-factor changes, since both only
			// recompute the animation speed.
			_animationToggle.ToggleChanged += OnAnimationSpeedFactorChanged;
		}
		if (Rules.AnimationSpeedFactor is not null)
		{
			_animationSpeedFactor = part.GetComponent<IPartComponentValue>(Rules.AnimationSpeedFactor.GetValueOrDefault());
			// ValueChanged is subscribed here, so the value component must support change
			// notifications; a roof-opacity value throws on subscription.
			_animationSpeedFactor.ValueChanged += OnAnimationSpeedFactorChanged;
		}
	}

	protected override void OnRemovedFromPart2(Part part)
	{
		_resourceStorage = null;
		if (_animationToggle is not null)
		{
			_animationToggle.ToggleChanged -= OnAnimationSpeedFactorChanged;
			_animationToggle = null;
		}
		if (_animationSpeedFactor is not null)
		{
			_animationSpeedFactor.ValueChanged -= OnAnimationSpeedFactorChanged;
			_animationSpeedFactor = null;
		}
	}

	protected override void OnPartAttached()
	{
		// Needs _resourceStorage from OnAddedToPart2 and the ship's renderer, so it can only run
		// once the part is on a ship.
		_resourceStorage.ResourcesChanged += OnResourceChanged;
		CreateQuad();
		UpdateSprite();
	}

	protected override void OnPartDetaching()
	{
		_quad.Sprite = null;
		_quad = null;
		_resourceStorage.ResourcesChanged -= OnResourceChanged;
	}

	private void OnResourceChanged(object sender, EventArgs e)
	{
		UpdateSprite();
	}

	protected override void OnLocationChanged()
	{
		// The quad is null before attach and after detach, so position updates in that window are
		// ignored.
		if (_quad is not null)
		{
			_quad.Location = ShipLocation;
		}
	}

	protected override void OnRotationChanged()
	{
		if (_quad is not null)
		{
			_quad.Rotation = (Direction)ShipAngle;
		}
	}

	private void OnAnimationSpeedFactorChanged(object sender, EventArgs e)
	{
		_quad?.UpdateAnimationSpeedFactor(GetAnimSpeedFactor(), Part.Sim?.Clock);
	}

	private void CreateQuad()
	{
		_quad = new ManagedShipQuad(
			Ship.Renderer.GetLayerQuads(Rules.Layer),
			null,
			0,
			Part.FlipX,
			ShipLocation,
			Vector2.Zero,
			(Direction)ShipAngle,
			Ship.WorldUniformScale,
			Color.White,
			Ship.Rules.RenderLayers[Rules.Layer].Inflate,
			1f,
			Part.Sim?.Clock
		);
	}

	private void UpdateSprite()
	{
		_quad.SetSprite(Rules.GetAtlasSprite(_resourceStorage.Resources, _resourceStorage.MaxResources), Part.Sim?.Clock);
		_quad.UpdateAnimationSpeedFactor(GetAnimSpeedFactor(), Part.Sim?.Clock);
	}

	private float GetAnimSpeedFactor()
	{
		float speedFactor;
		// A missing toggle counts as on and a missing speed value counts as 1; magnitudes under
		// 0.0001 snap to exactly 0 so that tiny values stop the animation.
		if (_animationToggle is null || _animationToggle.IsToggleOn)
		{
			speedFactor = _animationSpeedFactor?.Value ?? 1;
			if (Math.Abs(speedFactor) < 0.0001) speedFactor = 0;
		}
		else
		{
			speedFactor = 0;
		}
		// The factor is the parameter of an unclamped lerp across AnimationSpeedFactorRenormalize:
		// with the default (0, 1) range 0.5 stays 0.5, while a range of (1, 2) turns 0 into 1.
		return Mathx.UnclampedLerp(Rules.AnimationSpeedFactorRenormalize, speedFactor);
	}
}
