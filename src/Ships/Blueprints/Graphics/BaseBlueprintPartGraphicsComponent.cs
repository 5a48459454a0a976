/*
 * Keeps a blueprint part's graphics created exactly when the current blueprint graphics mode calls
 * for them. Subclasses supply only creation and teardown, while attach, detach and mode refreshes
 * drive the shared created flag.
 */
using System;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;

namespace Garvetix.Ships.Blueprints.Graphics;

internal abstract class BaseBlueprintPartGraphicsComponent : BlueprintPartComponent
{
	private bool _graphicsCreated;

	protected BaseBlueprintPartGraphicsComponent(PartComponentRules rules) : base(rules)
	{
	}

	public void RefreshVisibility(BlueprintGraphicsMode mode)
	{
		bool shouldBeVisible = GetIsVisible(mode);
		// Only a change of state acts, so repeated calls with the same mode never create or
		// destroy graphics twice.
		if(shouldBeVisible && !_graphicsCreated)
		{
			CreateGraphics();
			_graphicsCreated = true;
		}
		else if(!shouldBeVisible && _graphicsCreated)
		{
			DestroyGraphics();
			_graphicsCreated = false;
		}
	}

	private bool GetIsVisible(BlueprintGraphicsMode mode) => mode switch
	{
		BlueprintGraphicsMode.Full => true,
		BlueprintGraphicsMode.Delta => Part.MatchingPhysicalPart == null && Part.MatchingDestroyedPart == null,
		_ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
	};

	public bool IsVisible => _graphicsCreated;

	protected sealed override void OnPartAttached()
	{
		if(Ship.OptionalBlueprintRenderer != null && Sim != null)
			RefreshVisibility(Sim.Overlays.BlueprintGraphicsMode);
	}

	protected sealed override void OnPartDetaching()
	{
		// Detaching tears down whatever an attach or a refresh left created.
		if(_graphicsCreated)
		{
			DestroyGraphics();
			_graphicsCreated = false;
		}
	}

	protected abstract void CreateGraphics();
	protected abstract void DestroyGraphics();
}
