// Stands in for the missing Halfling engine: the interfaces by which a type reads and writes itself with one serializer (ObjectText).
using System.Reflection;
using Halfling.ObjectText;
using Halfling.Serialization.ObjectText;

namespace Halfling.Serialization.Base;

/// <summary>A type that writes itself with the serializer <typeparamref name="TSerializer"/> to nodes <typeparamref name="TNode"/>.</summary>
public interface IBaseSerializable<TSerializer, TNode>
{
	void WriteTo(TSerializer s, TNode dest, ProgressTracker? progressTracker, MemberInfo? member);
}

/// <summary>A type that reads itself into an existing instance with the serializer <typeparamref name="TSerializer"/>.</summary>
public interface IBaseContentDeserializable<TSerializer, TNode>
{
	void ReadContentFrom(TSerializer s, TNode source, ProgressTracker? progressTracker, MemberInfo? member);
}

/// <summary>A type that writes itself to ObjectText.</summary>
public interface IObjectTextSerializable : IBaseSerializable<ObjectTextSerializer, IOTNode>
{
}

/// <summary>A type that reads itself from ObjectText into an existing (or default) instance.</summary>
public interface IObjectTextContentDeserializable : IBaseContentDeserializable<ObjectTextSerializer, IOTNode>
{
}
