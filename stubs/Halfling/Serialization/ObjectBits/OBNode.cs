// Stands in for the missing Halfling engine: OBNode, the node tree of ObjectBits (the binary format of saves and ship files).
using System.Text;

namespace Halfling.ObjectBits;

/// <summary>
/// A node of an ObjectBits tree: a scalar value, null, a reference to another node of the tree, or
/// children (named ones make a group, unnamed ones a list). It reads and writes itself in a compact
/// binary form.
/// </summary>
public sealed class OBNode
{
	const byte HasName = 1, HasValue = 2, IsNullFlag = 4, HasRefId = 8, IsRef = 16, HasChildren = 32;

	string? _name;
	OBNode? _parent;
	List<OBNode>? _children;
	Dictionary<string, OBNode>? _byName;
	object? _value;
	bool _isNull;
	int _refId;
	int _refTarget;

	public OBNode()
	{
	}

	/// <summary>Reads one node (and its children) from <paramref name="stream"/>, which stays open and is left just after it.</summary>
	public OBNode(Stream stream, bool recycleNodes = true)
	{
		using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
		ReadFrom(reader);
	}

	/// <summary>Reads one node (and its children) from <paramref name="reader"/>.</summary>
	/// <param name="recycleNodes">Whether nodes may come from a pool; this stand-in always makes new ones.</param>
	public OBNode(BinaryReader reader, bool recycleNodes = true)
	{
		ReadFrom(reader);
	}

	public string? Name => _name;
	public OBNode? Parent => _parent;
	public int ChildCount => _children?.Count ?? 0;
	public IReadOnlyList<OBNode> Children => (IReadOnlyList<OBNode>?)_children ?? Array.Empty<OBNode>();

	public bool ContainsChild(string name) => _byName != null && _byName.ContainsKey(name);

	public OBNode this[string name] => _byName != null && _byName.TryGetValue(name, out var child) ? child
		: throw new KeyNotFoundException($"The node '{Path}' has no child '{name}'.");

	public OBNode this[int index] => Children[index];

	/// <summary>The named child, made empty if there is none.</summary>
	public OBNode GetOrMakeChild(string foldername)
	{
		if (_byName != null && _byName.TryGetValue(foldername, out var child))
			return child;
		child = new OBNode();
		AddChild(foldername, child);
		return child;
	}

	/// <summary>Adds an unnamed child (a list item).</summary>
	public void AddChild(OBNode child) => Attach(null, child);

	/// <summary>Adds a child under <paramref name="name"/>.</summary>
	public void AddChild(string name, OBNode child)
	{
		if (ContainsChild(name))
			throw new InvalidOperationException($"The node '{Path}' already has a child '{name}'.");
		Attach(name, child);
	}

	void Attach(string? name, OBNode child)
	{
		if (child._parent != null)
			throw new InvalidOperationException("The node is already a child of another node.");
		child._name = name;
		child._parent = this;
		(_children ??= new List<OBNode>()).Add(child);
		if (name != null)
			(_byName ??= new Dictionary<string, OBNode>(StringComparer.Ordinal))[name] = child;
		_value = null;
		_isNull = false;
	}

	public bool RemoveChild(OBNode child)
	{
		if (child._parent != this || _children == null || !_children.Remove(child))
			return false;
		if (child._name != null)
			_byName!.Remove(child._name);
		child._parent = null;
		return true;
	}

	public bool RemoveChild(string name) => ContainsChild(name) && RemoveChild(this[name]);

	/// <summary>True if there is a node at the '/'-separated <paramref name="path"/> (an index names an unnamed child).</summary>
	public bool ExistsAtPath(string path) => FindAtPath(path) != null;

