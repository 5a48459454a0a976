/*
 * Serialized rules, tagged "FtlBeacon", that create a beacon component bound to themselves.
 */
using Halfling.Serialization;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Ftl;

[SerialDerivedType("FtlBeacon")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class FtlBeaconRules : OperationalPartComponentRules
{
	public override PartComponent CreateComponent() => new FtlBeacon(this);
}
