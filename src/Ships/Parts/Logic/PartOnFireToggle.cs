/*
 * Turns a toggle on while the number of fires on its part lies within an inclusive range set by
 * the rules. It listens to the part's fire-ignited and fire-extinguished events and recounts on
 * each one. It also checks once when added, so the toggle starts in the right state.
 */
using System;
using Garvetix.Ships.Parts.Buffs;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "OnFireToggle")]
[ReflectivePortableHashing(Explicit = true)]
class PartOnFireToggleRules : PartComponentRules
{
	public override PartComponent CreateComponent() => new PartOnFireToggle(this);

	[Serialize(Optional = true)]
	[PortableHash]
	public int MinFires = 1;

	[Serialize(Optional = true)]
	[PortableHash]
	public int MaxFires = int.MaxValue;
}

class PartOnFireToggle : PartComponent, IPartComponentToggle
{
	public PartOnFireToggleRules Rules { get; }

	public PartOnFireToggle(PartOnFireToggleRules rules) : base(rules)
	{
		Rules = rules;
	}

	protected override void OnAddedToPart(Part part)
	{
		part.FireIgnited += OnPartFiresChanged;
		part.FireExtinguished += OnPartFiresChanged;

		OnPartFiresChanged(part, EventArgs.Empty);
	}

	protected override void OnRemovedFromPart(Part part)
	{
		part.FireIgnited -= OnPartFiresChanged;
		part.FireExtinguished -= OnPartFiresChanged;
	}

	private void OnPartFiresChanged(object? sender, EventArgs e)
	{
		// A part that is not on a ship counts as zero fires. With the default range of 1 to
		// int.MaxValue, that leaves the toggle off.
		int fireCount = Part.Ship != null ? Part.CountFires() : 0;
		IsToggleOn = fireCount >= Rules.MinFires && fireCount <= Rules.MaxFires;
	}

	public event EventHandler<EventArgs>? ToggleChanged;
	private bool p_isToggleOn;
	public bool IsToggleOn
	{
		get => p_isToggleOn;
		private set
		{
			if (value != p_isToggleOn)
			{
				p_isToggleOn = value;
				ToggleChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// The anticipated state is the same as the current state.
	/// </summary>
	bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;
}
