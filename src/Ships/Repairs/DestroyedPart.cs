/*
 * Represents a destroyed ship part built from part rules, holding the destroyed components its
 * rules allow for its rotation and flip. Components are kept in a list and in a map by component
 * ID. Each component gets lifecycle calls through the nested interface: added-to-part first, then
 * attaching and attached if the part is already on a ship, and the reverse on removal. The part's
 * own attach and detach overrides forward to every component. Door lookups go to the ship's
 * destroyed doors, not its live ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;

namespace Garvetix.Ships.Repairs;

internal class DestroyedPart : CommonBasePart {

	public IEnumerable<DestroyedPartComponent> Components {
		get => this._components;
	}

	private readonly List<DestroyedPartComponent> _components = [];
	private readonly Dictionary<ID<PartComponentRules>, DestroyedPartComponent> _componentsByID = [];

	public Part? MatchingPhysicalPart {
		get => this.Ship?.Parts.GetMatchingPart(this);
	}

	public BlueprintPart? MatchingBlueprintPart {
		get => this.Ship?.BlueprintParts.GetMatchingPart(this);
	}

	public DestroyedPart(PartRules rules, IntVector2 loc, int rot, bool flipX) : base(rules, loc, rot, flipX) {
		// Components are collected first and added as one batch, so all are registered before any
		// receives a lifecycle call.
		using var components = TempList<DestroyedPartComponent>.Alloc();
		foreach (var destroyedComponent in rules.DestroyedComponents) {
			// A rotation filter must match exactly, and the flip filter is consulted only inside
			// it. For example, OnlyWithRotation 1 with OnlyWithFlip false keeps the component only
			// for rotation 1 unflipped.
			if (destroyedComponent.OnlyWithRotation is int ownrot) {
				if (ownrot != rot) {
					continue;
				}
				if (destroyedComponent.OnlyWithFlip is bool ownwflip) {
					if (ownwflip != flipX) {
						continue;
					}
				}
			}
			components.Add(destroyedComponent.CreateDestroyedComponent());
		}
		this.AddComponents(components);
	}

	public void AddComponent(DestroyedPartComponent component) {
		if (component == null) {
			throw new ArgumentNullException(nameof(component));
		}

		_components.Add(component);
		// Component IDs must be unique within a part, because Dictionary.Add throws on a repeat.
		_componentsByID.Add(component.Rules.ID, component);

		IDestroyedPartComponentMethods methods = component;
		methods.OnAddedToPart(this);
		// If the part is not on a ship yet, the attach calls come later from OnAttaching and
		// OnAttached, which reach every stored component.
		if (this.Ship is not null) {
			methods.OnPartAttaching(this.Ship);
			methods.OnPartAttached();
		}
	}

	public void AddComponents(IList<DestroyedPartComponent> components) {
		if (components is null) {
			throw new ArgumentNullException(nameof(components));
		}

		// The first pass registers every component, so during the second pass's callbacks
		// GetComponent can already find any sibling.
		for (int i = 0; i < components.Count; i++) {
			DestroyedPartComponent component = components[i];
			_components.Add(component);
			_componentsByID.Add(component.Rules.ID, component);
		}

		for (int i = 0; i < components.Count; i++) {
			IDestroyedPartComponentMethods methods = components[i];
			methods.OnAddedToPart(this);
			if (this.Ship is not null) {
				methods.OnPartAttaching(this.Ship);
				methods.OnPartAttached();
			}
		}
	}

	public void RemoveComponent(DestroyedPartComponent component) {
		if (component == null) {
			throw new ArgumentNullException(nameof(component));
		}

		// The detach calls run before OnRemovedFromPart, because that call sets the component's
		// Part, and with it its Ship, to null.
		_components.Remove(component);
		_componentsByID.Remove(component.Rules.ID);

		IDestroyedPartComponentMethods methods = component;
		if (this.Ship is not null) {
			methods.OnPartDetaching();
			methods.OnPartDetached(this.Ship);
		}
		methods.OnRemovedFromPart(this);
	}

	/// <summary>
	/// Throws InvalidOperationException both when the ID is absent and when its component is not a
	/// T. It never returns null.
	/// </summary>
	public T GetComponent<T>(ID<PartComponentRules> id) where T : class {
		if (_componentsByID.TryGetValue(id, out var part)) {
			if (part is not T result) {
				throw new InvalidOperationException($"Component '{id}' in part '{this.Rules.ID}' is not of type '{typeof(T)}'.");
			}
			return result;
		}
		throw new InvalidOperationException($"No component named '{id}' in part '{this.Rules.ID}'.");
	}

	public IEnumerable<DestroyedDoor> GetDestroyedDoors() {
		// Yields the destroyed doors at the door locations the part's rectangle touches. The
		// enumeration is lazy, so the ship is read as it is walked.
		foreach (var loc in DoorsManager.GetAllDoorLocationsFor(this.Rect)) {
			if (this.Ship.DestroyedDoors[loc] is DestroyedDoor destroyedDoor) {
				yield return destroyedDoor;
			}
		}
	}
	
	protected sealed override void OnAttaching(Ship ship) {
		foreach (DestroyedPartComponent component in _components) {
			((IDestroyedPartComponentMethods)component).OnPartAttaching(ship);
		}
	}

	protected sealed override void OnAttached() {
		foreach (DestroyedPartComponent component in _components) {
			((IDestroyedPartComponentMethods)component).OnPartAttached();
		}
	}

	protected sealed override void OnDetaching() {
		foreach (DestroyedPartComponent component in _components) {
			((IDestroyedPartComponentMethods)component).OnPartDetaching();
		}
	}

	protected sealed override void OnDetached(Ship ship) {
		foreach (DestroyedPartComponent component in _components) {
			((IDestroyedPartComponentMethods)component).OnPartDetached(ship);
		}
	}

	protected override bool ShipHasDoorAt(IntVector2 cell, TravelDirection dir) {
		return this.Ship.DestroyedDoors.HasDoorAt(cell, dir);
	}

	/// <summary>
	/// DestroyedPartComponent implements these hooks explicitly, so they are reached only through
	/// this interface, as the part's casts do.
	/// </summary>
	public interface IDestroyedPartComponentMethods {
		public void OnAddedToPart(DestroyedPart part);
		public void OnRemovedFromPart(DestroyedPart part);
		public void OnPartAttaching(Ship ship);
		public void OnPartAttached();
		public void OnPartDetaching();
		public void OnPartDetached(Ship ship);
	}

}
