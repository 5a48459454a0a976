// Stands in for the missing Halfling engine: the format-neutral serialization interfaces and [GenericConstructor].
using System.Reflection;

namespace Halfling.Serialization.Generic;

/// <summary>A type that writes itself; it is read back by its [GenericConstructor].</summary>
public interface IGenericSerializable
{
	void WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member);
}

/// <summary>A type that reads itself into an existing instance.</summary>
public interface IGenericContentDeserializable
{
	void ReadContentFrom(GenericSerialReader reader, ProgressTracker? progressTracker, MemberInfo? member);
}

/// <summary>A custom writer of some types, over any format.</summary>
public interface IGenericSerializer
{
	bool CanWrite(Type type);
	void Write(GenericSerialWriter writer, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member);
}

/// <summary>A custom reader of some types, over any format.</summary>
public interface IGenericDeserializer
{
	bool CanRead(Type type);
	object? Read(GenericSerialReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member);
}

/// <summary>A custom reader that fills existing instances of some types.</summary>
public interface IGenericContentDeserializer
{
	bool CanReadContent(Type type);
	void ReadContent(GenericSerialReader reader, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member);
}

/// <summary>
/// Marks the constructor or static method that reads an instance. Its parameters are matched by
/// type: a GenericSerialReader, and optionally a ProgressTracker and the MemberInfo being read.
/// </summary>
[AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
public sealed class GenericConstructorAttribute : Attribute
{
}

/// <summary>Thrown by a reading constructor to make the value it reads null (for data that no longer applies).</summary>
public class DeserializeAsNullException : Exception
{
	public DeserializeAsNullException() : base("The value is read as null.") { }
}