	internal OBNode? FindAtPath(string path)
	{
		OBNode? node = this;
		foreach (string part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
		{
			node = node.GetChild(part);
			if (node == null)
				return null;
		}
		return node;
	}

	internal OBNode? GetChild(string name)
	{
		if (_byName != null && _byName.TryGetValue(name, out var child))
			return child;
		if (_children != null && int.TryParse(name, out int index) && index >= 0 && index < _children.Count && _children[index]._name == null)
			return _children[index];
		return null;
	}

	public string Path
	{
		get
		{
			if (_parent == null)
				return "";
			string name = _name ?? _parent._children!.IndexOf(this).ToString();
			string parentPath = _parent.Path;
			return parentPath.Length == 0 ? name : parentPath + "/" + name;
		}
	}

	public OBNode Root
	{
		get
		{
			var node = this;
			while (node._parent != null)
				node = node._parent;
			return node;
		}
	}

	public override string ToString() => "ObjectBits:" + (Path.Length == 0 ? "/" : Path);

	// The node's content ---------------------------------------

	internal bool IsNull => _isNull;
	internal bool HasScalar => _value != null;
	internal object? Value => _value;
	internal int RefId { get => _refId; set => _refId = value; }
	internal int RefTarget => _refTarget;

	internal void SetNull()
	{
		ClearContent();
		_isNull = true;
	}

	internal void SetValue(object value)
	{
		ClearContent();
		_value = value;
	}

	internal void SetReference(int targetId)
	{
		ClearContent();
		_refTarget = targetId;
	}

	/// <summary>Makes the node a container, keeping the children it has.</summary>
	internal void MakeContainer()
	{
		_value = null;
		_isNull = false;
		_refTarget = 0;
	}

	internal void ClearContent()
	{
		MakeContainer();
		if (_children != null)
		{
			foreach (var child in _children)
				child._parent = null;
			_children = null;
			_byName = null;
		}
	}

	// Binary form ---------------------------------------

	public void WriteTo(BinaryWriter writer)
	{
		byte flags = 0;
		if (_name != null) flags |= HasName;
		if (_value != null) flags |= HasValue;
		if (_isNull) flags |= IsNullFlag;
		if (_refId != 0) flags |= HasRefId;
		if (_refTarget != 0) flags |= IsRef;
		if (ChildCount > 0) flags |= HasChildren;
		writer.Write(flags);
		if (_name != null)
			writer.Write(_name);
		if (_value != null)
			WriteScalar(writer, _value);
		if (_refId != 0)
			Write7Bit(writer, _refId);
		if (_refTarget != 0)
			Write7Bit(writer, _refTarget);
		if (ChildCount > 0)
		{
			Write7Bit(writer, _children!.Count);
			foreach (var child in _children)
				child.WriteTo(writer);
		}
	}

	/// <summary>Writes the node to <paramref name="stream"/>, which stays open.</summary>
	public void WriteTo(Stream stream)
	{
		using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
		WriteTo(writer);
		writer.Flush();
	}

	void ReadFrom(BinaryReader reader)
	{
		byte flags = reader.ReadByte();
		if ((flags & HasName) != 0)
			_name = reader.ReadString();
		if ((flags & HasValue) != 0)
			_value = ReadScalar(reader);
		_isNull = (flags & IsNullFlag) != 0;
		if ((flags & HasRefId) != 0)
			_refId = Read7Bit(reader);
		if ((flags & IsRef) != 0)
			_refTarget = Read7Bit(reader);
		if ((flags & HasChildren) != 0)
		{
			int count = Read7Bit(reader);
			for (int i = 0; i < count; i++)
			{
				var child = new OBNode();
				child.ReadFrom(reader);
				string? name = child._name;
				child._name = null;
				Attach(name, child);
			}
		}
	}

	static void WriteScalar(BinaryWriter writer, object value)
	{
		switch (value)
		{
			case bool v: writer.Write((byte)1); writer.Write(v); break;
			case byte v: writer.Write((byte)2); writer.Write(v); break;
			case sbyte v: writer.Write((byte)3); writer.Write(v); break;
			case short v: writer.Write((byte)4); writer.Write(v); break;
			case ushort v: writer.Write((byte)5); writer.Write(v); break;
			case int v: writer.Write((byte)6); writer.Write(v); break;
			case uint v: writer.Write((byte)7); writer.Write(v); break;
			case long v: writer.Write((byte)8); writer.Write(v); break;
			case ulong v: writer.Write((byte)9); writer.Write(v); break;
			case float v: writer.Write((byte)10); writer.Write(v); break;
			case double v: writer.Write((byte)11); writer.Write(v); break;
			case char v: writer.Write((byte)12); writer.Write((ushort)v); break;
			case string v: writer.Write((byte)13); writer.Write(v); break;
			case byte[] v: writer.Write((byte)14); Write7Bit(writer, v.Length); writer.Write(v); break;
			case decimal v: writer.Write((byte)15); writer.Write(v); break;
			default: throw new InvalidOperationException($"An ObjectBits node can't hold a {value.GetType()}.");
		}
	}

	static object ReadScalar(BinaryReader reader)
	{
		byte tag = reader.ReadByte();
		return tag switch
		{
			1 => reader.ReadBoolean(),
			2 => reader.ReadByte(),
			3 => reader.ReadSByte(),
			4 => reader.ReadInt16(),
			5 => reader.ReadUInt16(),
			6 => reader.ReadInt32(),
			7 => reader.ReadUInt32(),
			8 => reader.ReadInt64(),
			9 => reader.ReadUInt64(),
			10 => reader.ReadSingle(),
			11 => reader.ReadDouble(),
			12 => (char)reader.ReadUInt16(),
			13 => reader.ReadString(),
			14 => reader.ReadBytes(Read7Bit(reader)),
			15 => reader.ReadDecimal(),
			_ => throw new InvalidDataException($"Unknown value tag {tag} in ObjectBits data."),
		};
	}

	internal static void Write7Bit(BinaryWriter writer, int value)
	{
		uint v = (uint)value;
		while (v >= 0x80)
		{
			writer.Write((byte)(v | 0x80));
			v >>= 7;
		}
		writer.Write((byte)v);
	}

	internal static int Read7Bit(BinaryReader reader)
	{
		int result = 0, shift = 0;
		while (true)
		{
			byte b = reader.ReadByte();
			result |= (b & 0x7F) << shift;
			if ((b & 0x80) == 0)
				return result;
			shift += 7;
			if (shift > 28)
				throw new InvalidDataException("A bad number in ObjectBits data.");
		}
	}
}
