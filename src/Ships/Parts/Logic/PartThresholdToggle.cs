/*
 * Turns a toggle on when a number from another component on the same part lies within an inclusive
 * min/max range; Invert flips the result. The toggle subscribes to that source when added,
 * evaluates once at once, and re-evaluates on each source change. The toggle event fires only when
 * the on/off state actually changes.
 */
using System;
using Garvetix.Data;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ThresholdToggle")]
[ReflectivePortableHashing(Explicit = true)]
class PartThresholdToggleRules : PartComponentRules
{
	public override PartComponent CreateComponent() => new PartThresholdToggle(this);

	[Serialize(AlternateAliases = new[] {"AmountFrom"})]
	[PortableHash]
	public ID<PartComponentRules> ValueFrom;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool Invert;

	/// <summary>
	/// The defaults span every finite float, so if both bounds are left out, any finite amount
	/// counts as in range.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public float MinAmount = float.MinValue;

	[Serialize(Optional = true)]
	[PortableHash]
	public float MaxAmount = float.MaxValue;
}

class PartThresholdToggle : PartComponent, IPartComponentToggle
{
	public PartThresholdToggleRules Rules { get; }

	public PartThresholdToggle(PartThresholdToggleRules rules) : base(rules)
	{
		Rules = rules;
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_amountFrom!, "ValueFrom");
	}

	protected override void OnAddedToPart(Part part)
	{
		_amountFrom = part.GetComponent<IPartComponentValue>(Rules.ValueFrom);
		_amountFrom.ValueChanged += OnAmountChanged;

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
		// Comparing with != Invert works as an exclusive or. With Min 0 and Max 5, an amount of 7
		// is out of range (false), but with Invert set the toggle is on.
		IsToggleOn = (amount >= Rules.MinAmount && amount <= Rules.MaxAmount) != Rules.Invert;
	}

	public event EventHandler<EventArgs>? ToggleChanged;

	private bool p_isToggleOn;
	public bool IsToggleOn
	{
		get => p_isToggleOn;
		set
		{
			if (value != p_isToggleOn)
			{
				p_isToggleOn = value;
				ToggleChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;
}
