using System;
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Resources;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ResourceStorage")]
[ReflectivePortableHashing(Explicit = true)]
internal class ResourceStorageRules : BaseResourceStorageRules
{
	/// <summary>The capacity; buffs on the part may change it.</summary>
	[Serialize, PortableHash] public BuffableInt MaxResources;

	public override PartComponent CreateComponent()
	{
		return new ResourceStorage(this);
	}
}

/// <summary>
/// A single tank of one resource, filled and drained as a whole. What it holds is saved with the
/// part; a capacity that shrinks under it drops the excess.
/// </summary>
internal class ResourceStorage : BaseResourceStorage
{
	[Serialize(Optional = true)]
	private int _resources;
	private int _maxResources;

	public override event EventHandler<EventArgs>? MaxResourcesChanged;

	public new ResourceStorageRules Rules { get; }

	public override int Resources
	{
		get => _resources;
		set => AddResources(value - _resources);
	}

	public override int MaxResources => _maxResources;

	public ResourceStorage(ResourceStorageRules rules) : base(rules)
	{
		Rules = rules;
	}

	public override void AddResources(int amount)
	{
		int newResources = Mathx.Clamp(_resources + amount, 0, _maxResources);
		if (newResources == _resources)
			return;
		_resources = newResources;
		OnResourcesChanged();
	}

	/// <summary>Fills the storage to its capacity.</summary>
	public void InitializeToMax()
	{
		AddResources(_maxResources - _resources);
	}

	protected sealed override void OnAddedToPart2(Part part)
	{
		part.BuffAdded += OnBuffsChanged;
		part.BuffUpdated += OnBuffsChanged;
		part.BuffRemoved += OnBuffsChanged;
		RefreshMaxResources();
	}

	protected sealed override void OnRemovedFromPart2(Part part)
	{
		part.BuffAdded -= OnBuffsChanged;
		part.BuffUpdated -= OnBuffsChanged;
		part.BuffRemoved -= OnBuffsChanged;
	}

	private void OnBuffsChanged(BuffType buffType, float value) => RefreshMaxResources();

	/// <summary>
	/// Reads the buffed capacity again; a smaller one drops what no longer fits.
	/// </summary>
	private void RefreshMaxResources()
	{
		int maxResources = Mathx.Max(Rules.MaxResources.GetValue(Part), 0);
		if (maxResources == _maxResources)
			return;
		_maxResources = maxResources;
		if (_resources > _maxResources)
		{
			_resources = _maxResources;
			OnResourcesChanged();
		}
		MaxResourcesChanged?.Invoke(this, EventArgs.Empty);
		OnValueChanged();
	}
}
