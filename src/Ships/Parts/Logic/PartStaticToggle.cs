/*
 * Supplies a toggle whose on/off state is fixed from the rules at construction. Because the state
 * can never change, ToggleChanged ignores subscriptions, and the anticipated state is the same as
 * the current one.
 */
using System;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "StaticToggle")]
[ReflectivePortableHashing(Explicit = true)]
class PartStaticToggleRules : PartComponentRules
{
	public override PartComponent CreateComponent() => new PartStaticToggle(this);

	[Serialize]
	public bool ToggleOn;
}

class PartStaticToggle : PartComponent, IPartComponentToggle
{
	public PartStaticToggle(PartStaticToggleRules rules) : base(rules)
	{
		IsToggleOn = rules.ToggleOn;
	}

	event EventHandler<EventArgs>? IPartComponentToggle.ToggleChanged
	{
		add { }
		remove { }
	}

	public bool IsToggleOn { get; }
	bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;
}
