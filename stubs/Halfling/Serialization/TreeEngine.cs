// Stands in for the missing Halfling engine: the reflective reader and writer over a tree format (the core of ObjectText and ObjectBits).
using System.Reflection;
using Halfling.Serialization.Generic;

namespace Halfling.Serialization;

/// <summary>
/// Reads and writes .NET values as nodes of a <see cref="TreeFormat"/>: custom serializers, shared
/// references, scalars, polymorphism, [GenericConstructor]s, collections and the reflective
/// [Serialize] members.
/// </summary>
internal static class TreeEngine
{
	// Reading ---------------------------------------

	/// <param name="asTree">The node is read as the tree of the value itself, even if its format stores whole values at leaves.</param>
	public static object? Read(TreeFormat f, object node, Type type, ReadFlags flags, ProgressTracker? pt, MemberInfo? member, bool noOverride = false, bool asTree = false)
	{
		object resolved = node;
		try
		{
			if (!asTree && f.TryReadLeaf(node, type, flags, pt, member, out var leaf))
				return leaf;
			if (!noOverride && TypeModel.SerializeAttributeOf(member)?.OverrideDeserializer is Type overrideType
				&& f.TryCustomRead(SerializerCache.Get(overrideType), node, type, pt, member, true, out var overridden))
				return overridden;
			foreach (var custom in f.CustomSerializers)
			{
				if (f.TryCustomRead(custom, node, type, pt, member, false, out var value))
					return value;
			}
			resolved = f.Resolve(node);
			if (SerialState.Current.TryGetTrackedObject(resolved, out var tracked) && type.IsInstanceOfType(tracked))
				return tracked;
			var kind = f.Kind(resolved);
			if (kind == NodeKind.Null)
			{
				if (TypeModel.IsNullable(type))
					return null;
				// A value that is never null itself (DisableNullSerialization) reads its own null content.
				if (!TypeModel.Get(type).DisableNull)
					throw DeserializeException.At(f.Describe(resolved), $"null can't be read as {type}.");
			}
			return ReadCore(f, resolved, kind, type, flags, pt, member);
		}
		catch (DeserializeAsNullException)
		{
			return null;
		}
		catch (DeserializeException e) when (e.HasLocation)
		{
			throw;
		}
		catch (Exception e)
		{
			throw DeserializeException.At(f.Describe(resolved), e.Message, e);
		}
	}

	static object? ReadCore(TreeFormat f, object node, NodeKind kind, Type type, ReadFlags flags, ProgressTracker? pt, MemberInfo? member)
	{
		var underlying = Nullable.GetUnderlyingType(type);
		if (underlying != null)
			return Read(f, node, underlying, flags, pt, member, true);
		if (f.TryReadNative(node, type, out var native))
			return native;
		if (TypeModel.IsScalar(type))
			return ReadScalar(f, node, kind, type);
		if (type == typeof(object) && kind == NodeKind.Scalar)
			return f.Scalar(node);

		var (actual, body) = ResolvePolymorphic(f, node, kind, type);
		if (actual != type || !ReferenceEquals(body, node))
		{
			var obj = Read(f, body, actual, flags, pt, member, true);
			if (obj != null && TypeModel.Get(obj.GetType()).IsTracked(f.SerializerType))
				SerialState.Current.TrackObject(node, obj);
			return obj;
		}

		var info = TypeModel.Get(type);
		if (info.GenericConstructor != null)
		{
			var reader = new GenericSerialReader(f, node);
			var args = TypeModel.BindArguments(info.GenericConstructor, reader, pt, member);
			var obj = TypeModel.Invoke(info.GenericConstructor, null, args);
			Track(f, node, obj, info);
			return obj;
		}
		if (f.TryConstruct(node, info, pt, out var constructed))
		{
			Track(f, node, constructed, info);
			return constructed;
		}
		if (Collections.Classify(type) != CollectionKind.None)
			return Collections.Read(f, node, type, pt, member);
		if (!info.HasMarkup && kind == NodeKind.Scalar && TryReadFromOneValue(f, node, type, out var single))
			return single;
		if (type.IsAbstract || type.IsInterface)
			throw new DeserializeException($"{type} is abstract, and the data names no type for it.");
		var instance = info.CreateInstance();
		Track(f, node, instance, info);
		return ReadContent(f, node, instance, type, flags, pt, member);
	}

