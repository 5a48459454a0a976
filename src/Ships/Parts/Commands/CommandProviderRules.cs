using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Commands;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType("CommandProvider")]
[ReflectivePortableHashing(Explicit = true)]
internal class CommandProviderRules : OperationalPartComponentRules
{
    /// <summary>
    /// The command points the part gives its ship while operational. PartRules adds them up as
    /// the part's CommandPointsProvided.
    /// </summary>
    [Serialize(Optional = true)]
    [PortableHash]
    public int CommandPoints;

    public override PartComponent CreateComponent() => new CommandProvider(this);
}
