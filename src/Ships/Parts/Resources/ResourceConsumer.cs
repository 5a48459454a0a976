using System;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Roles;
using Halfling;

namespace Garvetix.Ships.Parts.Resources;

/// <summary>
/// Keeps a storage of its part filled from the ship: it is a sink of the ship's resource flow,
/// asking crew to bring the resource whenever the storage has room, while consumption is enabled.
/// </summary>
internal class ResourceConsumer : BaseResourceConsumer
{
	private IResourceStorage? _storage;
	private MPValue<bool> p_isConsumptionEnabled = new MPValue<bool>(true);
	private bool _isRegistered;

	public ResourceConsumer(ResourceConsumerRules rules) : base(rules)
	{
		Rules = rules;
	}

	public new ResourceConsumerRules Rules { get; }

	public override ID<ResourceRules> ResourceType => Rules.ResourceType;

	/// <summary>
	/// Whether the player lets the consumer take resources; shown at once (displayed) and settled
	/// through multiplayer (confirmed).
	/// </summary>
	public MPValue<bool> IsConsumptionEnabled
	{
		get => p_isConsumptionEnabled;
		set
		{
			p_isConsumptionEnabled = value;
			RefreshRegistration();
		}
	}

	public bool CanReceive => IsConsumptionEnabled.Confirmed && _storage != null;
	public int ResupplyThreshold => Rules.ResupplyThreshold;

	protected sealed override void OnAddedToPart(Part part)
	{
		_storage = part.GetComponent<IResourceStorage>(Rules.ResourceStorage);
	}

	protected sealed override void OnRemovedFromPart(Part part)
	{
		_storage = null;
	}

	protected sealed override void OnPartAttached()
	{
		// The player's consumption setting is kept in the ship's metadata.
		if (Rules.HasConsumptionToggle
			&& Ship.Metadata.ResourceConsumptionToggles.TryGetValue((new PartSaveData(Part), Rules.ID), out bool enabled))
			p_isConsumptionEnabled = new MPValue<bool>(enabled);
		RefreshRegistration();
	}

	protected sealed override void OnPartDetaching()
	{
		ClearSupplierTargets();
		if (_isRegistered)
		{
			Ship.Resources.UnregisterSink(this);
			_isRegistered = false;
		}
	}

	/// <summary>The consumer is a sink of its ship while it is on one and consuming.</summary>
	private void RefreshRegistration()
	{
		bool shouldRegister = Ship != null && Part != null && IsConsumptionEnabled.Confirmed;
		if (shouldRegister == _isRegistered)
			return;
		if (shouldRegister)
			Ship!.Resources.RegisterSink(this);
		else
			Ship!.Resources.UnregisterSink(this);
		_isRegistered = shouldRegister;
	}

	#region IResourceSink

	public override int GetSortPriority(bool externalDelivery, MPValueType valueType) => ResourceManager.SORT_PRIORITY_CONSUMER;

	public override int GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch)
	{
		if (resourceType != ResourceType || _storage == null || !IsConsumptionEnabled.Confirmed)
			return 0;
		return Mathx.Max(_storage.RemainingCapacity, 0);
	}

	public override Destination GetDeliveryDestination(CrewSoul? crew, Destination? pickupDest) => new Destination(Part);

	public override int? GetBaseRolePriority(Role role, ID<ResourceRules> resourceType)
	{
		if (role == null || !role.Priorities.TryGetValue(new PriorityKey(Part.Rules.ID, Rules.ID), out int priority))
			priority = Rules.DefaultPriority;
		return priority > 0 ? priority : null;
	}

	public override int ReceiveResources(ID<ResourceRules> resourceType, int amount, bool sticky, bool playSound = true)
	{
		if (resourceType != ResourceType || _storage == null)
			return 0;
		int received = Mathx.Min(amount, _storage.RemainingCapacity);
		if (received <= 0)
			return 0;
		_storage.AddResources(received);
		if (playSound)
			PlayOneShotMediaEffects(resourceType.GetResourceRules().StackReceiveMediaEffects);
		return received;
	}

	#endregion
}
