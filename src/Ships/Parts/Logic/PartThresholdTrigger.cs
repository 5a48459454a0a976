/*
 * Fires a trigger when a number from another component on the same part enters an inclusive
 * min/max range, or leaves it when Invert is set. The source is resolved and subscribed when the
 * component is added, and checked once right away. Each later change re-evaluates it. The event
 * fires only when the threshold state goes from false to true, so an amount that stays inside the
 * range does not fire again.
 */
using System;
using Garvetix.Data;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ThresholdTrigger")]
[ReflectivePortableHashing(Explicit = true)]
class PartThresholdTriggerRules : PartComponentRules
{
	public override PartComponent CreateComponent() => new PartThresholdTrigger(this);

	[Serialize]
	[PortableHash]
	public ID<PartComponentRules> AmountFrom;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool Invert;

	[Serialize(Optional = true)]
	[PortableHash]
	public float MinAmount = float.MinValue;

	[Serialize(Optional = true)]
	[PortableHash]
	public float MaxAmount = float.MaxValue;
}

class PartThresholdTrigger : PartComponent, IPartComponentTrigger
{
	public PartThresholdTriggerRules Rules { get; }

	public PartThresholdTrigger(PartThresholdTriggerRules rules) : base(rules)
	{
		Rules = rules;
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_amountFrom!, "AmountFrom");
	}

	protected override void OnAddedToPart(Part part)
	{
		_amountFrom = part.GetComponent<IPartComponentValue>(Rules.AmountFrom);
		_amountFrom.ValueChanged += OnAmountChanged;

		// If the source already meets the range when the component is added, this first check sets
		// the state and fires Triggered at once.
		OnAmountChanged(null, null);
	}

	protected override void OnRemovedFromPart(Part part)
	{
		_amountFrom!.ValueChanged -= OnAmountChanged;
		_amountFrom = null;
	}

	private IPartComponentValue? _amountFrom;

	private void OnAmountChanged(object? sender, EventArgs? e)
	{
		float amount = _amountFrom!.Value;
		// With Min 10 and the default Max, an amount rising 8, 12, 15 fires once, at 12. Dropping
		// to 9 and coming back to 11 fires again.
		IsThresholdMet = (amount >= Rules.MinAmount && amount <= Rules.MaxAmount) != Rules.Invert;
	}

	public event EventHandler<EventArgs>? Triggered;

	private bool p_isThresholdMet;
	public bool IsThresholdMet
	{
		get => p_isThresholdMet;
		private set
		{
			if (value != p_isThresholdMet)
			{
				p_isThresholdMet = value;
				if (value)
				{
					// Only invoke on transition FROM false TO true
					Triggered?.Invoke(this, EventArgs.Empty);
				}
			}
		}
	}
}
