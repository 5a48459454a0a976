/*
 * Combines several number sources into one value by summing, multiplying, or taking the minimum or
 * maximum. It then optionally applies absolute value, 1 minus x, and negation, in that order.
 * Sources are IDs from the rules, resolved on the part when the component is added, plus any
 * supplied through a buff proxy handler. Any source change, and any buff source being added or
 * removed, recomputes the whole result from scratch. The Value setter raises ValueChanged only
 * when the result actually differs.
 */
using System;
using System.Collections.Immutable;
using Garvetix.Data;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "MultiValue")]
[ReflectivePortableHashing(Explicit = true)]
class PartMultiValueRules : PartComponentRules
{
	public override PartComponent CreateComponent() => new PartMultiValue(this);

	[Serialize(Optional = true)]
	[PortableHash]
	public ID<PartComponentRules>[]? Values;

	[Serialize(Optional = true)]
	[PortableHash]
	public BuffMultiProxyRules? ViaBuffs;

	[Serialize]
	[PortableHash]
	public MultiValueMode Mode;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool Abs;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool Negate;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool Invert;
}

class PartMultiValue : PartComponent, IPartComponentValue
{
	public PartMultiValueRules Rules { get; }
	private readonly IPartComponentValue[]? _values;

	private readonly BuffMultiProxyHandler<IPartComponentValue>? _viaBuffs;


	public PartMultiValue(PartMultiValueRules rules) : base(rules)
	{
		Rules = rules;

		if (rules.Values != null)
		{
			_values = new IPartComponentValue[rules.Values.Length];
		}

		if (Rules.ViaBuffs != null)
		{
			_viaBuffs = new BuffMultiProxyHandler<IPartComponentValue>(Rules.ViaBuffs,
				OnViaBuffValueAdded, OnViaBuffValueRemoved);
		}
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);

		if (_values != null)
		{
			for (int i = 0; i < _values.Length; i++)
			{
				PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_values[i]!, $"#{i}");
			}
		}

		if (_viaBuffs != null)
		{
			for (int i = 0; i < _viaBuffs.ProxiedComponents.Count; i++)
			{
				PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_viaBuffs.ProxiedComponents[i], "via buff");
			}
		}
	}

	protected sealed override void OnAddedToPart(Part part)
	{
		if (Rules.Values != null)
		{
			for (int i = 0; i < Rules.Values.Length; i++)
			{
				ref IPartComponentValue? value = ref _values![i];
				value = part.GetComponent<IPartComponentValue>(Rules.Values[i]);
				value.ValueChanged += OnValueChanged;
			}

			// Computes the first result once every listed source is subscribed; without this,
			// Value would stay 0 until some source changed.
			OnValueChanged(null, null);
		}
	}

	protected sealed override void OnRemovedFromPart(Part part)
	{
		if (_values != null)
		{
			for (int i = 0; i < _values.Length; i++)
			{
				ref IPartComponentValue? value = ref _values[i];
				value.ValueChanged -= OnValueChanged;
				value = null;
			}
		}
	}

	protected sealed override void OnPartAttached()
	{
		_viaBuffs?.OnPartAttached(Part);
	}

	protected sealed override void OnPartDetaching()
	{
		_viaBuffs?.OnPartDetaching(Part);
	}

	private void OnValueChanged(object? sender, EventArgs? e)
	{
		float value;

		// Each mode starts from its identity value. With no sources at all, Add gives 0, Multiply
		// gives 1, Min gives positive infinity and Max gives negative infinity.
		switch (Rules.Mode)
		{
			case MultiValueMode.Add:
				value = CombineValues(0f, (v1, v2) => v1 + v2);
				break;

			case MultiValueMode.Multiply:
				value = CombineValues(1f, (v1, v2) => v1 * v2);
				break;

			case MultiValueMode.Min:
				value = CombineValues(float.PositiveInfinity, Mathx.Min);
				break;

			case MultiValueMode.Max:
				value = CombineValues(float.NegativeInfinity, Mathx.Max);
				break;

			default:
				throw new ArgumentOutOfRangeException();
		}

		// The post-steps run in a fixed order: Abs, then Invert, then Negate. With all three set,
		// a combined -0.25 becomes 0.25, then 0.75, then -0.75.
		if (Rules.Abs)
		{
			value = Mathx.Abs(value);
		}

		if (Rules.Invert)
		{
			value = 1f - value;
		}

		if (Rules.Negate)
		{
			value = -value;
		}

		Value = value;
	}

	/// <summary>
	/// Folds the listed sources first and the buff-supplied ones after, starting from initValue.
	/// For Add with sources 2 and 3, the fold runs 0+2=2, then 2+3=5.
	/// </summary>
	private float CombineValues(float initValue, Func<float, float, float> combine)
	{
		float value = initValue;

		if (_values != null)
		{
			for (int i = 0; i < _values.Length; i++)
			{
				value = combine(value, _values[i].Value);
			}
		}

		if (_viaBuffs != null)
		{
			for (int i = 0; i < _viaBuffs.ProxiedComponents.Count; i++)
			{
				value = combine(value, _viaBuffs.ProxiedComponents[i].Value);
			}
		}

		return value;
	}

	private void OnViaBuffValueAdded(IPartComponentValue value)
	{
		value.ValueChanged += OnValueChanged;
		// Recomputing right after subscribing makes the new source's current value count at once,
		// without waiting for it to change.
		OnValueChanged(null, null);
	}

	private void OnViaBuffValueRemoved(IPartComponentValue value)
	{
		value.ValueChanged -= OnValueChanged;
		// Recomputing after unsubscribing takes the removed source out of the result.
		OnValueChanged(null, null);
	}

	public event EventHandler<EventArgs>? ValueChanged;

	private float p_value;
	public float Value
	{
		get => p_value;
		private set
		{
			// Uses Equals rather than != because float.Equals treats NaN as equal to NaN, so a NaN
			// result that repeats does not raise ValueChanged every time.
			if (!value.Equals(p_value))
			{
				p_value = value;
				ValueChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}
