using System;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Buffs;
using Halfling.Geometry;

namespace Garvetix.Ships.Blueprints.Buffs;

/// <summary>
/// The blueprint form of a part buff provider: it buffs the ship's blueprint parts as the built
/// provider buffs physical parts, so the build tools can show what a design's buffs reach before
/// anything is built. Its rules include it in lightweight blueprint updates, so it also counts in
/// validity checks.
/// </summary>
internal class BlueprintPartBuffProvider : BlueprintPartComponent, IBuffProvider<BlueprintPartBuffProvider, BlueprintPart>
{
	/// <summary>
	/// Guards against re-entry when a BuffValueChanged handler changes this part's buffs again.
	/// </summary>
	private bool _isUpdatingBuffValue;

	public new BasePartBuffProviderRules Rules { get; }

	public event EventHandler<EventArgs>? BuffValueChanged;

	public BlueprintPartBuffProvider(BasePartBuffProviderRules rules) : base(rules)
	{
		Rules = rules;
	}

	IntRect IBuffProvider<BlueprintPartBuffProvider, BlueprintPart>.ApproximateArea => Rules.GetApproximateArea(Part);

	PartInfo IBuffProvider<BlueprintPartBuffProvider, BlueprintPart>.PartInfo => Part;

	bool IBuffProvider<BlueprintPartBuffProvider, BlueprintPart>.ShouldBuff(PartInfo receiver) => Rules.ShouldBuff(Part, receiver);

	/// <summary>
	/// Amount times receiver factor. A blueprint has no component values, so the built provider's
	/// optional multiplier does not apply.
	/// </summary>
	float IBuffProvider<BlueprintPartBuffProvider, BlueprintPart>.GetBuffValue(PartInfo receiver) =>
		Rules.BuffAmount.GetValue(Part) * Rules.GetBuffValueFactor(Part, receiver);

	/// <summary>
	/// Receivers are asked of the buff manager, not kept here.
	/// </summary>
	void IBuffProvider<BlueprintPartBuffProvider, BlueprintPart>.OnBuffReceiverAdded(BlueprintPart receiver)
	{
	}

	void IBuffProvider<BlueprintPartBuffProvider, BlueprintPart>.OnBuffReceiverRemoved(BlueprintPart receiver)
	{
	}

	protected override void OnPartAttached()
	{
		Ship.BlueprintParts.GetBuffManager(Rules.BuffType).AddBuffProvider(this);

		// A fixed amount never changes with the part's buffs, so it needs no subscription.
		if (Rules.BuffAmount.IsBuffable)
			Part.BuffChanged += OnPartBuffChanged;
	}

	protected override void OnPartDetaching()
	{
		if (Rules.BuffAmount.IsBuffable)
			Part.BuffChanged -= OnPartBuffChanged;

		Ship.BlueprintParts.GetBuffManager(Rules.BuffType).RemoveBuffProvider(this);
	}

	private void OnPartBuffChanged(BuffType buffType)
	{
		if (buffType == Rules.BuffAmount.BuffType && !_isUpdatingBuffValue)
		{
			_isUpdatingBuffValue = true;
			BuffValueChanged?.Invoke(this, EventArgs.Empty);
			_isUpdatingBuffValue = false;
		}
	}
}
