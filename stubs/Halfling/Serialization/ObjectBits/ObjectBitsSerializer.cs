// Stands in for the missing Halfling engine: ObjectBitsSerializer, which reads and writes .NET values as ObjectBits nodes (saves and ship files).
using System.Reflection;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Halfling.ObjectBits;

/// <summary>
/// Reads objects from ObjectBits nodes and writes them to nodes, by the same rules as the
/// ObjectText serializer (the ObjectText-only interfaces aside); shared references
/// ([TrackMultipleReferences]) become reference nodes.
/// </summary>
public class ObjectBitsSerializer
{
	public ObjectBitsSerializer()
	{
		Format = new ObjectBitsFormat(this);
	}

	internal TreeFormat Format { get; }

	public T Read<T>(OBNode node, ReadFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
		=> Unbox<T>(Read(node, typeof(T), flags, pt, member));

	public object? Read(OBNode node, Type type, ReadFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
	{
		using var state = SerialState.BeginIfNone();
		return TreeEngine.Read(Format, node, type, flags, pt, member);
	}

	public T ReadFromPath<T>(OBNode node, string path, ReadFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
		=> Read<T>(FindRequired(node, path), flags, pt, member);

	/// <summary>The value at <paramref name="path"/>, or <paramref name="value"/> if there is no node there.</summary>
	public T ReadOptionalFromPath<T>(OBNode node, string path, T value = default!)
	{
		var found = (OBNode?)Format.Find(node, path);
		return found == null ? value : Read<T>(found);
	}

	public void ReadContent(OBNode node, object obj, ReadFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
	{
		using var state = SerialState.BeginIfNone();
		TreeEngine.ReadContent(Format, node, obj, obj.GetType(), flags, pt, member);
	}

	/// <summary>Writes <paramref name="value"/> into <paramref name="node"/> (as <paramref name="type"/>, or as what it is); children already there stay.</summary>
	public void Write(OBNode node, object? value, Type? type = null, WriteFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
	{
		using var state = SerialState.BeginIfNone();
		TreeEngine.Write(Format, node, value, type ?? value?.GetType() ?? typeof(object), flags, pt, member);
	}

	/// <summary>Writes <paramref name="value"/> into <paramref name="node"/> as its declared type <typeparamref name="T"/>.</summary>
	public void Write<T>(OBNode node, T value, WriteFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
		=> Write(node, value, GenericSerialWriter.DeclaredType(typeof(T), value), flags, pt, member);

	public void WriteToPath(OBNode node, string path, object? value, Type? type = null, WriteFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
		=> Write((OBNode)Format.MakePath(Format.MakeGroup(node), path), value, type, flags, pt, member);

	public GenericSerialReader CreateGenericSerialReader(OBNode node) => new(Format, node);

	public GenericSerialWriter CreateGenericSerialWriter(OBNode node) => new(Format, node);

	OBNode FindRequired(OBNode node, string path)
		=> (OBNode?)Format.Find(node, path) ?? throw DeserializeException.At(node.ToString(), $"the entry '{path}' is missing.");

	static T Unbox<T>(object? value) => value == null ? default! : (T)value;
}
