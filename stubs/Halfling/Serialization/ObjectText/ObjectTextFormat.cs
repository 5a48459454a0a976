// Stands in for the missing Halfling engine: the ObjectText tree format under the shared reflective reader and writer.
using System.Reflection;
using Halfling.ObjectText;
using Halfling.Serialization.Base;

namespace Halfling.Serialization.ObjectText;

internal sealed class ObjectTextFormat : TreeFormat
{
	readonly ObjectTextSerializer _serializer;

	public ObjectTextFormat(ObjectTextSerializer serializer)
	{
		_serializer = serializer;
	}

	public override object Serializer => _serializer;
	public override bool HumanUnits => true;

	// Reading ---------------------------------------

	public override object Resolve(object node) => OTNode.Resolve((OTNode)node);

	public override NodeKind Kind(object resolved) => resolved switch
	{
		OTFieldNode { Value: null } => NodeKind.Null,
		OTFieldNode => NodeKind.Scalar,
		OTListNode => NodeKind.List,
		_ => NodeKind.Group,
	};

	public override object? Child(object resolved, string name) => (resolved as OTCollectionNode)?.GetChild(name);

	public override IEnumerable<KeyValuePair<string, object>> Children(object resolved)
		=> resolved is OTGroupNode group ? group.Children.Select(c => new KeyValuePair<string, object>(c.LocalName!, c)) : Enumerable.Empty<KeyValuePair<string, object>>();

	public override IReadOnlyList<object> Items(object resolved) => resolved is OTListNode list ? list.LocalChildren.Nodes : Array.Empty<object>();

	public override object? Scalar(object resolved) => (resolved as OTFieldNode)?.Value;

	public override string Describe(object node) => ((OTNode)node).PathWithFile;

	public override object? InheritedCounterpart(object node)
	{
		var otNode = (OTNode)node;
		if (otNode.ParentNode is not OTGroupNode parent || otNode.LocalName == null)
			return null;
		var inherited = parent.Base?.GetChild(otNode.LocalName);
		if (inherited != null && inherited != otNode)
			return inherited;
		var parentCounterpart = InheritedCounterpart(parent);
		return parentCounterpart == null ? null : (OTNode.Resolve((OTNode)parentCounterpart) as OTCollectionNode)?.GetChild(otNode.LocalName);
	}

	public override string ResolvePath(object node, string path)
	{
		if (Path.IsPathRooted(path))
			return Path.GetFullPath(path);
		// Relative to the file the node was written in (an included file's own folder).
		string? file = ((OTNode)node).SourcePath ?? ((OTNode)node).File?.FilePathString;
		string folder = file != null ? Path.GetDirectoryName(file) ?? "" : Directory.GetCurrentDirectory();
		return Path.GetFullPath(Path.Combine(folder, path));
	}

	public override bool TryReadNative(object resolved, Type type, out object? value)
	{
		if (typeof(IOTNode).IsAssignableFrom(type))
		{
			value = type.IsInstanceOfType(resolved) ? resolved : throw new DeserializeException($"a {type.Name} is needed here, not a {resolved.GetType().Name}.");
			return true;
		}
		value = null;
		return false;
	}

	public override bool TryConstruct(object resolved, SerialTypeInfo info, ProgressTracker? pt, out object? value)
	{
		if (info.ObjectTextConstructor == null)
		{
			value = null;
			return false;
		}
		var args = TypeModel.BindArguments(info.ObjectTextConstructor, _serializer, resolved, pt);
		value = TypeModel.Invoke(info.ObjectTextConstructor, null, args);
		return true;
	}

	public override bool TryCustomRead(object serializer, object node, Type type, ProgressTracker? pt, MemberInfo? member, bool forced, out object? value)
	{
		if (serializer is IObjectTextDeserializer custom && (forced || custom.CanRead(type)))
		{
			value = custom.Read(_serializer, (IOTNode)Resolve(node), type, pt, member);
			return true;
		}
		return base.TryCustomRead(serializer, node, type, pt, member, forced, out value);
	}

	public override bool TryCustomReadContent(object serializer, object node, object obj, Type type, ProgressTracker? pt, MemberInfo? member)
	{
		if (serializer is IObjectTextContentDeserializer custom && custom.CanReadContent(type))
		{
			custom.ReadContent(_serializer, (IOTNode)Resolve(node), obj, type, pt, member);
			return true;
		}
		return base.TryCustomReadContent(serializer, node, obj, type, pt, member);
	}

	public override bool TryReadContentSpecial(object resolved, object obj, ProgressTracker? pt, MemberInfo? member)
	{
		if (obj is not IObjectTextContentDeserializable content)
			return false;
		content.ReadContentFrom(_serializer, (IOTNode)resolved, pt, member);
		return true;
	}

	public override object? CreateObjectSaver(object resolved) => new ObjectTextSaver(_serializer, (OTNode)resolved);

	// Writing ---------------------------------------

	public override object WriteNull(object node)
	{
		if (node is OTFieldNode field)
		{
			field.Value = null;
			field.IsString = false;
			return field;
		}
		return OTNode.ReplaceNode((OTNode)node, new OTFieldNode(null, null));
	}

	public override object WriteScalar(object node, object scalar)
	{
		string text = Scalars.ToText(scalar);
		bool isString = scalar is string or char or byte[];
		if (node is OTFieldNode field)
		{
			field.Value = text;
			field.IsString = isString;
			return field;
		}
		return OTNode.ReplaceNode((OTNode)node, new OTFieldNode(null, text, isString));
	}

	public override object MakeGroup(object node) => node as OTGroupNode ?? OTGroupNode.Replace((OTNode)node);

	public override object MakeList(object node)
	{
		if (node is OTListNode list)
		{
			list.LocalChildren.Clear();
			return list;
		}
		return OTListNode.Replace((OTNode)node, 0);
	}

	public override object GetOrMakeChild(object group, string name)
	{
		var g = (OTGroupNode)group;
		return g.LocalChildren.Find(name) ?? g.LocalChildren.Add(new OTFieldNode(name, null));
	}

	public override object AddItem(object list) => ((OTListNode)list).LocalChildren.Add(new OTFieldNode(null, null));

	public override object WriteReference(object node, object target) => OTReferenceNode.Replace((OTNode)node, (OTNode)target);

	public override bool TryCustomWrite(object serializer, object node, object? value, Type type, ProgressTracker? pt, MemberInfo? member, bool forced, out object result)
	{
		if (serializer is IObjectTextSerializer custom && (forced || custom.CanWrite(type)))
		{
			result = AfterWrite((OTNode)node, n => custom.Write(_serializer, n, value!, type, pt, member));
			return true;
		}
		return base.TryCustomWrite(serializer, node, value, type, pt, member, forced, out result);
	}

	public override bool TryWriteSpecial(object node, object value, ProgressTracker? pt, MemberInfo? member, out object result)
	{
		if (value is IObjectTextSerializable serializable)
		{
			result = AfterWrite((OTNode)node, n => serializable.WriteTo(_serializer, n, pt, member));
			return true;
		}
		result = node;
		return false;
	}

	/// <summary>Runs a custom write and gives back the node now at that place (the write may have replaced it).</summary>
	static OTNode AfterWrite(OTNode node, Action<OTNode> write)
	{
		var parent = node.ParentNode;
		int index = parent?.LocalChildren.IndexOf(node) ?? -1;
		write(node);
		return parent != null && index >= 0 && index < parent.LocalChildren.Count ? parent.LocalChildren.Nodes[index] : node;
	}
}
