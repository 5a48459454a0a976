/*
 * Serialized, portably hashed rules for a sensor part component, holding its buffable sight and
 * radar radii and creating a Sensor bound to these rules.
 */
using Garvetix.Ships.Buffs;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts.Sensors;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Sensor")]
[ReflectivePortableHashing(Explicit = true)]
internal class SensorRules : OperationalPartComponentRules
{
    [Serialize]
    [PortableHash]
    public BuffableFloat SightRadius;

    [Serialize]
    [PortableHash]
    public BuffableFloat RadarRadius;

    public override PartComponent CreateComponent() => new Sensor(this);
}
