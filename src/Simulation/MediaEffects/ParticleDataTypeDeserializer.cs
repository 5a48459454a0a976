/*
 * Reads a ParticleDataType from object text as a string. Names ending in D map onto the shorter
 * enum member names. Any other string goes to Enum.Parse, which matches member names exactly and
 * throws for unknown ones.
 */
using System.Reflection;
using Halfling.ObjectText;
using Halfling.Particles;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;

namespace Garvetix.Simulation.MediaEffects;

[DefaultSerializer(Order = int.MinValue)]
internal class ParticleDataTypeDeserializer : IObjectTextDeserializer
{
    public bool CanRead(Type type) => type == typeof(ParticleDataType);

    public object? Read(ObjectTextSerializer s, IOTNode source, Type type, ProgressTracker progressTracker, MemberInfo? member)
    {
        var result = (string) s.Read<string>(source, member: member)!;

        switch (result)
        {
            case "Vector2D":
                return ParticleDataType.Vector2;
            case "Vector3D":
                return ParticleDataType.Vector3;
            case "Vector4D":
                return ParticleDataType.Vector4;
            case "IntVector2D":
                return ParticleDataType.IntVector2;
            case "IntVector3D":
                return ParticleDataType.IntVector3;
            case "IntVector4D":
                return ParticleDataType.IntVector4;
            default:
                return Enum.Parse(type, result);
        }
    }
}
