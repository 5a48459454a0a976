/*
 * Base for the pieces of a destroyed part. It keeps its owning part, reaches the ship, simulation
 * and game through that part, and carries its component rules. The part drives it through explicit
 * interface methods. These set Part on add, clear it after remove, and forward each call to a
 * protected virtual hook, and every hook does nothing by default. Components order by part
 * location, then by rule ID.
 */
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using System;

namespace Garvetix.Ships.Repairs;

internal abstract class DestroyedPartComponent : DestroyedPart.IDestroyedPartComponentMethods, IComparable<DestroyedPartComponent> {

	public DestroyedPart Part { get; private set; }

	public Ship Ship {
		get => this.Part?.Ship;
	}

	public Garvetix.Simulation.SimRoot Sim {
		get => this.Part?.Sim;
	}

	public Garvetix.Game.GameRoot Game {
		get => this.Part?.Game;
	}

	public PartComponentRules Rules { get; }

	protected DestroyedPartComponent(PartComponentRules rules) {
		if (rules is null) {
			throw new ArgumentNullException(nameof(rules));
		}
		this.Rules = rules;
	}

	/// <summary>
	/// A null other sorts first. Two components whose parts share a location compare by rule ID.
	/// Both must belong to a part, since Part is dereferenced.
	/// </summary>
	public int CompareTo(DestroyedPartComponent? pc) {
		if (pc is null) {
			return 1;
		} else {
			int r = this.Part.Location.CompareTo(pc.Part.Location);
			if (r == 0) {
				return this.Rules.ID.CompareTo(pc.Rules.ID);
			}
			return r;
		}
	}

	void DestroyedPart.IDestroyedPartComponentMethods.OnAddedToPart(DestroyedPart part) {
		this.Part = part;
		this.OnAddedToPart(part);
	}

	/// <summary>
	/// The hook runs while Part is still set, so overrides can still use Ship and Sim.
	/// </summary>
	void DestroyedPart.IDestroyedPartComponentMethods.OnRemovedFromPart(DestroyedPart part) {
		this.OnRemovedFromPart(part);
		this.Part = null;
	}

	void DestroyedPart.IDestroyedPartComponentMethods.OnPartAttaching(Ship ship) {
		this.OnPartAttaching(ship);
	}

	void DestroyedPart.IDestroyedPartComponentMethods.OnPartAttached() {
		this.OnPartAttached();
	}

	void DestroyedPart.IDestroyedPartComponentMethods.OnPartDetaching() {
		this.OnPartDetaching();
	}

	void DestroyedPart.IDestroyedPartComponentMethods.OnPartDetached(Ship ship) {
		this.OnPartDetached(ship);
	}

	protected virtual void OnAddedToPart(DestroyedPart part) {
		
	}

	protected virtual void OnRemovedFromPart(DestroyedPart part) {
		
	}

	protected virtual void OnPartAttaching(Ship ship) {
		
	}

	protected virtual void OnPartAttached() {
		
	}

	protected virtual void OnPartDetaching() {
		
	}

	protected virtual void OnPartDetached(Ship ship) {
		
	}

}