	static void Track(TreeFormat f, object node, object? obj, SerialTypeInfo info)
	{
		if (obj != null && info.IsTracked(f.SerializerType))
			SerialState.Current.TrackObject(node, obj);
	}

	static object ReadScalar(TreeFormat f, object node, NodeKind kind, Type type)
	{
		if (kind != NodeKind.Scalar)
			throw new DeserializeException($"a single value is needed for {type}, not a {kind.ToString().ToLowerInvariant()}.");
		var scalar = f.Scalar(node)!;
		if (ValueCodec.Handles(type))
			return ValueCodec.FromScalar(scalar, type, f.HumanUnits, text => f.ResolvePath(node, text));
		return Scalars.FromScalar(scalar, type);
	}

	/// <summary>A plain type written as one value: a color in hex, or a type with a one-argument constructor (such as Range).</summary>
	static bool TryReadFromOneValue(TreeFormat f, object node, Type type, out object? value)
	{
		var scalar = f.Scalar(node);
		if (scalar is string text && ValueCodec.TryFromText(text, type, out value))
			return true;
		foreach (var ctor in type.GetConstructors())
		{
			var parameters = ctor.GetParameters();
			if (parameters.Length == 1 && TypeModel.IsScalar(parameters[0].ParameterType))
			{
				var arg = ReadScalar(f, node, NodeKind.Scalar, parameters[0].ParameterType);
				value = TypeModel.Invoke(ctor, null, new[] { arg });
				return true;
			}
		}
		value = null;
		return false;
	}

	/// <summary>The concrete type a node names for a declared type, and the node its members are in.</summary>
	static (Type Actual, object Body) ResolvePolymorphic(TreeFormat f, object node, NodeKind kind, Type declared)
	{
		var poly = TypeModel.Polymorphism(declared);
		if (poly == null)
			return (declared, node);
		if (kind == NodeKind.Group && f.Child(node, poly.TypeFieldName) is { } typeChild)
		{
			var typeNode = f.Resolve(typeChild);
			if (f.Kind(typeNode) == NodeKind.Scalar)
			{
				string name = (string)Scalars.FromScalar(f.Scalar(typeNode)!, typeof(string));
				Type actual;
				try
				{
					actual = TypeModel.ResolveTypeName(declared, name, poly);
				}
				catch (DeserializeException) when (!declared.IsAbstract && !declared.IsInterface)
				{
					// A concrete type read from a node whose type entry names another kind of thing
					// (a spawner's node read again as its doodad's parameters) is read as itself.
					return (declared, node);
				}
				if (poly.ValueFieldName.Length == 0)
					return (actual, node);
				var body = f.Child(node, poly.ValueFieldName)
					?? throw new DeserializeException($"the entry '{poly.ValueFieldName}' with the members of the {name} is missing.");
				return (actual, body);
			}
		}
		if (declared.IsAbstract || declared.IsInterface)
			throw new DeserializeException($"the entry '{poly.TypeFieldName}' naming the type of this {declared.Name} is missing.");
		return (declared, node);
	}

	/// <summary>Reads a node into an existing object; returns the object (a new one for an array of another length).</summary>
	public static object ReadContent(TreeFormat f, object node, object obj, Type type, ReadFlags flags, ProgressTracker? pt, MemberInfo? member)
	{
		object resolved = node;
		try
		{
			foreach (var custom in f.CustomSerializers)
			{
				if (f.TryCustomReadContent(custom, node, obj, obj.GetType(), pt, member))
					return obj;
			}
			resolved = f.Resolve(node);
			var kind = f.Kind(resolved);
			if (kind == NodeKind.Null)
				return obj;
			var actual = obj.GetType();
			if (Collections.Classify(actual) != CollectionKind.None)
			{
				// A format that stores whole values at its leaves (binary messages) holds the collection as one value.
				if (f.TryReadLeaf(node, actual, flags, pt, member, out var whole))
					return whole == null ? obj : Collections.CopyContent(whole, obj);
				return Collections.ReadContent(f, resolved, obj, pt, member);
			}
			if (f.TryReadContentSpecial(resolved, obj, pt, member))
				return obj;
			if (obj is IGenericContentDeserializable content)
			{
				content.ReadContentFrom(new GenericSerialReader(f, resolved), pt!, member!);
				return obj;
			}
			ReflectiveRead(f, resolved, obj, false, pt, member);
			return obj;
		}
		catch (DeserializeException e) when (e.HasLocation)
		{
			throw;
		}
		catch (Exception e) when (e is not DeserializeAsNullException)
		{
			throw DeserializeException.At(f.Describe(resolved), e.Message, e);
		}
	}

