/*
 * Supplies a constant float value taken from the rules at construction. ValueChanged accepts
 * handlers and throws them away, because the value cannot change after construction.
 */
using System;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "StaticValue")]
[ReflectivePortableHashing(Explicit = true)]
class PartStaticValueRules : PartComponentRules
{
	public override PartComponent CreateComponent() => new PartStaticValue(this);

	[Serialize]
	public float Value;
}

class PartStaticValue : PartComponent, IPartComponentValue
{
	/// <inheritdoc/>
	public PartStaticValue(PartStaticValueRules rules) : base(rules)
	{
		Value = rules.Value;
	}

	event EventHandler<EventArgs>? IPartComponentValue.ValueChanged
	{
		add { }
		remove { }
	}

	public float Value { get; }
}
