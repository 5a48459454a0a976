/*
 * Tracks which buff providers affect which buff receivers for one BuffType and keeps each
 * receiver's combined buff value current. Each side is indexed twice: a dictionary maps the object
 * to its info record, and a spatial tree holds that record by rectangle, so that adding either
 * side tests only overlapping candidates and the provider's ShouldBuff decides. Links are stored
 * on both sides, in ProviderInfo.Receivers and ReceiverInfo.Providers, and are kept in step. Every
 * change to a receiver's links ends in UpdateReceiverValue, which recomputes the value and raises
 * OnBuffAdded, OnBuffUpdated or OnBuffRemoved on the receiver.
 */
using System.Collections.Generic;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Buffs;
using Halfling;
using System;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Halfling.Pooling;

namespace Garvetix.Ships.Buffs;

class BuffManager<TBuffProvider, TBuffReceiver>
	where TBuffProvider : IBuffProvider<TBuffProvider, TBuffReceiver>
	where TBuffReceiver : IBuffReceiver<TBuffProvider, TBuffReceiver>
{
	public BuffType BuffType { get; }
	/// <summary>
	/// Each provider or receiver can be registered once, because Dictionary.Add throws on a
	/// duplicate; the Remove and Get methods that index these dictionaries throw
	/// KeyNotFoundException for an object that was never registered.
	/// </summary>
	readonly Dictionary<TBuffProvider, ProviderInfo> _providers = new();
	readonly Dictionary<TBuffReceiver, ReceiverInfo> _receivers = new();
	/// <summary>
	/// The int key returned when a record is inserted is kept in the record's TreeKey, so removal
	/// can find the tree entry without a search.
	/// </summary>
	readonly GeoTree<ProviderInfo, Rect> _providerTree = new();
	readonly GeoTree<ReceiverInfo, Rect> _receiverTree = new();

	public BuffManager(BuffType buffType)
	{
		BuffType = buffType ?? throw new ArgumentNullException(nameof(buffType));
	}

	public void AddBuffProvider(TBuffProvider provider)
	{
		if (provider is null) {
			throw new ArgumentNullException(nameof(provider));
		}

		var info = new ProviderInfo(provider);
		// The dictionary insert comes before the tree insert, so a duplicate provider throws here
		// before anything else has changed.
		_providers.Add(provider, info);

		// Providers are placed by ApproximateArea, while receivers are placed by Rect.
		Rect rect = provider.ApproximateArea;
		info.TreeKey = _providerTree.AddGetKey(info, rect);

		using var nearby = TempList<Geo<ReceiverInfo, Rect>>.Alloc();
		// As in AddBuffReceiver, the tree search is approximate and ShouldBuff decides.
		_receiverTree.FindIntersectsWithApproximate(rect, nearby);
		for (int i = 0; i < nearby.Count; i++) {
			ReceiverInfo receiverInfo = nearby[i].Object;
			if (provider.ShouldBuff(receiverInfo.Receiver.PartInfo)) {
				info.Receivers.Add(receiverInfo);
				provider.OnBuffReceiverAdded(receiverInfo.Receiver);

				receiverInfo.Providers.Add(info);
				receiverInfo.Receiver.OnBuffProviderAdded(BuffType, provider);
				// The receiver already had a value from its other providers, so it is recomputed
				// for each new link, which raises OnBuffAdded or OnBuffUpdated.
				UpdateReceiverValue(receiverInfo);
			}
		}

		// Subscribed last, the mirror of RemoveBuffProvider, which unsubscribes first.
		provider.BuffValueChanged += OnProviderValueChanged;
	}

	public void RemoveBuffProvider(TBuffProvider provider)
	{
		if (provider is null) {
			throw new ArgumentNullException(nameof(provider));
		}

		// Unsubscribing first means no value-change event for this provider can reach
		// OnProviderValueChanged while its links are being torn down.
		provider.BuffValueChanged -= OnProviderValueChanged;

		var providerInfo = _providers[provider];
		// The links are copied into a temporary list and the original is cleared, so the loop
		// walks a stable copy while the callbacks run.
		using var receivers = TempList<ReceiverInfo>.Alloc(providerInfo.Receivers);
		providerInfo.Receivers.Clear();
		for (int i = 0; i < receivers.Count; i++) {
			ReceiverInfo receiverInfo = receivers[i];
			receiverInfo.Providers.Remove(providerInfo);
			receiverInfo.Receiver.OnBuffProviderRemoved(BuffType, provider);
			provider.OnBuffReceiverRemoved(receiverInfo.Receiver);
			// Each receiver is recomputed from its remaining providers; if none remain, Value
			// becomes null and OnBuffRemoved fires.
			UpdateReceiverValue(receiverInfo);
		}

		// The provider leaves the dictionary and the tree only after every callback has run.
		_providers.Remove(provider);
		_providerTree.Remove(providerInfo.TreeKey);
	}

	public void AddBuffReceiver(TBuffReceiver receiver)
	{
		if (receiver is null) {
			throw new ArgumentNullException(nameof(receiver));
		}

		var info = new ReceiverInfo(receiver);
		_receivers.Add(receiver, info);

		Rect rect = receiver.Rect;
		info.TreeKey = _receiverTree.AddGetKey(info, rect);

		using var nearby = TempList<Geo<ProviderInfo, Rect>>.Alloc();
		_providerTree.FindIntersectsWithApproximate(rect, nearby);
		for (int i = 0; i < nearby.Count; i++) {
			Geo<ProviderInfo, Rect> geo = nearby[i];
			ProviderInfo provider = geo.Object;
			// Links are made without recomputing, and the single UpdateReceiverValue after the
			// loop raises at most one OnBuffAdded, because the new record's Value starts as null.
			if (provider.Provider.ShouldBuff(receiver.PartInfo)) {
				provider.Receivers.Add(info);
				provider.Provider.OnBuffReceiverAdded(receiver);

				info.Providers.Add(provider);
				receiver.OnBuffProviderAdded(BuffType, provider.Provider);
			}
		}

		UpdateReceiverValue(info);
	}

	public void RemoveBuffReceiver(TBuffReceiver receiver)
	{
		if (receiver is null) {
			throw new ArgumentNullException(nameof(receiver));
		}

		var receiverInfo = _receivers[receiver];
		using var providers = TempList<ProviderInfo>.Alloc(receiverInfo.Providers);
		// With the provider list cleared, the value computes to null, so a receiver that was
		// buffed gets OnBuffRemoved before it leaves the dictionary and the tree.
		receiverInfo.Providers.Clear();
		for (int i = 0; i < providers.Count; i++) {
			ProviderInfo providerInfo = providers[i];
			providerInfo.Receivers.Remove(receiverInfo);
			providerInfo.Provider.OnBuffReceiverRemoved(receiver);
			receiver.OnBuffProviderRemoved(BuffType, providerInfo.Provider);
		}

		UpdateReceiverValue(receiverInfo);

		_receivers.Remove(receiver);
		_receiverTree.Remove(receiverInfo.TreeKey);
	}

	/// <summary>
	/// Lists the receivers that a provider of providerType placed at the given part would buff,
	/// without registering it. For each receiver, the extra term is the rules' base buff amount
	/// times the factor for that receiver, and it is combined with the receiver's current
	/// providers. Because the extra term is never null, the computed value is never null, which the
	/// ! relies on.
	/// </summary>
	public void GetReceiversForHypotheticalProvider(
		BasePartBuffProviderRules providerType,
		PartInfo provider,
		IList<(TBuffReceiver receiver, float value)> receivers
	)
	{
		using var nearby = TempList<Geo<ReceiverInfo, Rect>>.Alloc();
		Rect rect = providerType.GetApproximateArea(provider);
		_receiverTree.FindIntersectsWithApproximate(rect, nearby);
		for (int i = 0; i < nearby.Count; i++) {
			Geo<ReceiverInfo, Rect> geo = nearby[i];
			ReceiverInfo receiver = geo.Object;
			if (providerType.ShouldBuff(provider, receiver.Receiver.PartInfo)) {
				float extraValue = providerType.BuffAmount.BaseValue * providerType.GetBuffValueFactor(provider, receiver.Receiver.PartInfo);
				float value = CalculateReceiverValue(receiver, extraValue)!.Value;
				receivers.Add((receiver.Receiver, value));
			}
		}
	}

	/// <summary>
	/// Computes the value a receiver at the given part would get from the registered providers,
	/// without registering it, and returns null when no provider buffs it. providerCondition
	/// filters candidates before ShouldBuff is asked, and each provider that does buff is also
	/// appended to providers when that list is given.
	/// </summary>
	public float? GetValueForHypotheticalReceiver(
		PartInfo receiver,
		List<TBuffProvider>? providers = null,
		Predicate<TBuffProvider>? providerCondition = null
	)
	{
		using var nearby = TempList<Geo<ProviderInfo, Rect>>.Alloc();
		_providerTree.FindIntersectsWithApproximate(receiver.Rect, nearby);
		using var affecting = TempList<ProviderInfo>.Alloc();
		for (int i = 0; i < nearby.Count; i++) {
			Geo<ProviderInfo, Rect> geo = nearby[i];
			TBuffProvider provider = geo.Object.Provider;
			if (providerCondition is not null && !providerCondition(provider)) {
				continue;
			}
			if (provider.ShouldBuff(receiver)) {
				affecting.Add(nearby[i].Object);
				providers?.Add(provider);
			}
		}

		return CalculateReceiverValue(affecting, receiver);
	}

	public bool IsBuffed(TBuffReceiver receiver)
	{
		if (receiver is null) {
			throw new ArgumentNullException(nameof(receiver));
		}

		// Only a registered receiver whose cached Value is non-null counts as buffed; an
		// unregistered receiver returns false instead of throwing.
		return _receivers.TryGetValue(receiver, out ReceiverInfo? info) && info.Value is not null;
	}

	public bool IsBuffedBy(TBuffReceiver receiver, TBuffProvider provider)
	{
		if (receiver is null) {
			throw new ArgumentNullException(nameof(receiver));
		}

		if (provider is null) {
			throw new ArgumentNullException(nameof(provider));
		}

		if (_receivers.TryGetValue(receiver, out ReceiverInfo? info)) {
			for (int i = 0; i < info.Providers.Count; i++) {
				// Providers are matched by reference identity, not by Equals.
				if (ReferenceEquals(info.Providers[i].Provider, provider)) {
					return true;
				}
			}
		}
		return false;
	}

	public float? GetBuffValue(TBuffReceiver receiver)
	{
		if (receiver is null) {
			throw new ArgumentNullException(nameof(receiver));
		}

		var info = _receivers[receiver];
		return info.Value;
	}

	public float? GetBuffProviders(TBuffReceiver receiver, IList<TBuffProvider> providers)
	{
		if (receiver is null) {
			throw new ArgumentNullException(nameof(receiver));
		}

		if (providers is null) {
			throw new ArgumentNullException(nameof(providers));
		}

		var info = _receivers[receiver];
		// Providers are appended to the caller's list, which is not cleared first.
		foreach (var providerInfo in info.Providers) {
			providers.Add(providerInfo.Provider);
		}

		return info.Value;
	}

	public void GetBuffReceivers(TBuffProvider provider, IList<(TBuffReceiver receiver, float value)> receivers)
	{
		if (provider is null) {
			throw new ArgumentNullException(nameof(provider));
		}
		if (receivers is null) {
			throw new ArgumentNullException(nameof(receivers));
		}

		var info = _providers[provider];
		foreach (var receiverInfo in info.Receivers) {
			// The ! relies on every linked receiver having a non-null Value, since it has at least
			// one provider.
			receivers.Add((receiverInfo.Receiver, receiverInfo.Value!.Value));
		}
	}

	/// <summary>
	/// The sender is taken as the provider that raised the event, and every receiver linked to it
	/// is recomputed.
	/// </summary>
	void OnProviderValueChanged(object? sender, EventArgs e)
	{
		TBuffProvider provider = (TBuffProvider)sender!;
		var providerInfo = _providers[provider];
		for (int i = 0; i < providerInfo.Receivers.Count; i++) {
			ReceiverInfo receiverInfo = providerInfo.Receivers[i];
			UpdateReceiverValue(receiverInfo);
		}
	}

	/// <summary>
	/// Maps each change to one callback: null to a number raises OnBuffAdded, a number to a number
	/// raises OnBuffUpdated even if it is unchanged, a number to null raises OnBuffRemoved, and
	/// null to null raises nothing.
	/// </summary>
	void UpdateReceiverValue(ReceiverInfo receiverInfo)
	{
		float? value = CalculateReceiverValue(receiverInfo);
		float? oldValue = receiverInfo.Value;
		receiverInfo.Value = value;
		if (value is not null) {
			if (oldValue is not null) {
				receiverInfo.Receiver.OnBuffUpdated(BuffType, value.Value);
			} else {
				receiverInfo.Receiver.OnBuffAdded(BuffType, value.Value);
			}
		} else {
			if (oldValue is not null) {
				receiverInfo.Receiver.OnBuffRemoved(BuffType);
			}
		}
	}

	float? CalculateReceiverValue(ReceiverInfo receiverInfo, float? extraProviderValue = null)
		=> CalculateReceiverValue(receiverInfo.Providers, receiverInfo.Receiver.PartInfo, extraProviderValue);

	/// <summary>
	/// Folds each provider's value for this receiver, starting from null so the first value is
	/// taken as is. The result is then shaped as Pow(raw, Exponent) * Multiplier + BaseValue and
	/// clamped. For example, in Add mode with providers giving 2 and 3, Exponent 1, Multiplier 0.5
	/// and BaseValue 1, raw is 5 and the result is 3.5 before clamping. No providers and no extra
	/// value give null, meaning unbuffed.
	/// </summary>
	float? CalculateReceiverValue(IList<ProviderInfo> providers, PartInfo receiver, float? extraProviderValue = null)
	{
		float? value = null;
		for (int j = 0; j < providers.Count; j++) {
			TBuffProvider provider = providers[j].Provider;
			float buffValue = provider.GetBuffValue(receiver);
			value = CombineBuffValues(value, buffValue);
		}

		if (extraProviderValue is not null) {
			value = CombineBuffValues(value, extraProviderValue.Value);
		}

		if (value is not null) {
			value = Halfling.Mathx.Pow(value.Value, BuffType.Exponent) * BuffType.Multiplier;
			value += BuffType.BaseValue;
			value = Halfling.Mathx.Clamp(value.Value, BuffType.MinValue, BuffType.MaxValue);
		}

		return value;
	}

	float CombineBuffValues(float? value, float withValue)
	{
		if (value is null) {
			return withValue;
		}

		// A CombineMode outside the four handled values throws.
		return BuffType.CombineMode switch {
			BuffCombineMode.Max => Mathx.Max(value.Value, withValue),
			BuffCombineMode.Min => Mathx.Min(value.Value, withValue),
			BuffCombineMode.Add => value.Value + withValue,
			BuffCombineMode.Multiply => value.Value * withValue,
			_ => throw new ArgumentOutOfRangeException()
		};
	}

	class ProviderInfo
	{
		public readonly TBuffProvider Provider;
		public int TreeKey;

		public readonly List<ReceiverInfo> Receivers = new();

		public ProviderInfo(TBuffProvider provider)
		{
			Provider = provider;
		}
	}

	class ReceiverInfo
	{
		public readonly TBuffReceiver Receiver;
		public int TreeKey;

		/// <summary>
		/// Null while no provider is linked; only UpdateReceiverValue sets it.
		/// </summary>
		public float? Value;

		public readonly List<ProviderInfo> Providers = new();

		public ReceiverInfo(TBuffReceiver receiver)
		{
			Receiver = receiver;
		}
	}
}
