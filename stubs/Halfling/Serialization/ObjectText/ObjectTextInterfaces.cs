// Stands in for the missing Halfling engine: the custom ObjectText serializer interfaces and [ObjectTextConstructor].
using System.Reflection;
using Halfling.ObjectText;

namespace Halfling.Serialization.ObjectText;

/// <summary>A custom ObjectText writer of some types (found through [DefaultSerializer]).</summary>
public interface IObjectTextSerializer
{
	bool CanWrite(Type type);
	void Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member);
}

/// <summary>A custom ObjectText reader of some types (found through [DefaultSerializer]).</summary>
public interface IObjectTextDeserializer
{
	bool CanRead(Type type);
	object? Read(ObjectTextSerializer s, IOTNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member);
}

/// <summary>A custom ObjectText reader that fills existing instances of some types.</summary>
public interface IObjectTextContentDeserializer
{
	bool CanReadContent(Type type);
	void ReadContent(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member);
}

/// <summary>Marks the constructor that reads an instance from ObjectText: (ObjectTextSerializer, IOTNode[, ProgressTracker]).</summary>
[AttributeUsage(AttributeTargets.Constructor)]
public sealed class ObjectTextConstructorAttribute : Attribute
{
}
