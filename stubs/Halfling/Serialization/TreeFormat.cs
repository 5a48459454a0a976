// Stands in for the missing Halfling engine: the node operations a tree format (ObjectText, ObjectBits) gives the shared reader and writer.
using System.Reflection;
using Halfling.Serialization.Generic;

namespace Halfling.Serialization;

internal enum NodeKind
{
	Null,
	Scalar,
	Group,
	List,
}

/// <summary>
/// A tree format: how nodes are found, read and made. Nodes are the format's own objects; every
/// operation that may replace a node in its tree returns the node to go on with.
/// </summary>
internal abstract class TreeFormat
{
	/// <summary>The public serializer this format belongs to (passed to custom serializers).</summary>
	public abstract object Serializer { get; }
	public Type SerializerType => Serializer.GetType();
	/// <summary>Angles in degrees (text) rather than radians.</summary>
	public abstract bool HumanUnits { get; }

	// Reading ---------------------------------------

	/// <summary>The node a reference stands for (or the node itself).</summary>
	public abstract object Resolve(object node);
	public abstract NodeKind Kind(object resolved);
	/// <summary>A child of a resolved group (by name) or list (by index), or null.</summary>
	public abstract object? Child(object resolved, string name);
	public abstract IEnumerable<KeyValuePair<string, object>> Children(object resolved);
	public abstract IReadOnlyList<object> Items(object resolved);
	public abstract object? Scalar(object resolved);
	public abstract string Describe(object node);
	/// <summary>The node this one overrides in an inherited group, if any.</summary>
	public virtual object? InheritedCounterpart(object node) => null;
	/// <summary>Makes a relative path read from this node absolute.</summary>
	public virtual string ResolvePath(object node, string path) => Path.GetFullPath(path);

	/// <summary>A value stored whole at a leaf (the binary blobs); false to read the node as a tree.</summary>
	public virtual bool TryReadLeaf(object node, Type type, ReadFlags flags, ProgressTracker? pt, MemberInfo? member, out object? value)
	{
		value = null;
		return false;
	}

	/// <summary>The format's own node types, read as themselves.</summary>
	public virtual bool TryReadNative(object resolved, Type type, out object? value)
	{
		value = null;
		return false;
	}

	/// <summary>A format-specific constructor ([ObjectTextConstructor]).</summary>
	public virtual bool TryConstruct(object resolved, SerialTypeInfo info, ProgressTracker? pt, out object? value)
	{
		value = null;
		return false;
	}

	/// <summary>Reads with a custom serializer object if it takes this type (<paramref name="forced"/>: a member's override, asked without CanRead).</summary>
	public virtual bool TryCustomRead(object serializer, object node, Type type, ProgressTracker? pt, MemberInfo? member, bool forced, out object? value)
	{
		if (serializer is IGenericDeserializer generic && (forced || generic.CanRead(type)))
		{
			value = generic.Read(new GenericSerialReader(this, node), type, pt, member);
			return true;
		}
		value = null;
		return false;
	}

	public virtual bool TryCustomReadContent(object serializer, object node, object obj, Type type, ProgressTracker? pt, MemberInfo? member)
	{
		if (serializer is IGenericContentDeserializer generic && generic.CanReadContent(type))
		{
			generic.ReadContent(new GenericSerialReader(this, node), obj, type, pt, member);
			return true;
		}
		return false;
	}

	/// <summary>Content readers of the format's own (IObjectTextContentDeserializable).</summary>
	public virtual bool TryReadContentSpecial(object resolved, object obj, ProgressTracker? pt, MemberInfo? member) => false;

	public virtual object? CreateObjectSaver(object resolved) => null;

	/// <summary>The custom serializers to ask, in order.</summary>
	public virtual IEnumerable<object> CustomSerializers => TypeModel.DefaultSerializers;

	// Writing ---------------------------------------

	public abstract object WriteNull(object node);
	/// <summary>Writes a scalar: a primitive, string, byte[], decimal or enum value.</summary>
	public abstract object WriteScalar(object node, object scalar);
	/// <summary>Makes the node a group (keeping the entries it has).</summary>
	public abstract object MakeGroup(object node);
	/// <summary>Makes the node an empty list.</summary>
	public abstract object MakeList(object node);
	/// <summary>The child of a group made with <see cref="MakeGroup"/>, made empty if missing.</summary>
	public abstract object GetOrMakeChild(object group, string name);
	/// <summary>A new empty item at the end of a list made with <see cref="MakeList"/>.</summary>
	public abstract object AddItem(object list);
	/// <summary>Makes the node a reference to <paramref name="target"/>, a node written earlier.</summary>
	public abstract object WriteReference(object node, object target);
	/// <summary>Marks a node that references may point at.</summary>
	public virtual void MarkReferenceTarget(object node)
	{
	}

	public virtual bool TryWriteLeaf(object node, object? value, Type declared, WriteFlags flags, ProgressTracker? pt, MemberInfo? member, out object result)
	{
		result = node;
		return false;
	}

	public virtual bool TryCustomWrite(object serializer, object node, object? value, Type type, ProgressTracker? pt, MemberInfo? member, bool forced, out object result)
	{
		if (serializer is IGenericSerializer generic && (forced || generic.CanWrite(type)))
		{
			var writer = new GenericSerialWriter(this, node);
			generic.Write(writer, value!, type, pt, member);
			result = writer.Node;
			return true;
		}
		result = node;
		return false;
	}

	/// <summary>Writers of the format's own (IObjectTextSerializable).</summary>
	public virtual bool TryWriteSpecial(object node, object value, ProgressTracker? pt, MemberInfo? member, out object result)
	{
		result = node;
		return false;
	}

	// Paths ---------------------------------------

	/// <summary>The node at a '/'-separated path, or null.</summary>
	public object? Find(object node, string path)
	{
		object current = node;
		foreach (string part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
		{
			var resolved = Resolve(current);
			var kind = Kind(resolved);
			if (kind != NodeKind.Group && kind != NodeKind.List)
				return null;
			var child = Child(resolved, part);
			if (child == null)
				return null;
			current = child;
		}
		return current;
	}

	/// <summary>The node at a path under a group, making groups on the way and the last node empty if missing.</summary>
	public object MakePath(object group, string path)
	{
		object current = group;
		foreach (string part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
		{
			var resolved = Resolve(current);
			if (Kind(resolved) == NodeKind.List && int.TryParse(part, out _) && Child(resolved, part) is { } item)
				current = item;
			else
				current = GetOrMakeChild(MakeGroup(current), part);
		}
		return current;
	}
}