	/// <summary>Reads the [Serialize] members of <paramref name="obj"/> from a group node.</summary>
	public static void ReflectiveRead(TreeFormat f, object node, object obj, bool track, ProgressTracker? pt, MemberInfo? member)
	{
		var resolved = f.Resolve(node);
		var info = TypeModel.Get(obj.GetType());
		if (track && info.IsTracked(f.SerializerType))
			SerialState.Current.TrackObject(resolved, obj);
		if (info.ObjectSaverFields.Length > 0 && f.CreateObjectSaver(resolved) is { } saver)
		{
			foreach (var field in info.ObjectSaverFields)
				field.SetValue(obj, saver);
		}
		var kind = f.Kind(resolved);
		if (kind == NodeKind.Null)
			return;
		// A lone member with the empty alias is the node itself: the object is written as that value.
		if (info.Members.Length == 1 && info.Members[0].Name.Length == 0)
		{
			if (info.Members[0].IsRead)
				ReadMember(f, resolved, obj, info.Members[0], pt);
			return;
		}
		if (kind == NodeKind.List && !info.HasMarkup)
		{
			var items = f.Items(resolved);
			for (int i = 0; i < items.Count && i < info.Members.Length; i++)
				ReadMember(f, items[i], obj, info.Members[i], pt);
			return;
		}
		if (kind != NodeKind.Group)
		{
			if (info.Members.Length == 0)
				return;
			throw DeserializeException.At(f.Describe(resolved), $"a group is needed to read a {obj.GetType().Name}.");
		}
		var sub = pt?.BeginSubOperation(info.TotalWeight > 0 ? info.TotalWeight : 1);
		try
		{
			float done = 0;
			foreach (var m in info.Members)
			{
				if (!m.IsRead)
					continue;
				var child = FindMemberNode(f, resolved, m);
				if (child == null)
				{
					if (m.Required)
						throw DeserializeException.At(f.Describe(resolved), $"the required entry '{m.Name}' ({obj.GetType().Name}.{m.Info.Name}) is missing.");
					if (m.Attr?.DefaultValue is { } defaultValue)
						m.SetValue(obj, ConvertDefault(defaultValue, m.Type));
				}
				else
				{
					pt?.SetNextChildWeight(m.Weight);
					ReadMember(f, child, obj, m, pt);
				}
				done += m.Weight;
				pt?.SetDone(done);
			}
		}
		finally
		{
			sub?.Dispose();
		}
	}

	static object? FindMemberNode(TreeFormat f, object group, SerialMember m)
	{
		foreach (string name in m.ReadNames)
		{
			var child = f.Child(group, name);
			if (child != null)
				return child;
		}
		// A member with the empty alias beside others is read from its child of no name, as
		// ReflectiveWrite writes it (ship files), or else from the group itself (rules).
		if (m.Name.Length == 0)
			return group;
		if (!m.InheritMember)
			return null;
		for (var counterpart = f.InheritedCounterpart(group); counterpart != null; counterpart = f.InheritedCounterpart(counterpart))
		{
			var resolved = f.Resolve(counterpart);
			if (f.Kind(resolved) != NodeKind.Group)
				return null;
			foreach (string name in m.ReadNames)
			{
				var child = f.Child(resolved, name);
				if (child != null)
					return child;
			}
		}
		return null;
	}

	static void ReadMember(TreeFormat f, object child, object obj, SerialMember m, ProgressTracker? pt)
	{
		if (m.ReadContentOnly)
		{
			var existing = m.GetValue(obj);
			if (existing != null)
			{
				var result = ReadContent(f, child, existing, m.Type, default, pt, m.Info);
				if ((m.Type.IsValueType || !ReferenceEquals(result, existing)) && m.CanSet)
					m.SetValue(obj, result);
				return;
			}
		}
		m.SetValue(obj, Read(f, child, m.Type, default, pt, m.Info));
	}

