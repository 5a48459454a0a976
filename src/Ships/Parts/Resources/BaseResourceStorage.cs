using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Roles;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Quick;

namespace Garvetix.Ships.Parts.Resources;

/// <summary>
/// The common part of resource storages: the resource they hold, supplying the ship (as a source
/// of the ship's <see cref="ResourceManager"/>) and taking deliveries (as a sink), the register of
/// supplying storages on each ship, and the anticipated resources other storages send.
/// </summary>
/// <remarks>
/// Subclasses hook into the part lifetime through the "2" methods; the storage's own registration
/// runs around them.
/// </remarks>
internal abstract class BaseResourceStorage : PartComponent, IResourceStorage, ISimpleResourceStorage, IResourceSource, IResourceSink
{
	#region Static

	/// <summary>
	/// Supplying storages by ship, in the order they were attached. Entries are added when a storage
	/// starts supplying on an attached part and removed when it stops or detaches.
	/// </summary>
	private static readonly ConditionalWeakTable<Ship, List<BaseResourceStorage>> s_suppliersByShip = new ConditionalWeakTable<Ship, List<BaseResourceStorage>>();

	/// <summary>
	/// The storages on the ship that supply resources, in a fixed order.
	/// </summary>
	public static IEnumerable<BaseResourceStorage> GetAllSuppliersOnShip(Ship ship)
	{
		if (ship == null)
			throw new ArgumentNullException(nameof(ship));
		if (s_suppliersByShip.TryGetValue(ship, out var list))
			return list;
		return Enumerable.Empty<BaseResourceStorage>();
	}

	public static IEnumerable<BaseResourceStorage> GetAllOfTypeOnPart(ID<ResourceRules> resourceType, Part part)
	{
		if (part == null)
			throw new ArgumentNullException(nameof(part));
		foreach (var component in part.Components)
			if (component is BaseResourceStorage storage && storage.ResourceType == resourceType)
				yield return storage;
	}

	/// <summary>
	/// The places on the part that hold the resource directly: simple storages, the tiles of typed
	/// grids, and the tiles of flexible grids that hold it now.
	/// </summary>
	public static IEnumerable<ISimpleResourceStorage> GetAllSimpleStoragesOfTypeOnPart(ID<ResourceRules> resourceType, Part part)
	{
		if (part == null)
			throw new ArgumentNullException(nameof(part));
		foreach (var component in part.Components)
		{
			switch (component)
			{
				case TypedResourceGrid typedGrid when typedGrid.ResourceType == resourceType:
					foreach (var tile in typedGrid)
						yield return tile;
					break;
				case ResourceStorage storage when storage.ResourceType == resourceType:
					yield return storage;
					break;
				case FlexResourceGrid flexGrid:
					foreach (var tile in flexGrid)
						if (tile.ResourceType == resourceType)
							yield return tile;
					break;
			}
		}
	}

	#endregion

	#region Fields

	private List<IResourceStorage>? _anticipatedResourceSources;
	private MPValue<bool> p_isSupplyEnabled = new MPValue<bool>(true);
	private bool _isRegistered;

	#endregion

	#region Events

	public event EventHandler<EventArgs>? ResourcesChanged;
	public abstract event EventHandler<EventArgs> MaxResourcesChanged;
	public event EventHandler<EventArgs>? ValueChanged;

	#endregion

	#region Init

	protected BaseResourceStorage(BaseResourceStorageRules rules) : base(rules)
	{
		Rules = rules;
	}

	#endregion

	#region Properties

	public new BaseResourceStorageRules Rules { get; }

	public virtual ID<ResourceRules> ResourceType => Rules.ResourceType;
	public ResourceRules ResourceTypeRules => ResourceType.GetResourceRules();

	public abstract int Resources { get; set; }
	public abstract int MaxResources { get; }
	public int RemainingCapacity => MaxResources - Resources;
	public bool HasResources => Resources > 0;

	/// <summary>
	/// The amount held plus what is on its way: deliveries the ship's crew will make and what the
	/// anticipated source storages expect to pass on, up to the capacity.
	/// </summary>
	public virtual int AnticipatedResources
	{
		get
		{
			int anticipated = Resources;
			if (Ship?.Resources is { } manager)
				anticipated += manager.GetAnticipatedDelivery(this, MPValueType.Confirmed);
			if (_anticipatedResourceSources != null)
				for (int i = 0; i < _anticipatedResourceSources.Count; i++)
					anticipated += _anticipatedResourceSources[i].GetAnticipatedResourcesFor(this);
			return Mathx.Min(anticipated, MaxResources);
		}
	}

