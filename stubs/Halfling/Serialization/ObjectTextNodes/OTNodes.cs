// Stands in for the missing Halfling engine: the ObjectText node tree (IOTNode, OTNode, fields, groups, lists, references, child collections).
using System.Diagnostics.CodeAnalysis;

namespace Halfling.ObjectText;

/// <summary>A node of an ObjectText tree. Paths are child names joined by '/', list items by index.</summary>
public interface IOTNode
{
	/// <summary>The entry name; a list item's name is its index.</summary>
	string Name { get; }
	/// <summary>The group or list that holds this node; null for a file or a detached node.</summary>
	OTCollectionNode? Parent { get; }
	/// <summary>The path from the root of the tree.</summary>
	string Path { get; }
	/// <summary>The file and path, for messages.</summary>
	string PathWithFile { get; }
	bool ExistsAtPath(string path, bool followReferences = true);
	/// <summary>The node at <paramref name="path"/>; throws if there is none. References along the way are followed, the last one only with <paramref name="followReferences"/>.</summary>
	IOTNode FindAtPath(string path, bool followReferences = true);
	bool TryFindAtPath(string path, [NotNullWhen(true)] out IOTNode? node, bool followReferences = true);
	/// <summary>The node at <paramref name="path"/>, making empty groups for the parts that don't exist.</summary>
	OTNode MakeAtPath(string path);
}

/// <summary>A node as a child of a group: it has a name.</summary>
public interface IOTGroupedNode : IOTNode
{
}

public abstract class OTNode : IOTGroupedNode
{
	internal string? LocalName;
	internal OTCollectionNode? ParentNode;
	/// <summary>The file whose text made this node (an included file's, for its entries); null when not parsed from a file.</summary>
	internal string? SourcePath;

	protected OTNode(string? name)
	{
		LocalName = name;
	}

	public string Name => ParentNode is OTListNode list ? list.LocalChildren.IndexOf(this).ToString() : LocalName ?? "";

	public OTCollectionNode? Parent => ParentNode;

	/// <summary>The top of the tree this node is in.</summary>
	public OTNode Root
	{
		get
		{
			OTNode node = this;
			while (node.ParentNode != null)
				node = node.ParentNode;
			return node;
		}
	}

	/// <summary>The file this node is in, if its tree is a file.</summary>
	public OTFile? File => Root as OTFile;

	public string Path
	{
		get
		{
			if (ParentNode == null)
				return "";
			string parentPath = ParentNode.Path;
			return parentPath.Length == 0 ? Name : parentPath + "/" + Name;
		}
	}

	public string PathWithFile
	{
		get
		{
			string file = File?.FileName ?? "<text>";
			string path = Path;
			return path.Length == 0 ? file : file + ":" + path;
		}
	}

	public override string ToString() => PathWithFile;

	public bool ExistsAtPath(string path, bool followReferences = true) => TryFindAtPath(path, out _, followReferences);

	public IOTNode FindAtPath(string path, bool followReferences = true)
	{
		if (TryFindAtPath(path, out var node, followReferences))
			return node;
		throw new KeyNotFoundException($"No node at path '{path}' in {PathWithFile}.");
	}

	public bool TryFindAtPath(string path, [NotNullWhen(true)] out IOTNode? node, bool followReferences = true)
	{
		OTNode current = this;
		foreach (string part in SplitPath(path))
		{
			current = Resolve(current);
			var child = (current as OTCollectionNode)?.GetChild(part);
			if (child == null)
			{
				node = null;
				return false;
			}
			current = child;
		}
		node = followReferences ? Resolve(current) : current;
		return true;
	}

	public OTNode MakeAtPath(string path)
	{
		OTNode current = this;
		foreach (string part in SplitPath(path))
		{
			current = Resolve(current);
			if (current is not OTCollectionNode collection)
				throw new InvalidOperationException($"Can't make '{part}' under {current.PathWithFile}: it is not a group or a list.");
			var child = collection.GetChild(part);
			if (child == null)
			{
				if (collection is OTListNode list && int.TryParse(part, out int index) && index == list.Count)
					child = list.LocalChildren.Add(new OTGroupNode(null));
				else if (collection is OTGroupNode group)
					child = group.LocalChildren.Add(new OTGroupNode(part));
				else
					throw new InvalidOperationException($"Can't make '{part}' in the list {collection.PathWithFile}.");
			}
			current = child;
		}
		return current;
	}