	static object? ConvertDefault(object value, Type type)
	{
		var target = Nullable.GetUnderlyingType(type) ?? type;
		if (target.IsInstanceOfType(value))
			return value;
		return target.IsEnum ? Enum.ToObject(target, value) : Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
	}

	// Writing ---------------------------------------

	/// <summary>Writes <paramref name="value"/> (declared as <paramref name="declared"/>) at <paramref name="node"/>; returns the node written.</summary>
	public static object Write(TreeFormat f, object node, object? value, Type declared, WriteFlags flags, ProgressTracker? pt, MemberInfo? member, bool noOverride = false)
	{
		if (f.TryWriteLeaf(node, value, declared, flags, pt, member, out var leaf))
			return leaf;
		if (!noOverride && TypeModel.SerializeAttributeOf(member)?.OverrideSerializer is Type overrideType
			&& f.TryCustomWrite(SerializerCache.Get(overrideType), node, value, declared, pt, member, true, out var overridden))
			return overridden;
		foreach (var custom in f.CustomSerializers)
		{
			if (f.TryCustomWrite(custom, node, value, declared, pt, member, false, out var written))
				return written;
		}
		if (value == null)
			return f.WriteNull(node);
		declared = Nullable.GetUnderlyingType(declared) ?? declared;
		var runtime = value.GetType();
		var poly = runtime != declared ? TypeModel.Polymorphism(declared) : null;
		if (TypeModel.IsScalar(runtime) && (poly == null || declared == typeof(object)))
			return f.WriteScalar(node, ValueCodec.ToScalar(value, f.HumanUnits));

		var state = SerialState.Current;
		bool tracked = TypeModel.Get(runtime).IsTracked(f.SerializerType);
		if (tracked && state.TryGetWrittenNode(f, value, out var target))
			return f.WriteReference(node, target);
		if (poly == null && !tracked)
			return WriteBody(f, node, value, runtime, pt, member);

		node = f.MakeGroup(node);
		if (tracked)
		{
			state.SetWrittenNode(f, value, node);
			f.MarkReferenceTarget(node);
		}
		if (poly == null)
			return WriteBody(f, node, value, runtime, pt, member);
		var typeChild = f.GetOrMakeChild(node, poly.TypeFieldName);
		f.WriteScalar(typeChild, TypeModel.TypeNameOf(runtime));
		if (poly.ValueFieldName.Length == 0)
			return WriteBody(f, node, value, runtime, pt, member);
		WriteBody(f, f.GetOrMakeChild(node, poly.ValueFieldName), value, runtime, pt, member);
		return node;
	}

	static object WriteBody(TreeFormat f, object node, object value, Type type, ProgressTracker? pt, MemberInfo? member)
	{
		if (TypeModel.IsScalar(type))
			return f.WriteScalar(node, ValueCodec.ToScalar(value, f.HumanUnits));
		if (f.TryWriteSpecial(node, value, pt, member, out var special))
			return special;
		if (value is IGenericSerializable serializable)
		{
			var writer = new GenericSerialWriter(f, node);
			serializable.WriteTo(writer, pt!, member!);
			return writer.Node;
		}
		if (Collections.Classify(type) != CollectionKind.None)
			return Collections.Write(f, node, value, type, pt, member);
		return ReflectiveWrite(f, node, value, pt, member);
	}

	/// <summary>Writes the [Serialize] members of <paramref name="obj"/> as entries of a group.</summary>
	public static object ReflectiveWrite(TreeFormat f, object node, object obj, ProgressTracker? pt, MemberInfo? member)
	{
		var members = TypeModel.Get(obj.GetType()).Members;
		if (members.Length == 1 && members[0].Name.Length == 0)
			return Write(f, node, members[0].GetValue(obj), members[0].Type, default, pt, members[0].Info);
		node = f.MakeGroup(node);
		foreach (var m in members)
		{
			var child = f.GetOrMakeChild(node, m.Name);
			Write(f, child, m.GetValue(obj), m.Type, default, pt, m.Info);
		}
		return node;
	}
}
