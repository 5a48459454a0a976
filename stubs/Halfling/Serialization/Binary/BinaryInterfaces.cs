// Stands in for the missing Halfling engine: the custom binary serializer interfaces and [BinaryConstructor].
using System.Reflection;

namespace Halfling.Serialization.Binary;

/// <summary>A custom binary writer of some types, registered on a BinarySerializer.</summary>
public interface IBinarySerializer
{
	bool CanWrite(Type type);
	void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member);
}

/// <summary>A custom binary reader of some types, registered on a BinarySerializer.</summary>
public interface IBinaryDeserializer
{
	bool CanRead(Type type);
	object? Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker? progressTracker, MemberInfo? member);
}

/// <summary>Marks the constructor that reads an instance from a binary stream: (BinarySerializer, BinaryReader). The writer writes the members in order.</summary>
[AttributeUsage(AttributeTargets.Constructor)]
public sealed class BinaryConstructorAttribute : Attribute
{
}