	/// <summary>The amount held less what crew are already on their way to pick up.</summary>
	public virtual int ResourcesReadyToUse
	{
		get
		{
			int claimed = Ship?.Resources is { } manager ? manager.GetAnticipatedPickUp(this, MPValueType.Confirmed) : 0;
			return Mathx.Max(Resources - claimed, 0);
		}
	}

	/// <summary>How full the storage is, from 0 to 1.</summary>
	public float Value => MaxResources > 0 ? (float)Resources / MaxResources : 0f;

	/// <summary>
	/// Whether the player lets this storage supply the ship; shown at once (displayed) and settled
	/// through multiplayer (confirmed). Only storages with a supply toggle can be switched off.
	/// </summary>
	public MPValue<bool> IsSupplyEnabled
	{
		get => p_isSupplyEnabled;
		set
		{
			p_isSupplyEnabled = value;
			RefreshRegistration();
		}
	}

	public bool SuppliesResources => Rules.SuppliesResources && IsSupplyEnabled.Confirmed;
	public bool IsDrainable => Rules.IsDrainable;

	/// <summary>The rect, in ship space, that shows this storage's contents.</summary>
	public Rect UITileRect
	{
		get
		{
			if (Rules.UITileRect is { } tileRect)
				return Part.Rules.GetShipRelativeRect(tileRect, Part.Location, Part.Rotation, Part.FlipX);
			return Part.PhysicalRect;
		}
	}

	public override bool HasSaveState => true;

	#endregion

	#region Methods

	/// <summary>Adds a signed amount; what does not fit, or is not there to remove, is dropped.</summary>
	public abstract void AddResources(int amount);

	/// <summary>A plain storage passes nothing on to other storages.</summary>
	public virtual int GetAnticipatedResourcesFor(IResourceStorage storage) => 0;

	public void AddAnticipatedResourceSource(IResourceStorage source)
	{
		if (source == null)
			throw new ArgumentNullException(nameof(source));
		(_anticipatedResourceSources ??= new List<IResourceStorage>()).Add(source);
	}

	public void RemoveAnticipatedResourceSource(IResourceStorage source)
	{
		if (source == null)
			throw new ArgumentNullException(nameof(source));
		_anticipatedResourceSources?.Remove(source);
	}

	protected IReadOnlyList<IResourceStorage>? GetAnticipatedResourceSources() => _anticipatedResourceSources;

