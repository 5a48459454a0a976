using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Roles;

namespace Garvetix.Ships.Parts.Resources;

/// <summary>
/// The common part of components that take resources from the ship for their part. The player may
/// tie a consumer to chosen supplier parts (supplier targets); it then takes only from those.
/// </summary>
internal abstract class BaseResourceConsumer : PartComponent, IResourceSink
{
	#region Static

	/// <summary>The consumers that target each supplier part, kept while the links stand.</summary>
	private static readonly ConditionalWeakTable<Part, List<BaseResourceConsumer>> s_consumersBySupplier = new();

	public static IEnumerable<BaseResourceConsumer> GetAllOfTypeOnPart(ID<ResourceRules> resourceType, Part part)
	{
		if (part == null)
			throw new ArgumentNullException(nameof(part));
		foreach (var component in part.Components)
			if (component is BaseResourceConsumer consumer && consumer.ResourceType == resourceType)
				yield return consumer;
	}

	/// <summary>Adds to the list every consumer that targets the supplier part.</summary>
	public static void GetSupplierTargets(Part supplier, ICollection<BaseResourceConsumer> consumers)
	{
		if (supplier == null)
			throw new ArgumentNullException(nameof(supplier));
		if (consumers == null)
			throw new ArgumentNullException(nameof(consumers));
		if (s_consumersBySupplier.TryGetValue(supplier, out var list))
			foreach (var consumer in list)
				consumers.Add(consumer);
	}

	#endregion

	private readonly List<Part> _supplierTargets = new List<Part>();

	protected BaseResourceConsumer(PartComponentRules rules) : base(rules)
	{
	}

	public abstract ID<ResourceRules> ResourceType { get; }

	/// <summary>The parts this consumer is tied to; empty when it takes from any source.</summary>
	public IReadOnlyList<Part> SupplierTargets => _supplierTargets;

	public bool IsTargetingSupplier(Part supplier) => _supplierTargets.Contains(supplier);

	public void AddSupplierTarget(Part supplier)
	{
		if (supplier == null)
			throw new ArgumentNullException(nameof(supplier));
		if (_supplierTargets.Contains(supplier))
			throw new InvalidOperationException("The consumer already targets that supplier.");
		_supplierTargets.Add(supplier);
		s_consumersBySupplier.GetValue(supplier, _ => new List<BaseResourceConsumer>()).Add(this);
		supplier.Destroying += OnSupplierDestroying;
	}

	public void RemoveSupplierTarget(Part supplier)
	{
		if (supplier == null)
			throw new ArgumentNullException(nameof(supplier));
		if (!_supplierTargets.Remove(supplier))
			throw new InvalidOperationException("The consumer does not target that supplier.");
		if (s_consumersBySupplier.TryGetValue(supplier, out var list))
			list.Remove(this);
		supplier.Destroying -= OnSupplierDestroying;
	}

	/// <summary>Drops every supplier link; a consumer leaving its ship keeps none.</summary>
	protected void ClearSupplierTargets()
	{
		for (int i = _supplierTargets.Count - 1; i >= 0; i--)
			RemoveSupplierTarget(_supplierTargets[i]);
	}

	private void OnSupplierDestroying(object? sender, EventArgs e)
	{
		if (sender is Part supplier && _supplierTargets.Contains(supplier))
			RemoveSupplierTarget(supplier);
	}

	#region IResourceSink

	public abstract int GetSortPriority(bool externalDelivery, MPValueType valueType);
	public abstract int GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch);
	public abstract Destination GetDeliveryDestination(CrewSoul? crew, Destination? pickupDest);
	public abstract int? GetBaseRolePriority(Role role, ID<ResourceRules> resourceType);
	public abstract int ReceiveResources(ID<ResourceRules> resourceType, int amount, bool sticky, bool playSound = true);

	public bool IsTargeted() => _supplierTargets.Count > 0;

	public bool IsTargetedBy(IResourceSource source) => source.Part is { } part && _supplierTargets.Contains(part);

	public IEnumerable<Part> GetTargeters() => _supplierTargets;

	#endregion
}
