/*
 * Merges several trigger components into one trigger that fires whenever any of its sources fires,
 * but only while this component is operational. The rules list fixed sources by ID, and they are
 * looked up on the part when the component is added. Further sources come and go through a buff
 * proxy handler, which reports them through add and remove callbacks. Every source, fixed or
 * supplied by a buff, is wired to the same OnTriggered handler, so the merged event does not say
 * which source fired.
 */
using System;
using Garvetix.Data;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "MultiTrigger")]
[ReflectivePortableHashing(Explicit = true)]
class PartMultiTriggerRules : OperationalPartComponentRules
{
	public override PartComponent CreateComponent() => new PartMultiTrigger(this);

	[Serialize(Optional = true)]
	[PortableHash]
	public ID<PartComponentRules>[]? Triggers;

	[Serialize(Optional = true)]
	[PortableHash]
	public BuffMultiProxyRules? ViaBuffs;
}

class PartMultiTrigger : OperationalPartComponent, IPartComponentTrigger
{
	public PartMultiTriggerRules Rules { get; }
	/// <summary>
	/// The constructor sizes this from the rules, but it is filled only in OnAddedToPart2. It is
	/// null when the rules list no triggers.
	/// </summary>
	private readonly IPartComponentTrigger[]? _triggers;

	private readonly BuffMultiProxyHandler<IPartComponentTrigger>? _viaBuffs;


	public PartMultiTrigger(PartMultiTriggerRules rules) : base(rules)
	{
		Rules = rules;

		if (rules.Triggers != null)
		{
			_triggers = new IPartComponentTrigger[rules.Triggers.Length];
		}

		if (Rules.ViaBuffs != null)
		{
			_viaBuffs = new BuffMultiProxyHandler<IPartComponentTrigger>(Rules.ViaBuffs,
				OnViaBuffTriggerAdded, OnViaBuffTriggerRemoved);
		}
	}

	protected sealed override void OnAddedToPart2(Part part)
	{
		if (Rules.Triggers != null)
		{
			for (int i = 0; i < Rules.Triggers.Length; i++)
			{
				// Writing through the ref stores the looked-up component straight into its array
				// slot, so OnRemovedFromPart2 can later unsubscribe from that same instance.
				ref IPartComponentTrigger? trigger = ref _triggers![i];
				trigger = part.GetComponent<IPartComponentTrigger>(Rules.Triggers[i]);
				trigger.Triggered += OnTriggered;
			}
		}
	}

	protected sealed override void OnRemovedFromPart2(Part part)
	{
		if (_triggers != null)
		{
			for (int i = 0; i < _triggers.Length; i++)
			{
				ref IPartComponentTrigger? trigger = ref _triggers[i];
				// The handler is removed before the slot is cleared, so no subscription is left on
				// a component that this one no longer tracks.
				trigger.Triggered -= OnTriggered;
				trigger = null;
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

	public event EventHandler<EventArgs>? Triggered;
	private void OnTriggered(object? sender, EventArgs e)
	{
		// Source events that arrive while this component is not operational are dropped, not
		// queued.
		if (IsOperational)
		{
			Triggered?.Invoke(this, EventArgs.Empty);
		}
	}

	private void OnViaBuffTriggerAdded(IPartComponentTrigger trigger)
	{
		trigger.Triggered += OnTriggered;
	}

	private void OnViaBuffTriggerRemoved(IPartComponentTrigger trigger)
	{
		trigger.Triggered -= OnTriggered;
	}
}
