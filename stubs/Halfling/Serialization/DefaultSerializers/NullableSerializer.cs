// Stands in for the missing Halfling engine: NullableSerializer, which lets a member's value be null in every format.
using System.Reflection;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;

namespace Halfling.Serialization.DefaultSerializers;

/// <summary>
/// Writes a value that may be null: in binary a presence flag before the value; in the tree
/// formats a null node. Used through [Serialize(OverrideSerializer/OverrideDeserializer)].
/// </summary>
public class NullableSerializer : IGenericSerializer, IGenericDeserializer, IBinarySerializer, IBinaryDeserializer
{
	public bool CanRead(Type type) => TypeModel.IsNullable(type);

	public bool CanWrite(Type type) => TypeModel.IsNullable(type);

	public object? Read(GenericSerialReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member)
	{
		var f = reader.Format;
		if (f.Kind(f.Resolve(reader.Node)) == NodeKind.Null)
			return null;
		return TreeEngine.Read(f, reader.Node, type, default, progressTracker, member, true);
	}

	public void Write(GenericSerialWriter writer, object? obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
	{
		writer.Node = obj == null
			? writer.Format.WriteNull(writer.Node)
			: TreeEngine.Write(writer.Format, writer.Node, obj, type, default, progressTracker, member, true);
	}

	public object? Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker? progressTracker, MemberInfo? member)
		=> source.ReadBoolean() ? s.ReadValue(source, type, ReadFlags.SkipHeader, progressTracker, member, true) : null;

	public void Write(BinarySerializer s, BinaryWriter dest, object? obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
	{
		dest.Write(obj != null);
		if (obj != null)
			s.WriteValue(dest, obj, type, WriteFlags.SkipHeader, progressTracker, member, true);
	}
}
