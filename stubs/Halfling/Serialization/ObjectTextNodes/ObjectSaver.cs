// Stands in for the missing Halfling engine: [ObjectSaver] and IObjectSaver, which write an object back to the ObjectText it was read from.
using Halfling.Serialization.ObjectText;

namespace Halfling.ObjectText;

/// <summary>A field that the ObjectText reader fills with an <see cref="IObjectSaver"/> for the node the object came from.</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class ObjectSaverAttribute : Attribute
{
}

/// <summary>Writes an object back to the node it was read from, and saves that file.</summary>
public interface IObjectSaver
{
	void Write(object obj, Type type, OTFormatter formatter);
	void SaveFiles();
}

internal sealed class ObjectTextSaver : IObjectSaver
{
	readonly ObjectTextSerializer _serializer;
	OTNode _node;

	public ObjectTextSaver(ObjectTextSerializer serializer, OTNode node)
	{
		_serializer = serializer;
		_node = node;
	}

	public void Write(object obj, Type type, OTFormatter formatter)
	{
		var parent = _node.ParentNode;
		int index = parent?.LocalChildren.IndexOf(_node) ?? -1;
		if (_node is OTGroupNode group)
			group.LocalChildren.Clear();
		_serializer.Write(_node, obj, type);
		if (parent != null && index >= 0)
			_node = parent.LocalChildren.Nodes[index];
		_node.File?.Format(formatter);
	}

	/// <summary>Saves the file the object's entry came from: an included file gets its own entries back.</summary>
	public void SaveFiles()
	{
		var file = _node.File ?? throw new InvalidOperationException("The object was not read from a file.");
		OTNode top = _node;
		while (top.ParentNode != null && top.ParentNode != file)
			top = top.ParentNode;
		string? source = top.SourcePath;
		if (source == null || source == file.FilePathString)
		{
			file.Save();
			return;
		}
		var entries = file.LocalChildren.Nodes.Where(n => n.SourcePath == source);
		System.IO.File.WriteAllText(source, OTWriter.Write(entries, file.Formatter, file), new System.Text.UTF8Encoding(false));
	}
}
