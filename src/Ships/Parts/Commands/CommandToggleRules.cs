/*
 * Rules for the command toggle; they hold no data of their own and only create a CommandToggle
 * component.
 */
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.PortableHashing;
using Halfling.Serialization;

// ReSharper disable once CheckNamespace
namespace Garvetix.Ships.Parts.Commands;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType("CommandToggle")]
[ReflectivePortableHashing(Explicit = true)]
internal class CommandToggleRules : PartComponentRules
{
    public override PartComponent CreateComponent() => new CommandToggle(this);
}
