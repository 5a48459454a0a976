/*
 * Supplies a fixed integer mode that is read from the rules at construction. The mode never
 * changes, so the explicitly implemented ModeChanged event throws subscribers away instead of
 * storing them.
 */
using System;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "StaticMode")]
[ReflectivePortableHashing(Explicit = true)]
class PartStaticModeRules : PartComponentRules
{
	public override PartComponent CreateComponent() => new PartStaticMode(this);

	[Serialize]
	public int Mode;
}

class PartStaticMode : PartComponent, IPartComponentMode
{
	public int Mode { get; }

	/// <inheritdoc/>
	public PartStaticMode(PartStaticModeRules rules) : base(rules)
	{
		Mode = rules.Mode;
	}

	event EventHandler<EventArgs>? IPartComponentMode.ModeChanged
	{
		add { }
		remove { }
	}
}
