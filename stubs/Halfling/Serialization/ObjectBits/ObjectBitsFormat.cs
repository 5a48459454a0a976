// Stands in for the missing Halfling engine: the ObjectBits tree format under the shared reflective reader and writer.
using System.Runtime.CompilerServices;
using Halfling.Serialization;

namespace Halfling.ObjectBits;

internal class ObjectBitsFormat : TreeFormat
{
	sealed class RootIndex
	{
		public int NextId;
		public Dictionary<int, OBNode>? ById;
	}

	static readonly ConditionalWeakTable<OBNode, RootIndex> s_roots = new();
	readonly object _serializer;

	public ObjectBitsFormat(object serializer)
	{
		_serializer = serializer;
	}

	public override object Serializer => _serializer;
	public override bool HumanUnits => false;

	// Reading ---------------------------------------

	public override object Resolve(object node)
	{
		var current = (OBNode)node;
		int guard = 0;
		while (current.RefTarget != 0)
		{
			current = FindById(current.Root, current.RefTarget)
				?? throw new DeserializeException($"{current}: the node it refers to (#{current.RefTarget}) is not in this tree.");
			if (++guard > 1000)
				throw new DeserializeException($"{node}: references go round in a circle.");
		}
		return current;
	}

	public override NodeKind Kind(object resolved)
	{
		var node = (OBNode)resolved;
		if (node.IsNull)
			return NodeKind.Null;
		if (node.HasScalar)
			return NodeKind.Scalar;
		if (node.ChildCount > 0 && node.Children.All(c => c.Name == null))
			return NodeKind.List;
		return NodeKind.Group;
	}

	public override object? Child(object resolved, string name) => ((OBNode)resolved).GetChild(name);

	public override IEnumerable<KeyValuePair<string, object>> Children(object resolved)
		=> ((OBNode)resolved).Children.Where(c => c.Name != null).Select(c => new KeyValuePair<string, object>(c.Name!, c));

	public override IReadOnlyList<object> Items(object resolved) => ((OBNode)resolved).Children;

	public override object? Scalar(object resolved) => ((OBNode)resolved).Value;

	public override string Describe(object node) => node.ToString()!;

	// Writing ---------------------------------------

	public override object WriteNull(object node)
	{
		((OBNode)node).SetNull();
		return node;
	}

	public override object WriteScalar(object node, object scalar)
	{
		if (scalar is Enum e)
			scalar = Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType()), System.Globalization.CultureInfo.InvariantCulture)!;
		((OBNode)node).SetValue(scalar);
		return node;
	}

	public override object MakeGroup(object node)
	{
		((OBNode)node).MakeContainer();
		return node;
	}

	public override object MakeList(object node)
	{
		((OBNode)node).ClearContent();
		return node;
	}

	public override object GetOrMakeChild(object group, string name) => ((OBNode)group).GetOrMakeChild(name);

	public override object AddItem(object list)
	{
		var item = new OBNode();
		((OBNode)list).AddChild(item);
		return item;
	}

	public override object WriteReference(object node, object target)
	{
		MarkReferenceTarget(target);
		((OBNode)node).SetReference(((OBNode)target).RefId);
		return node;
	}

	public override void MarkReferenceTarget(object node)
	{
		var target = (OBNode)node;
		if (target.RefId != 0)
			return;
		var root = target.Root;
		var index = s_roots.GetValue(root, r => new RootIndex { NextId = MaxId(r) + 1 });
		lock (index)
		{
			target.RefId = index.NextId++;
			index.ById?.Add(target.RefId, target);
		}
	}

	static OBNode? FindById(OBNode root, int id)
	{
		var index = s_roots.GetValue(root, r => new RootIndex { NextId = MaxId(r) + 1 });
		lock (index)
		{
			if (index.ById == null || !index.ById.TryGetValue(id, out var node) || node.Root != root)
			{
				index.ById = new Dictionary<int, OBNode>();
				Collect(root, index.ById);
				index.ById.TryGetValue(id, out node);
			}
			return node;
		}
	}

	static void Collect(OBNode node, Dictionary<int, OBNode> byId)
	{
		if (node.RefId != 0)
			byId[node.RefId] = node;
		foreach (var child in node.Children)
			Collect(child, byId);
	}

	static int MaxId(OBNode node)
	{
		int max = node.RefId;
		foreach (var child in node.Children)
			max = Math.Max(max, MaxId(child));
		return max;
	}
}