	internal static string[] SplitPath(string path) => path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

	/// <summary>Follows references to the node they point at.</summary>
	internal static OTNode Resolve(OTNode node)
	{
		int guard = 0;
		while (node is OTReferenceNode reference)
		{
			node = reference.Target ?? throw new InvalidOperationException($"The reference {reference.PathWithFile} to '{reference.TargetPath}' points at nothing.");
			if (++guard > 1000)
				throw new InvalidOperationException($"The reference {reference.PathWithFile} goes round in a circle.");
		}
		return node;
	}

	/// <summary>Puts <paramref name="replacement"/> in place of <paramref name="node"/> in its parent, under the same name.</summary>
	internal static T ReplaceNode<T>(IOTNode node, T replacement) where T : OTNode
	{
		var old = (OTNode)node;
		var parent = old.ParentNode ?? throw new InvalidOperationException($"The node {old.PathWithFile} has no parent to be replaced in.");
		replacement.LocalName = old.LocalName;
		parent.LocalChildren.ReplaceAt(parent.LocalChildren.IndexOf(old), replacement);
		return replacement;
	}
}

/// <summary>A value: text, or null (also the empty entry "Name;" and the placeholder "?").</summary>
public sealed class OTFieldNode : OTNode
{
	public OTFieldNode(string? name, string? value, bool isString = false) : base(name)
	{
		Value = value;
		IsString = isString;
	}

	/// <summary>The text of the value; null for null.</summary>
	public string? Value { get; set; }
	/// <summary>The value was written in quotes (a string), not as a bare word.</summary>
	public bool IsString { get; set; }
}

/// <summary>A node that stands for another node: by path from the root of its tree, or directly.</summary>
public sealed class OTReferenceNode : OTNode
{
	OTNode? _target;

	public OTReferenceNode(string? name, string targetPath) : base(name)
	{
		TargetPath = targetPath;
	}

	public OTReferenceNode(string? name, OTNode target) : base(name)
	{
		_target = target;
	}

	public string? TargetPath { get; }

	/// <summary>The node referred to (not followed further), or null if the path finds nothing.</summary>
	public OTNode? Target
	{
		get
		{
			if (_target != null)
				return _target;
			return Root.TryFindAtPath(TargetPath!, out var node, false) ? (OTNode)node : null;
		}
	}

	/// <summary>Replaces <paramref name="node"/> by a reference to <paramref name="target"/> (a null value if it is null).</summary>
	public static OTNode Replace(IOTNode node, OTNode? target)
	{
		if (target == null)
			return ReplaceNode(node, new OTFieldNode(null, null));
		return ReplaceNode(node, new OTReferenceNode(null, target));
	}
}

/// <summary>A group or a list: a node with children.</summary>
public abstract class OTCollectionNode : OTNode
{
	protected OTCollectionNode(string? name) : base(name)
	{
		LocalChildren = new OTChildCollection(this);
	}

	/// <summary>The children written in this node itself (not the inherited ones).</summary>
	public OTChildCollection LocalChildren { get; }

	/// <summary>The child of that name (a list takes an index).</summary>
	internal abstract OTNode? GetChild(string name);
}

/// <summary>A group of named entries. A group may inherit the entries of another group (its base), overriding some.</summary>
public class OTGroupNode : OTCollectionNode, IEnumerable<IOTGroupedNode>
{
	public OTGroupNode(string? name) : base(name)
	{
	}

	/// <summary>The path (from the root of the tree) of the group this one inherits from.</summary>
	public string? BasePath { get; set; }

