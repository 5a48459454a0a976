using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Commands;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType("CommandConsumer")]
[ReflectivePortableHashing(Explicit = true)]
internal class CommandConsumerRules : OperationalPartComponentRules
{
    /// <summary>
    /// The command points the part takes from its ship while operational. PartRules adds them up
    /// as the part's CommandPointsUsed.
    /// </summary>
    [Serialize(Optional = true)]
    [PortableHash]
    public int CommandPoints;

    public override PartComponent CreateComponent() => new CommandConsumer(this);
}
