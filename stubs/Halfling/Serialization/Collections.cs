// Stands in for the missing Halfling engine: how the tree serializers read and write arrays, lists and sets (dictionaries: GenericDictionarySerializer).
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Serialization.Generic;

namespace Halfling.Serialization;

internal enum CollectionKind
{
	None,
	Array,
	List,
	Dictionary,
}

internal static class Collections
{
	sealed class Shape
	{
		public CollectionKind Kind;
		public Type Element = typeof(object);
		public Type Key = typeof(object);
		public Type Value = typeof(object);
		/// <summary>The type made when reading (List for IList, Dictionary for IDictionary, ...).</summary>
		public Type Concrete = typeof(object);
		/// <summary>ICollection&lt;Element&gt; (for a dictionary, of its key/value pairs).</summary>
		public Type CollectionInterface = typeof(object);
	}

	static readonly ConcurrentDictionary<Type, Shape> s_shapes = new();

	public static CollectionKind Classify(Type type) => GetShape(type).Kind;

	static Shape GetShape(Type type) => s_shapes.GetOrAdd(type, Build);

	static Shape Build(Type type)
	{
		var shape = new Shape { Concrete = type };
		if (type.IsArray)
		{
			if (type.GetArrayRank() == 1 && type != typeof(byte[]))
			{
				shape.Kind = CollectionKind.Array;
				shape.Element = type.GetElementType()!;
			}
			return shape;
		}
		if (type == typeof(string) || type.IsPrimitive)
			return shape;
		if (type.IsInterface && type.IsGenericType)
		{
			var def = type.GetGenericTypeDefinition();
			var args = type.GetGenericArguments();
			if (def == typeof(IDictionary<,>) || def == typeof(IReadOnlyDictionary<,>))
				return Dictionary(shape, typeof(Dictionary<,>).MakeGenericType(args), args[0], args[1]);
			if (def == typeof(ISet<>))
				return List(shape, typeof(HashSet<>).MakeGenericType(args), args[0]);
			if (def == typeof(IList<>) || def == typeof(ICollection<>) || def == typeof(IEnumerable<>) || def == typeof(IReadOnlyList<>) || def == typeof(IReadOnlyCollection<>))
				return List(shape, typeof(List<>).MakeGenericType(args), args[0]);
			return shape;
		}
		if (type.IsInterface || type.IsAbstract)
			return shape;
		var info = TypeModel.Get(type);
		if (info.HasMarkup || info.GenericConstructor != null || typeof(IGenericSerializable).IsAssignableFrom(type)
			|| typeof(IGenericContentDeserializable).IsAssignableFrom(type))
			return shape;
		foreach (var i in type.GetInterfaces())
		{
			if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>))
			{
				var args = i.GetGenericArguments();
				return Dictionary(shape, type, args[0], args[1]);
			}
		}
		foreach (var i in type.GetInterfaces())
		{
			if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICollection<>))
				return List(shape, type, i.GetGenericArguments()[0]);
		}
		return shape;
	}

	static Shape Dictionary(Shape shape, Type concrete, Type key, Type value)
	{
		shape.Kind = CollectionKind.Dictionary;
		shape.Concrete = concrete;
		shape.Key = key;
		shape.Value = value;
		shape.Element = typeof(KeyValuePair<,>).MakeGenericType(key, value);
		shape.CollectionInterface = typeof(ICollection<>).MakeGenericType(shape.Element);
		return shape;
	}

	static Shape List(Shape shape, Type concrete, Type element)
	{
		shape.Kind = CollectionKind.List;
		shape.Concrete = concrete;
		shape.Element = element;
		shape.CollectionInterface = typeof(ICollection<>).MakeGenericType(element);
		return shape;
	}

	public static (Type Key, Type Value) DictionaryTypes(Type type)
	{
		var shape = GetShape(type);
		return (shape.Key, shape.Value);
	}

	public static Type ElementType(Type type) => GetShape(type).Element;

	public static object CreateConcrete(Type type) => Activator.CreateInstance(GetShape(type).Concrete, true)!;

	/// <summary>Adds to an ICollection&lt;T&gt; (for a dictionary, a key and a value).</summary>
	public static void Add(object collection, object? item)
	{
		var shape = GetShape(collection.GetType());
		TypeModel.Invoke(shape.CollectionInterface.GetMethod("Add")!, collection, new[] { item });
	}

	public static void AddPair(object dictionary, object key, object? value)
	{
		var shape = GetShape(dictionary.GetType());
		var pair = Activator.CreateInstance(shape.Element, key, value);
		TypeModel.Invoke(shape.CollectionInterface.GetMethod("Add")!, dictionary, new[] { pair });
	}

	public static void Clear(object collection)
	{
		var shape = GetShape(collection.GetType());
		TypeModel.Invoke(shape.CollectionInterface.GetMethod("Clear")!, collection, Array.Empty<object?>());
	}

	/// <summary>Puts the items of a collection into another of its kind; an array is given back as it is.</summary>
	public static object CopyContent(object from, object to)
	{
		if (to is Array)
			return from;
		Clear(to);
		foreach (var item in (System.Collections.IEnumerable)from)
			Add(to, item);
		return to;
	}

	public static object Read(TreeFormat f, object node, Type type, ProgressTracker? pt, MemberInfo? member)
	{
		var shape = GetShape(type);
		if (shape.Kind == CollectionKind.Dictionary)
			return SerializerCache.Get<GenericDictionarySerializer>().Read(new GenericSerialReader(f, node), type, pt, member)!;
		var items = ReadItems(f, node, shape.Element, pt, member);
		if (shape.Kind == CollectionKind.Array)
		{
			var array = Array.CreateInstance(shape.Element, items.Length);
			for (int i = 0; i < items.Length; i++)
				array.SetValue(items[i], i);
			return array;
		}
		var collection = CreateConcrete(type);
		foreach (var item in items)
			Add(collection, item);
		return collection;
	}

	public static object ReadContent(TreeFormat f, object node, object obj, ProgressTracker? pt, MemberInfo? member)
	{
		var shape = GetShape(obj.GetType());
		if (shape.Kind == CollectionKind.Dictionary)
		{
			SerializerCache.Get<GenericDictionarySerializer>().ReadContent(new GenericSerialReader(f, node), obj, obj.GetType(), pt, member);
			return obj;
		}
		var items = ReadItems(f, node, shape.Element, pt, member);
		if (obj is Array array)
		{
			if (array.Length != items.Length)
				array = Array.CreateInstance(shape.Element, items.Length);
			for (int i = 0; i < items.Length; i++)
				array.SetValue(items[i], i);
			return array;
		}
		Clear(obj);
		foreach (var item in items)
			Add(obj, item);
		return obj;
	}

	static object?[] ReadItems(TreeFormat f, object node, Type element, ProgressTracker? pt, MemberInfo? member)
	{
		var resolved = f.Resolve(node);
		var kind = f.Kind(resolved);
		IReadOnlyList<object> nodes;
		if (kind == NodeKind.List)
			nodes = f.Items(resolved);
		else if (kind == NodeKind.Group && !f.Children(resolved).Any())
			nodes = Array.Empty<object>();
		else
			throw DeserializeException.At(f.Describe(resolved), $"a list is needed for a collection of {element.Name}.");
		var results = new object?[nodes.Count];
		var parallel = member?.GetCustomAttribute<ParallelDeserializeAttribute>();
		if (parallel != null && parallel.AppliesToSerializer(f.SerializerType) && nodes.Count > 1)
		{
			var parent = SerialState.Current;
			try
			{
				Parallel.For(0, nodes.Count, i =>
				{
					using var state = SerialState.BeginOperation(parent);
					results[i] = TreeEngine.Read(f, nodes[i], element, default, null, null);
				});
			}
			catch (AggregateException e) when (e.InnerExceptions.Count > 0)
			{
				ExceptionDispatchInfo.Capture(e.InnerExceptions[0]).Throw();
			}
			return results;
		}
		using var sub = pt?.BeginSubOperation(Math.Max(1, nodes.Count));
		for (int i = 0; i < nodes.Count; i++)
		{
			results[i] = TreeEngine.Read(f, nodes[i], element, default, pt, null);
			pt?.SetDone(i + 1);
		}
		return results;
	}

	public static object Write(TreeFormat f, object node, object value, Type type, ProgressTracker? pt, MemberInfo? member)
	{
		var shape = GetShape(type);
		if (shape.Kind == CollectionKind.Dictionary)
		{
			var writer = new GenericSerialWriter(f, node);
			SerializerCache.Get<GenericDictionarySerializer>().Write(writer, value, type, pt, member);
			return writer.Node;
		}
		node = f.MakeList(node);
		foreach (var item in (System.Collections.IEnumerable)value)
			TreeEngine.Write(f, f.AddItem(node), item, shape.Element, default, pt, null);
		return node;
	}
}
