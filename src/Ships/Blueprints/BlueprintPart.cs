using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Blueprints.Buffs;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Repairs;
using Halfling.Geometry;
using Halfling.Pooling;

namespace Garvetix.Ships.Blueprints;

/// <summary>
/// A part of a ship's blueprint: what the player designed, which the crew builds physical parts
/// from. It holds blueprint components built from its rules (its graphics, its buff providers),
/// indexed by component ID, receives the buffs of blueprint buff providers, and is valid or
/// invalid as its BlueprintPartsManager last judged it.
/// </summary>
internal class BlueprintPart : CommonBasePart, BlueprintPartsManager.IBlueprintPartMembers, IBuffReceiver<BlueprintPartBuffProvider, BlueprintPart>
{
	public IEnumerable<BlueprintPartComponent> Components => _components;

	private readonly List<BlueprintPartComponent> _components = new List<BlueprintPartComponent>();
	private readonly Dictionary<ID<PartComponentRules>, BlueprintPartComponent> _componentsByID = new Dictionary<ID<PartComponentRules>, BlueprintPartComponent>();
	private Dictionary<BuffType, float>? _buffs;

	public Part? MatchingPhysicalPart => Ship?.Parts.GetMatchingPart(this);

	public DestroyedPart? MatchingDestroyedPart => Ship?.DestroyedParts.GetMatchingPart(this);

	/// <summary>
	/// Why the manager last found the part invalid; None while it is valid.
	/// </summary>
	public InvalidReasons InvalidReasons { get; private set; }

	public bool IsValid => InvalidReasons == InvalidReasons.None;

	/// <summary>
	/// The buffs that blueprint buff providers give the part, by type; null while it has none.
	/// </summary>
	public IReadOnlyDictionary<BuffType, float>? Buffs => _buffs;

	/// <summary>
	/// Raised with the buff type when a buff is added to the part, changes value, or is removed.
	/// </summary>
	public event Action<BuffType>? BuffChanged;

	/// <summary>
	/// A lightweight part gets only the components its rules include in lightweight blueprint
	/// updates (IncludeInLightweightBlueprintUpdates), as when parts are added only to test a
	/// change's validity.
	/// </summary>
	public BlueprintPart(PartRules rules, IntVector2 loc, int rot, bool flipX, bool lightweight = false)
		: base(rules, loc, rot, flipX)
	{
		// Only components whose filters match this placement are created. The flip filter is
		// checked only when a rotation filter is set, as for destroyed parts.
		using var components = TempList<BlueprintPartComponent>.Alloc();
		foreach (var blueprintComponent in rules.BlueprintComponents)
		{
			if (lightweight && !blueprintComponent.IncludeInLightweightBlueprintUpdates)
				continue;
			if (blueprintComponent.OnlyWithRotation is int ownRot)
			{
				if (ownRot != rot)
					continue;
				if (blueprintComponent.OnlyWithFlip is bool ownFlip && ownFlip != flipX)
					continue;
			}
			components.Add(blueprintComponent.CreateBlueprintComponent());
		}
		AddComponents(components);
	}

	public void AddComponents(IList<BlueprintPartComponent> components)
	{
		if (components is null)
			throw new ArgumentNullException(nameof(components));

		// Runs in two passes. The lists are filled first, so a callback that looks up a sibling
		// component by ID can find it.
		for (int i = 0; i < components.Count; i++)
		{
			_components.Add(components[i]);
			_componentsByID.Add(components[i].Rules.ID, components[i]);
		}

		for (int i = 0; i < components.Count; i++)
		{
			IBlueprintPartComponentMethods methods = components[i];
			methods.OnAddedToPart(this);
			if (Ship is not null)
			{
				methods.OnPartAttaching(Ship);
				methods.OnPartAttached();
			}
		}
	}

	/// <summary>
	/// Never returns null. It throws if the ID is absent or if the component is not a T.
	/// </summary>
	public T GetComponent<T>(ID<PartComponentRules> id) where T : class
	{
		if (_componentsByID.TryGetValue(id, out var component))
		{
			if (component is not T result)
				throw new InvalidOperationException($"Component '{id}' in part '{Rules.ID}' is not of type '{typeof(T)}'.");
			return result;
		}
		throw new InvalidOperationException($"No component named '{id}' in part '{Rules.ID}'.");
	}

	/// <summary>
	/// Yields the blueprint doors on the door slots of the part's rectangle.
	/// </summary>
	public IEnumerable<BlueprintDoor> GetBlueprintDoors()
	{
		foreach (var loc in DoorsManager.GetAllDoorLocationsFor(Rect))
		{
			if (Ship.BlueprintDoors[loc] is BlueprintDoor blueprintDoor)
				yield return blueprintDoor;
		}
	}

	/// <summary>
	/// The part's UI toggle modes as the ship's metadata holds them; null for a toggle left at its
	/// default.
	/// </summary>
	public int? GetToggleMode(ID<PartToggleGuiRules> toggleID)
	{
		if (Ship is null)
			return null;
		var psd = new PartSaveData(Rules.ID, Location, Rotation, FlipX);
		return Ship.Metadata.PartUIToggleStates.TryGetValue((psd, toggleID), out int mode) ? mode : null;
	}

	/// <summary>
	/// Called when a UI toggle of the part changed mode in the ship's metadata, so components that
	/// show a toggle's state refresh.
	/// </summary>
	public void OnPartUIToggleStatesChanged()
	{
		foreach (IBlueprintPartComponentMethods component in _components)
			component.OnPartUIToggleStatesChanged();
	}

