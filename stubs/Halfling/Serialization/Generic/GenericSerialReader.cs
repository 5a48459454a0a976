// Stands in for the missing Halfling engine: GenericSerialReader, the format-neutral reader handed to [GenericConstructor]s.
using System.Reflection;

namespace Halfling.Serialization.Generic;

/// <summary>
/// Reads values from a node of some format (ObjectText, ObjectBits or a binary message) by path.
/// Paths are entry names joined by '/'; a list item is named by its index.
/// </summary>
public sealed class GenericSerialReader
{
	internal GenericSerialReader(TreeFormat format, object node)
	{
		Format = format;
		Node = node;
	}

	internal TreeFormat Format { get; }
	internal object Node { get; }

	/// <summary>The source node (references followed): what a shared reference to it names.</summary>
	public object SourceKey => Format.Resolve(Node);

	/// <summary>True if there is an entry at <paramref name="path"/> (a null entry counts).</summary>
	public bool HasValueAt(string path) => Scoped(() => Format.Find(Node, path) != null);

	public GenericSerialReader GetReaderAtPath(string path) => new(Format, FindRequired(path));

	public T ReadFromPath<T>(string path, ReadFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
		=> Unbox<T>(ReadFromPath(path, typeof(T), flags, pt, member));

	public object? ReadFromPath(string path, Type type, ReadFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
	{
		var node = FindRequired(path);
		return Scoped(() => TreeEngine.Read(Format, node, type, flags, pt, member));
	}

	/// <summary>The value at <paramref name="path"/>, or <paramref name="value"/> if there is no entry there.</summary>
	public T ReadOptionalFromPath<T>(string path, T value = default!)
	{
		var node = Scoped(() => Format.Find(Node, path));
		return node == null ? value : Unbox<T>(Scoped(() => TreeEngine.Read(Format, node, typeof(T), default, null, null)));
	}

	/// <summary>This node read as a value.</summary>
	public T Read<T>(ReadFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
		=> Unbox<T>(Read(typeof(T), flags, pt, member));

	public object? Read(Type type, ReadFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
		=> Scoped(() => TreeEngine.Read(Format, Node, type, flags, pt, member));

	/// <summary>Reads this node into an existing object.</summary>
	public void ReadContent(object obj, ReadFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
		=> Scoped(() => TreeEngine.ReadContent(Format, Node, obj, obj.GetType(), flags, pt, member));

	public void ReadContentFromPath(string path, object obj, ReadFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
	{
		var node = FindRequired(path);
		Scoped(() => TreeEngine.ReadContent(Format, node, obj, obj.GetType(), flags, pt, member));
	}

	/// <summary>
	/// Reads the [Serialize] members of <paramref name="obj"/> from this node. With
	/// <paramref name="track"/>, an object of a [TrackMultipleReferences] class is first recorded as
	/// the object of this node, so references inside it back to this node find it.
	/// </summary>
	public void ReflectiveRead(object obj, bool track = true, ProgressTracker? pt = null, MemberInfo? member = null)
		=> Scoped(() =>
		{
			TreeEngine.ReflectiveRead(Format, Node, obj, track, pt, member);
			return obj;
		});

	// The same, under the other parameter names the game's calls use.
	public void ReflectiveRead(object obj, ProgressTracker? progress) => ReflectiveRead(obj, true, progress, null);
	public void ReflectiveRead(object obj, ProgressTracker? progressTracker, MemberInfo? member = null) => ReflectiveRead(obj, true, progressTracker, member);
	public void ReflectiveRead(object obj, bool? skipMembers, ProgressTracker? pt, MemberInfo? member = null) => ReflectiveRead(obj, skipMembers ?? true, pt, member);
	public void ReflectiveRead(object obj, bool? optional, MemberInfo? member = null) => ReflectiveRead(obj, optional ?? true, null, member);
	public void ReflectiveRead(object obj, bool? exacting, ProgressTracker? pt) => ReflectiveRead(obj, exacting ?? true, pt, null);

	object FindRequired(string path)
		=> Scoped(() => Format.Find(Node, path)) ?? throw DeserializeException.At(Format.Describe(Node), $"the entry '{path}' is missing.");

	static T Unbox<T>(object? value) => value == null ? default! : (T)value;

	/// <summary>Runs a read in an operation of its own if none is open, so shared references stay within one read.</summary>
	static TResult Scoped<TResult>(Func<TResult> read)
	{
		using var state = SerialState.BeginIfNone();
		return read();
	}
}
