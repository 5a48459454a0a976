using System;
using Garvetix.Ships.Parts;

namespace Garvetix.Ships.Blueprints;

/// <summary>
/// Base for components of a blueprint part, created by PartComponentRules.CreateBlueprintComponent.
/// Lifecycle hooks are reached through the explicit interface, so BlueprintPart drives them, and
/// subclasses override the protected virtuals.
/// </summary>
internal abstract class BlueprintPartComponent : BlueprintPart.IBlueprintPartComponentMethods, IComparable<BlueprintPartComponent>
{
	public BlueprintPart Part { get; private set; }

	public Ship Ship => Part?.Ship;

	public Garvetix.Simulation.SimRoot Sim => Part?.Sim;

	public Garvetix.Game.GameRoot Game => Part?.Game;

	public PartComponentRules Rules { get; }

	protected BlueprintPartComponent(PartComponentRules rules)
	{
		Rules = rules ?? throw new ArgumentNullException(nameof(rules));
	}

	/// <summary>
	/// Orders by part location, then by component ID, and null sorts first. Both components must be
	/// attached to a part.
	/// </summary>
	public int CompareTo(BlueprintPartComponent? pc)
	{
		if (pc is null)
			return 1;
		int r = Part.Location.CompareTo(pc.Part.Location);
		if (r == 0)
			return Rules.ID.CompareTo(pc.Rules.ID);
		return r;
	}

	/// <summary>
	/// Part is set before the subclass hook, so overrides can already use Part and Ship.
	/// </summary>
	void BlueprintPart.IBlueprintPartComponentMethods.OnAddedToPart(BlueprintPart part)
	{
		Part = part;
		OnAddedToPart(part);
	}

	/// <summary>
	/// Part is cleared only after the hook, so overrides can still reach it.
	/// </summary>
	void BlueprintPart.IBlueprintPartComponentMethods.OnRemovedFromPart(BlueprintPart part)
	{
		OnRemovedFromPart(part);
		Part = null;
	}

	void BlueprintPart.IBlueprintPartComponentMethods.OnPartAttaching(Ship ship) => OnPartAttaching(ship);

	void BlueprintPart.IBlueprintPartComponentMethods.OnPartAttached() => OnPartAttached();

	void BlueprintPart.IBlueprintPartComponentMethods.OnPartDetaching() => OnPartDetaching();

	void BlueprintPart.IBlueprintPartComponentMethods.OnPartDetached(Ship ship) => OnPartDetached(ship);

	void BlueprintPart.IBlueprintPartComponentMethods.OnPartValidityChanged() => OnPartValidityChanged();

	void BlueprintPart.IBlueprintPartComponentMethods.OnPartUIToggleStatesChanged() => OnPartUIToggleStatesChanged();

	protected virtual void OnAddedToPart(BlueprintPart part)
	{
	}

	protected virtual void OnRemovedFromPart(BlueprintPart part)
	{
	}

	protected virtual void OnPartAttaching(Ship ship)
	{
	}

	protected virtual void OnPartAttached()
	{
	}

	protected virtual void OnPartDetaching()
	{
	}

	protected virtual void OnPartDetached(Ship ship)
	{
	}

	/// <summary>
	/// Called when the part turns valid or invalid (BlueprintPart.IsValid).
	/// </summary>
	protected virtual void OnPartValidityChanged()
	{
	}

	/// <summary>
	/// Called when a UI toggle of the part changes mode in the ship's metadata.
	/// </summary>
	protected virtual void OnPartUIToggleStatesChanged()
	{
	}
}
