// Stands in for the missing Halfling engine: ObjectTextSerializer, which reads and writes .NET values as ObjectText nodes (the .rules files).
using System.Reflection;
using Halfling.ObjectText;
using Halfling.Serialization.Generic;

namespace Halfling.Serialization.ObjectText;

/// <summary>
/// Reads objects from ObjectText nodes and writes them to nodes: [Serialize] members, custom
/// serializers ([DefaultSerializer] classes), [GenericConstructor]s and [ObjectTextConstructor]s,
/// polymorphic types, collections, shared references ([TrackMultipleReferences]).
/// </summary>
public class ObjectTextSerializer
{
	public ObjectTextSerializer()
	{
		Format = new ObjectTextFormat(this);
	}

	internal TreeFormat Format { get; }

	// Reading ---------------------------------------

	public T Read<T>(IOTNode node, ReadFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
		=> Unbox<T>(Read(node, typeof(T), flags, pt, member));

	public object? Read(IOTNode node, Type type, ReadFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
	{
		using var state = SerialState.BeginIfNone();
		return TreeEngine.Read(Format, node, type, flags, pt, member);
	}

	public T ReadFromPath<T>(IOTNode node, string path, ReadFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
		=> Unbox<T>(ReadFromPath(node, path, typeof(T), flags, pt, member));

	public object? ReadFromPath(IOTNode node, string path, Type type, ReadFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
		=> Read(FindRequired(node, path), type, flags, pt, member);

	/// <summary>The value at <paramref name="path"/>, or <paramref name="value"/> if there is no entry there.</summary>
	public T ReadOptionalFromPath<T>(IOTNode node, string path, T value = default!)
	{
		var found = Format.Find(node, path);
		return found == null ? value : Read<T>((IOTNode)found);
	}

	/// <summary>Reads the node into an existing object.</summary>
	public void ReadContent(IOTNode node, object obj, ReadFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
	{
		using var state = SerialState.BeginIfNone();
		TreeEngine.ReadContent(Format, node, obj, obj.GetType(), flags, pt, member);
	}

	public void ReadContentFromPath(IOTNode node, string path, object obj, ReadFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
		=> ReadContent(FindRequired(node, path), obj, flags, pt, member);

	/// <summary>Reads the [Serialize] members of <paramref name="obj"/> from a group node (see GenericSerialReader.ReflectiveRead for <paramref name="track"/>).</summary>
	public void ReflectiveRead(IOTNode node, object obj, bool track = true, ProgressTracker? progressTracker = null, MemberInfo? member = null)
	{
		using var state = SerialState.BeginIfNone();
		TreeEngine.ReflectiveRead(Format, node, obj, track, progressTracker, member);
	}

	// The same, under the other parameter names the game's calls use.
	public void ReflectiveRead(IOTNode node, object obj, ProgressTracker? pt) => ReflectiveRead(node, obj, true, pt, null);
	public void ReflectiveRead(IOTNode node, object obj, bool? includeInheritedMembers) => ReflectiveRead(node, obj, includeInheritedMembers ?? true, null, null);

	public GenericSerialReader CreateGenericSerialReader(IOTNode node) => new(Format, node);

	// Writing ---------------------------------------

	/// <summary>Writes <paramref name="value"/> at <paramref name="node"/> (as <paramref name="type"/>, or as what it is).</summary>
	public void Write(IOTNode node, object? value, Type? type = null, WriteFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
	{
		using var state = SerialState.BeginIfNone();
		TreeEngine.Write(Format, node, value, type ?? value?.GetType() ?? typeof(object), flags, pt, member);
	}

	public void WriteToPath(IOTNode node, string path, object? value, Type? type = null, WriteFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
	{
		var target = (IOTNode)Format.MakePath(Format.MakeGroup(node), path);
		Write(target, value, type, flags, pt, member);
	}

	/// <summary>Writes the [Serialize] members of <paramref name="obj"/> as entries of the node.</summary>
	public void ReflectiveWrite(IOTNode node, object obj, ProgressTracker? progressTracker = null, MemberInfo? member = null)
	{
		using var state = SerialState.BeginIfNone();
		TreeEngine.ReflectiveWrite(Format, node, obj, progressTracker, member);
	}

	public GenericSerialWriter CreateGenericSerialWriter(IOTNode node) => new(Format, node);

	IOTNode FindRequired(IOTNode node, string path)
		=> (IOTNode?)Format.Find(node, path) ?? throw DeserializeException.At(node.PathWithFile, $"the entry '{path}' is missing.");

	static T Unbox<T>(object? value) => value == null ? default! : (T)value;
}