	/// <summary>The group this one inherits from, or null.</summary>
	public OTGroupNode? Base
	{
		get
		{
			if (BasePath == null)
				return null;
			if (!Root.TryFindAtPath(BasePath, out var node))
				throw new InvalidOperationException($"{PathWithFile} inherits from '{BasePath}', which doesn't exist.");
			return node as OTGroupNode ?? throw new InvalidOperationException($"{PathWithFile} inherits from '{BasePath}', which is not a group.");
		}
	}

	/// <summary>The entries: inherited ones (overridden in place by local ones of the same name), then the new local ones.</summary>
	public IReadOnlyList<OTNode> Children => GetChildren(0);

	List<OTNode> GetChildren(int depth)
	{
		var baseGroup = Base;
		if (baseGroup == null)
			return LocalChildren.Nodes.ToList();
		if (depth > 100)
			throw new InvalidOperationException($"{PathWithFile} inherits from itself.");
		var result = new List<OTNode>();
		var used = new HashSet<OTNode>();
		foreach (var inherited in baseGroup.GetChildren(depth + 1))
		{
			var local = LocalChildren.Find(inherited.LocalName!);
			if (local != null)
				used.Add(local);
			result.Add(local ?? inherited);
		}
		result.AddRange(LocalChildren.Nodes.Where(n => !used.Contains(n)));
		return result;
	}

	public int Count => Children.Count;

	public bool Contains(string name) => GetChild(name) != null;

	public IOTNode this[string name] => GetChild(name) ?? throw new KeyNotFoundException($"{PathWithFile} has no entry '{name}'.");

	internal override OTNode? GetChild(string name)
	{
		var local = LocalChildren.Find(name);
		if (local != null)
			return local;
		int guard = 0;
		for (var group = Base; group != null; group = group.Base)
		{
			var inherited = group.LocalChildren.Find(name);
			if (inherited != null)
				return inherited;
			if (++guard > 100)
				throw new InvalidOperationException($"{PathWithFile} inherits from itself.");
		}
		return null;
	}

	public IEnumerator<IOTGroupedNode> GetEnumerator() => Children.Cast<IOTGroupedNode>().GetEnumerator();

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

	/// <summary>Replaces <paramref name="node"/> by an empty group of the same name.</summary>
	public static OTGroupNode Replace(IOTNode node)
	{
		OTGroupNode group = ((OTNode)node).ParentNode is OTListNode ? new OTListedGroupNode() : new OTGroupNode(null);
		return ReplaceNode(node, group);
	}
}

/// <summary>A group that is an item of a list.</summary>
public class OTListedGroupNode : OTGroupNode
{
	public OTListedGroupNode() : base(null)
	{
	}
}

/// <summary>An ordered list of nodes.</summary>
public class OTListNode : OTCollectionNode, IEnumerable<IOTNode>
{
	public OTListNode(string? name) : base(name)
	{
	}

	public int Count => LocalChildren.Count;

	public IOTNode this[int index] => LocalChildren[index];

	internal override OTNode? GetChild(string name)
		=> int.TryParse(name, out int index) && index >= 0 && index < LocalChildren.Count ? LocalChildren.Nodes[index] : null;

	public IEnumerator<IOTNode> GetEnumerator() => LocalChildren.Nodes.Cast<IOTNode>().GetEnumerator();

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

	/// <summary>Replaces <paramref name="node"/> by a list of the same name holding <paramref name="count"/> empty items.</summary>
	public static OTListNode Replace(IOTNode node, int count)
	{
		var list = ReplaceNode(node, new OTListNode(null));
		for (int i = 0; i < count; i++)
			list.LocalChildren.Add(new OTFieldNode(null, null));
		return list;
	}
}

/// <summary>The children written in a group or list. Text added is parsed as ObjectText entries (for a group) or items (for a list).</summary>
public sealed class OTChildCollection : IEnumerable<IOTNode>
{
	readonly OTCollectionNode _owner;
	readonly List<OTNode> _nodes = new();
	readonly Dictionary<string, OTNode> _byName = new(StringComparer.Ordinal);

