// Stands in for the missing Halfling engine: the tree format of binary messages for types written through GenericSerialWriter (each value a binary blob).
using System.Reflection;
using System.Text;
using Halfling.ObjectBits;

namespace Halfling.Serialization.Binary;

/// <summary>
/// An ObjectBits tree whose leaves hold values encoded by a BinarySerializer, so that custom binary
/// serializers (references to ships, parts, ...) apply inside types that write themselves by path.
/// </summary>
internal sealed class BinaryBlobFormat : ObjectBitsFormat
{
	readonly BinarySerializer _binary;

	public BinaryBlobFormat(BinarySerializer binary) : base(binary)
	{
		_binary = binary;
	}

	public override bool TryReadLeaf(object node, Type type, ReadFlags flags, ProgressTracker? pt, MemberInfo? member, out object? value)
	{
		if (((OBNode)node).Value is not byte[] bytes)
		{
			value = null;
			return false;
		}
		using var stream = new MemoryStream(bytes);
		using var reader = new BinaryReader(stream, Encoding.UTF8);
		value = _binary.Read(reader, type, flags, pt, member);
		return true;
	}

	public override bool TryWriteLeaf(object node, object? value, Type declared, WriteFlags flags, ProgressTracker? pt, MemberInfo? member, out object result)
	{
		using var stream = new MemoryStream();
		using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
			_binary.Write(writer, value, declared, flags, pt, member);
		((OBNode)node).SetValue(stream.ToArray());
		result = node;
		return true;
	}
}