	/// <summary>Raises <see cref="ResourcesChanged"/> and, since the fill changes with it, <see cref="ValueChanged"/>.</summary>
	protected void OnResourcesChanged()
	{
		RefreshTotals();
		ResourcesChanged?.Invoke(this, EventArgs.Empty);
		ValueChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Subclasses raise this along with <see cref="MaxResourcesChanged"/>, since the fill changes with it.</summary>
	protected void OnValueChanged()
	{
		RefreshTotals();
		ValueChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Keeps what the storage holds and its room counted in its ship's resource totals while it is
	/// attached. A storage spread over others counts through them.
	/// </summary>
	private void RefreshTotals()
	{
		var manager = _isAttached && this is not MultiResourceStorage ? Ship?.Resources : null;
		if (_countedIn != null && _countedIn != manager)
		{
			_countedIn.UpdateStoredResourceTotal(ResourceType, -_countedResources);
			_countedIn.UpdateExplicitCapacityTotal(ResourceType, -_countedCapacity);
			_countedIn.UpdateImplicitCapacityTotal(ResourceType, -_countedCapacity);
			_countedIn = null;
			_countedResources = _countedCapacity = 0;
		}
		if (manager == null)
			return;
		manager.UpdateStoredResourceTotal(ResourceType, Resources - _countedResources);
		manager.UpdateExplicitCapacityTotal(ResourceType, MaxResources - _countedCapacity);
		manager.UpdateImplicitCapacityTotal(ResourceType, MaxResources - _countedCapacity);
		_countedIn = manager;
		_countedResources = Resources;
		_countedCapacity = MaxResources;
	}

	private ResourceManager? _countedIn;
	private int _countedResources, _countedCapacity;

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		gui.Label($"<white>{ResourceType}:</white> {Resources}/{MaxResources} (anticipated {AnticipatedResources}, ready {ResourcesReadyToUse})");
	}

	/// <summary>
	/// Registers the storage with its ship while it is on one and supplies it, and unregisters it
	/// otherwise.
	/// </summary>
	private void RefreshRegistration()
	{
		bool shouldRegister = Ship != null && Part != null && _isAttached && SuppliesResources;
		if (shouldRegister == _isRegistered)
			return;
		var ship = Ship!;
		var suppliers = s_suppliersByShip.GetValue(ship, _ => new List<BaseResourceStorage>());
		if (shouldRegister)
		{
			suppliers.Add(this);
			RegisterSources(ship.Resources);
		}
		else
		{
			suppliers.Remove(this);
			UnregisterSources(ship.Resources);
		}
		_isRegistered = shouldRegister;
	}

	/// <summary>
	/// Adds what crew take this storage's resources from to the ship's resource flow: the storage
	/// itself, or its tiles for a grid.
	/// </summary>
	protected virtual void RegisterSources(ResourceManager manager) => manager.RegisterSource(this);

	protected virtual void UnregisterSources(ResourceManager manager) => manager.UnregisterSource(this);

	private bool _isAttached;

	#endregion

	#region Part lifetime

	protected sealed override void OnAddedToPart(Part part) => OnAddedToPart2(part);

	protected sealed override void OnRemovedFromPart(Part part) => OnRemovedFromPart2(part);

	protected sealed override void OnPartAttached()
	{
		// The player's supply setting for this storage is kept in the ship's metadata.
		if (Rules.HasSupplyToggle
			&& Ship.Metadata.ResourceSupplyToggles.TryGetValue((new PartSaveData(Part), Rules.ID), out bool enabled))
			p_isSupplyEnabled = new MPValue<bool>(enabled);
		_isAttached = true;
		RefreshRegistration();
		RefreshTotals();
		OnPartAttached2();
	}

	protected sealed override void OnPartDetaching()
	{
		OnPartDetaching2();
		_isAttached = false;
		RefreshRegistration();
		RefreshTotals();
	}

	protected virtual void OnAddedToPart2(Part part) { }
	protected virtual void OnRemovedFromPart2(Part part) { }
	protected virtual void OnPartAttached2() { }
	protected virtual void OnPartDetaching2() { }

	#endregion

	#region IResourceSource, IResourceSink

	/// <summary>Storages of the same standing neither pull from nor push to each other.</summary>
	public virtual int SortPriority => ResourceManager.SORT_PRIORITY_IMPLICIT_TYPE;

	public Destination GetPickUpDestination() => new Destination(Part);

	public Destination GetCrewSearchOrigin() => new Destination(Part);

	public bool IsWithinSightOfTeam(int team) => Part.IsWithinSightOfTeam(team);

	/// <summary>Hands the crew member up to one nugget's worth, added to what it already carries of the resource.</summary>
	public int GiveResources(CrewSoul crew, float dt, int maxToGive = int.MaxValue)
	{
		if (crew == null)
			throw new ArgumentNullException(nameof(crew));
		int amount = Mathx.Min(Mathx.Min(maxToGive, Resources), ResourceTypeRules.MaxPerNugget);
		if (amount <= 0)
			return 0;
		int carried = crew.CarriedResource.QuantityOfType(ResourceType);
		crew.CarriedResource = new CarriedResource(carried + amount, ResourceType);
		AddResources(-amount);
		PlayOneShotMediaEffects(ResourceTypeRules.StackPickupMediaEffects);
		return amount;
	}

	public int SubtractResources(int amount)
	{
		int removed = Mathx.Min(Mathx.Max(amount, 0), Resources);
		if (removed > 0)
			AddResources(-removed);
		return removed;
	}

	public virtual int GetSortPriority(bool externalDelivery, MPValueType valueType) => ResourceManager.SORT_PRIORITY_IMPLICIT_TYPE;

	public virtual int GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch)
		=> resourceType == ResourceType ? RemainingCapacity : 0;

	public Destination GetDeliveryDestination(CrewSoul? crew, Destination? pickupDest) => new Destination(Part);

	public int? GetBaseRolePriority(Role role, ID<ResourceRules> resourceType)
	{
		if (role == null || !role.Priorities.TryGetValue(new PriorityKey(Part.Rules.ID, Rules.ID), out int priority))
			priority = Rules.DefaultPriority;
		// A priority of zero or less means crew do not carry resources here.
		return priority > 0 ? priority : null;
	}

	public virtual int ReceiveResources(ID<ResourceRules> resourceType, int amount, bool sticky, bool playSound = true)
	{
		if (resourceType != ResourceType)
			return 0;
		int received = Mathx.Min(amount, RemainingCapacity);
		if (received <= 0)
			return 0;
		AddResources(received);
		if (playSound)
			PlayOneShotMediaEffects(ResourceTypeRules.StackReceiveMediaEffects);
		return received;
	}

	#endregion
}