	/// <summary>
	/// The part receives the buffs its rules can receive, from the blueprint buff providers of the
	/// ship.
	/// </summary>
	protected sealed override void OnAttaching(Ship ship)
	{
		if (Rules.ReceivableBuffs is not null)
		{
			foreach (var buffType in Rules.ReceivableBuffs)
				ship.BlueprintParts.GetBuffManager(buffType).AddBuffReceiver(this);
		}

		foreach (IBlueprintPartComponentMethods component in _components)
			component.OnPartAttaching(ship);
	}

	protected sealed override void OnAttached()
	{
		foreach (IBlueprintPartComponentMethods component in _components)
			component.OnPartAttached();
	}

	protected sealed override void OnDetaching()
	{
		foreach (IBlueprintPartComponentMethods component in _components)
			component.OnPartDetaching();
	}

	protected sealed override void OnDetached(Ship ship)
	{
		foreach (IBlueprintPartComponentMethods component in _components)
			component.OnPartDetached(ship);

		if (Rules.ReceivableBuffs is not null)
		{
			foreach (var buffType in Rules.ReceivableBuffs)
				ship.BlueprintParts.GetBuffManager(buffType).RemoveBuffReceiver(this);
		}
	}

	/// <summary>
	/// Door checks look only at blueprint doors.
	/// </summary>
	protected override bool ShipHasDoorAt(IntVector2 cell, TravelDirection dir)
	{
		return Ship.BlueprintDoors.HasDoorAt(cell, dir);
	}

	private void SetInvalidReasons(InvalidReasons reasons)
	{
		bool wasValid = IsValid;
		InvalidReasons = reasons;
		if (wasValid != IsValid)
		{
			foreach (IBlueprintPartComponentMethods component in _components)
				component.OnPartValidityChanged();
		}
	}

	#region IBlueprintPartMembers

	/// <summary>
	/// A part is judged by itself and against the rest of the blueprint: its rules must be
	/// buildable and the game mode must not lock it, it must lie inside the ship's MaxBorders,
	/// stand in no zone that another part prohibits for it, stay contiguous with the ship, and its
	/// categories must not hold more parts than the ship rules allow.
	/// </summary>
	void BlueprintPartsManager.IBlueprintPartMembers.UpdateValidity(Ship ship)
	{
		var reasons = InvalidReasons.None;

		// Game can be null; then no lock check is made and the lock is treated as absent.
		if (!Rules.IsBuildable ||
			(ship.Game?.Mode.IsPartLocked(Rules, MatchingPhysicalPart is not null, MatchingDestroyedPart is not null, out _, ship.Metadata.PlayerIndex) ?? false))
			reasons |= InvalidReasons.NotAllowed;

		if (!ship.Rules.MaxBorders.Contains(Rect))
			reasons |= InvalidReasons.MaxBordersExceeded;

		if (Rules.ProhibitedBy is not null)
		{
			foreach (var category in Rules.ProhibitedBy)
			{
				foreach (var cell in GetCells(PartRectType.Physical))
				{
					foreach (var prohibiting in ship.BlueprintParts.GetPartsCausingProhibition(category, cell))
					{
						if (prohibiting != this)
						{
							reasons |= InvalidReasons.ProhibitedZones;
							break;
						}
					}
				}
			}
		}

		if (!ship.BlueprintContiguity.IsPartContiguous(this))
			reasons |= InvalidReasons.NotContiguous;

		foreach (var category in Rules.TypeCategories)
		{
			if (ship.Rules.CategoryMaximums.TryGetValue(category, out int max) && ship.BlueprintParts.CountPartsInCategory(category) > max)
				reasons |= InvalidReasons.CategorySlotsExceeded;
		}

		SetInvalidReasons(reasons);
	}

	void BlueprintPartsManager.IBlueprintPartMembers.ClearInvalidity()
	{
		SetInvalidReasons(InvalidReasons.None);
	}

	#endregion

	#region IBuffReceiver<..>

	IntRect IBuffReceiver<BlueprintPartBuffProvider, BlueprintPart>.Rect => PhysicalRect;

	PartInfo IBuffReceiver<BlueprintPartBuffProvider, BlueprintPart>.PartInfo => this;

	void IBuffReceiver<BlueprintPartBuffProvider, BlueprintPart>.OnBuffAdded(BuffType buffType, float buffValue)
	{
		_buffs ??= new Dictionary<BuffType, float>();
		_buffs.Add(buffType, buffValue);
		BuffChanged?.Invoke(buffType);
	}

	void IBuffReceiver<BlueprintPartBuffProvider, BlueprintPart>.OnBuffUpdated(BuffType buffType, float buffValue)
	{
		_buffs![buffType] = buffValue;
		BuffChanged?.Invoke(buffType);
	}

	void IBuffReceiver<BlueprintPartBuffProvider, BlueprintPart>.OnBuffRemoved(BuffType buffType)
	{
		_buffs!.Remove(buffType);
		BuffChanged?.Invoke(buffType);
	}

	/// <summary>
	/// A blueprint part keeps only the combined values; which providers reach it is asked of the
	/// buff manager (GetBuffProviders) when the build tools show it.
	/// </summary>
	void IBuffReceiver<BlueprintPartBuffProvider, BlueprintPart>.OnBuffProviderAdded(BuffType buffType, BlueprintPartBuffProvider provider)
	{
	}

	void IBuffReceiver<BlueprintPartBuffProvider, BlueprintPart>.OnBuffProviderRemoved(BuffType buffType, BlueprintPartBuffProvider provider)
	{
	}

	#endregion

	public interface IBlueprintPartComponentMethods
	{
		void OnAddedToPart(BlueprintPart part);
		void OnRemovedFromPart(BlueprintPart part);
		void OnPartAttaching(Ship ship);
		void OnPartAttached();
		void OnPartDetaching();
		void OnPartDetached(Ship ship);
		void OnPartValidityChanged();
		void OnPartUIToggleStatesChanged();
	}
}