	internal OTChildCollection(OTCollectionNode owner)
	{
		_owner = owner;
	}

	internal List<OTNode> Nodes => _nodes;

	public int Count => _nodes.Count;

	public IOTNode this[int index] => _nodes[index];

	public int IndexOf(IOTNode node) => _nodes.IndexOf((OTNode)node);

	internal OTNode? Find(string name) => _owner is OTListNode ? null : _byName.TryGetValue(name, out var node) ? node : null;

	public bool Contains(string name) => Find(name) != null;

	public bool TryGetNode(string name, [NotNullWhen(true)] out IOTNode? node)
	{
		if (_owner is OTListNode)
			node = int.TryParse(name, out int index) && index >= 0 && index < _nodes.Count ? _nodes[index] : null;
		else
			node = Find(name);
		return node != null;
	}

	/// <summary>Parses <paramref name="text"/> and appends the nodes it holds; returns them.</summary>
	public IReadOnlyList<OTNode> Add(string text) => Insert(_nodes.Count, text);

	/// <summary>Parses <paramref name="text"/> and inserts the nodes it holds at <paramref name="index"/>; returns them.</summary>
	public IReadOnlyList<OTNode> Insert(int index, string text)
	{
		var nodes = OTParser.ParseFragment(text, _owner is OTListNode, _owner.File?.FilePathString);
		for (int i = 0; i < nodes.Count; i++)
			Insert(index + i, nodes[i]);
		return nodes;
	}

	public OTNode Add(OTNode node)
	{
		Insert(_nodes.Count, node);
		return node;
	}

	public void Insert(int index, OTNode node)
	{
		if (node.ParentNode != null)
			throw new InvalidOperationException($"The node {node.PathWithFile} is already in a tree.");
		if (_owner is OTListNode)
		{
			if (node is OTGroupNode { BasePath: var basePath } group && group is not OTListedGroupNode)
				node = MoveInto(group, new OTListedGroupNode { BasePath = basePath });
			node.LocalName = null;
		}
		else
		{
			if (string.IsNullOrEmpty(node.LocalName))
				throw new InvalidOperationException("An entry of a group needs a name.");
			if (Find(node.LocalName!) != null)
				throw new InvalidOperationException($"{_owner.PathWithFile} already has an entry '{node.LocalName}'.");
			if (node is OTListedGroupNode listed)
				node = MoveInto(listed, new OTGroupNode(listed.LocalName) { BasePath = listed.BasePath });
		}
		node.ParentNode = _owner;
		_nodes.Insert(index, node);
		if (node.LocalName != null)
			_byName[node.LocalName] = node;
	}

	public bool Remove(IOTNode node)
	{
		int index = _nodes.IndexOf((OTNode)node);
		if (index < 0)
			return false;
		RemoveAt(index);
		return true;
	}

	public void RemoveAt(int index)
	{
		var node = _nodes[index];
		node.ParentNode = null;
		_nodes.RemoveAt(index);
		if (node.LocalName != null && _byName.TryGetValue(node.LocalName, out var named) && named == node)
			_byName.Remove(node.LocalName);
	}

	public void Clear()
	{
		foreach (var node in _nodes)
			node.ParentNode = null;
		_nodes.Clear();
		_byName.Clear();
	}

	internal void ReplaceAt(int index, OTNode replacement)
	{
		var old = _nodes[index];
		old.ParentNode = null;
		if (_owner is OTListNode)
			replacement.LocalName = null;
		else if (replacement.LocalName != null)
			_byName[replacement.LocalName] = replacement;
		replacement.ParentNode = _owner;
		_nodes[index] = replacement;
	}

	static OTGroupNode MoveInto(OTGroupNode from, OTGroupNode to)
	{
		to.LocalName = from.LocalName;
		foreach (var child in from.LocalChildren.Nodes.ToList())
		{
			from.LocalChildren.Remove(child);
			to.LocalChildren.Add(child);
		}
		return to;
	}

	public IEnumerator<IOTNode> GetEnumerator() => _nodes.Cast<IOTNode>().GetEnumerator();

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
