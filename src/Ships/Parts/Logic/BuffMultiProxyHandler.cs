using System;
using System.Collections.Generic;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Buffs;
using Halfling.Pooling;

namespace Garvetix.Ships.Parts.Logic;

/// <summary>
/// Gathers components from the parts that buff a part: while the part is on a ship, every provider
/// of the rules' buff type lends the component with the rules' ID on its own part. Providers come
/// and go with the buffs; the callbacks are told of each component gathered or let go.
/// </summary>
/// <typeparam name="TComponent">The type of the components gathered</typeparam>
internal class BuffMultiProxyHandler<TComponent> where TComponent : class
{
	private readonly Action<TComponent>? _onAdded;
	private readonly Action<TComponent>? _onRemoved;
	private readonly List<TComponent> _proxiedComponents = new List<TComponent>();
	private readonly Dictionary<PartBuffProvider, TComponent> _componentsByProvider = new Dictionary<PartBuffProvider, TComponent>();
	private Part? _part;

	public BuffMultiProxyHandler(BuffMultiProxyRules rules, Action<TComponent>? onAdded = null, Action<TComponent>? onRemoved = null)
	{
		Rules = rules ?? throw new ArgumentNullException(nameof(rules));
		_onAdded = onAdded;
		_onRemoved = onRemoved;
	}

	public BuffMultiProxyRules Rules { get; }

	/// <summary>The components gathered, in the order their providers arrived.</summary>
	public IReadOnlyList<TComponent> ProxiedComponents => _proxiedComponents;

	public void OnPartAttached(Part part)
	{
		if (part == null)
			throw new ArgumentNullException(nameof(part));
		if (_part != null)
			return;
		_part = part;
		part.BuffProviderAdded += OnBuffProviderAdded;
		part.BuffProviderRemoved += OnBuffProviderRemoved;

		using var providers = TempList<PartBuffProvider>.Alloc();
		part.GetBuffProviders(Rules.BuffType, providers);
		foreach (var provider in providers)
			AddProvider(provider);
	}

	/// <summary>Lets go of every gathered component. Calling it again before the next attach does nothing.</summary>
	public void OnPartDetaching(Part part)
	{
		if (part == null)
			throw new ArgumentNullException(nameof(part));
		if (_part != part)
			return;
		part.BuffProviderAdded -= OnBuffProviderAdded;
		part.BuffProviderRemoved -= OnBuffProviderRemoved;
		using var providers = TempList<PartBuffProvider>.Alloc(_componentsByProvider.Keys);
		foreach (var provider in providers)
			RemoveProvider(provider);
		_part = null;
	}

	private void OnBuffProviderAdded(BuffType buffType, PartBuffProvider provider)
	{
		if (buffType == Rules.BuffType)
			AddProvider(provider);
	}

	private void OnBuffProviderRemoved(BuffType buffType, PartBuffProvider provider)
	{
		if (buffType == Rules.BuffType)
			RemoveProvider(provider);
	}

	private void AddProvider(PartBuffProvider provider)
	{
		// A providing part without the component lends nothing.
		if (_componentsByProvider.ContainsKey(provider)
			|| provider.Part is null
			|| !provider.Part.TryGetComponent(Rules.ComponentID, out TComponent component))
			return;
		_componentsByProvider.Add(provider, component);
		_proxiedComponents.Add(component);
		_onAdded?.Invoke(component);
	}

	private void RemoveProvider(PartBuffProvider provider)
	{
		if (!_componentsByProvider.Remove(provider, out var component))
			return;
		_proxiedComponents.Remove(component);
		_onRemoved?.Invoke(component);
	}
}
