// Stands in for the missing Halfling engine: GenericSerialWriter, the format-neutral writer handed to IGenericSerializable.WriteTo.
using System.Reflection;

namespace Halfling.Serialization.Generic;

/// <summary>Writes values at paths under a node of some format (ObjectText, ObjectBits or a binary message).</summary>
public sealed class GenericSerialWriter
{
	internal GenericSerialWriter(TreeFormat format, object node)
	{
		Format = format;
		Node = node;
	}

	internal TreeFormat Format { get; }
	/// <summary>The node written to (a format may replace it when it changes kind).</summary>
	internal object Node { get; set; }

	/// <summary>Writes <paramref name="value"/> at <paramref name="path"/>, as its declared type <typeparamref name="T"/>.</summary>
	public void WriteToPath<T>(string path, T value, WriteFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
		=> WriteToPath(path, value, DeclaredType(typeof(T), value), flags, pt, member);

	public void WriteToPath(string path, object? value, Type type, WriteFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
		=> Scoped(() =>
		{
			Node = Format.MakeGroup(Node);
			var child = Format.MakePath(Node, path);
			TreeEngine.Write(Format, child, value, type, flags, pt, member);
		});

	/// <summary>Writes <paramref name="value"/> as this node itself.</summary>
	public void Write<T>(T value, WriteFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
		=> Write(value, DeclaredType(typeof(T), value), flags, pt, member);

	public void Write(object? value, Type type, WriteFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
		=> Scoped(() => Node = TreeEngine.Write(Format, Node, value, type, flags, pt, member));

	/// <summary>A writer for the node at <paramref name="path"/> (made if missing).</summary>
	public GenericSerialWriter GetWriterAtPath(string path)
	{
		Node = Format.MakeGroup(Node);
		return new GenericSerialWriter(Format, Format.MakeGroup(Format.MakePath(Node, path)));
	}

	/// <summary>Writes the [Serialize] members of <paramref name="obj"/> as entries of this node.</summary>
	public void ReflectiveWrite(object obj, ProgressTracker? pt = null, MemberInfo? member = null)
		=> Scoped(() => Node = TreeEngine.ReflectiveWrite(Format, Node, obj, pt, member));

	/// <summary>A value passed as object is written as what it is.</summary>
	internal static Type DeclaredType(Type declared, object? value) => declared == typeof(object) && value != null ? value.GetType() : declared;

	static void Scoped(Action write)
	{
		using var state = SerialState.BeginIfNone();
		write();
	}
}
