// Stands in for the missing Halfling engine: GenericDictionarySerializer, the format-neutral reader and writer of dictionaries.
using System.Reflection;
using Halfling.Serialization.Generic;

namespace Halfling.Serialization.DefaultSerializers;

/// <summary>
/// Dictionaries over any tree format. String and enum keys are written as a group (one entry a
/// key); other keys, or a member with [KeyValuePairNames], as a list of { Key = ...; Value = ...; }
/// groups. Both forms are read. While a value is read, the current operation holds its key as the
/// custom object "Key".
/// </summary>
public class GenericDictionarySerializer : IGenericSerializer, IGenericDeserializer, IGenericContentDeserializer
{
	public bool CanRead(Type type) => Collections.Classify(type) == CollectionKind.Dictionary;

	public bool CanReadContent(Type type) => CanRead(type);

	public bool CanWrite(Type type) => CanRead(type);

	public object? Read(GenericSerialReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member)
	{
		var dictionary = Collections.CreateConcrete(type);
		ReadContent(reader, dictionary, dictionary.GetType(), progressTracker, member);
		return dictionary;
	}

	public void ReadContent(GenericSerialReader reader, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
	{
		var f = reader.Format;
		var node = f.Resolve(reader.Node);
		var (keyType, valueType) = Collections.DictionaryTypes(obj.GetType());
		var names = member?.GetCustomAttribute<KeyValuePairNamesAttribute>();
		var entries = new List<(Func<object> Key, object ValueNode)>();
		switch (f.Kind(node))
		{
			case NodeKind.Null:
				return;
			case NodeKind.Group:
				foreach (var child in f.Children(node))
				{
					string name = child.Key;
					entries.Add((() => KeyFromName(name, keyType), child.Value));
				}
				break;
			case NodeKind.List:
				string keyName = names?.Key ?? "Key", valueName = names?.Value ?? "Value";
				foreach (var item in f.Items(node))
				{
					var pair = f.Resolve(item);
					var keyNode = f.Kind(pair) == NodeKind.Group ? f.Child(pair, keyName) : null;
					var valueNode = f.Kind(pair) == NodeKind.Group ? f.Child(pair, valueName) : null;
					if (keyNode == null || valueNode == null)
						throw DeserializeException.At(f.Describe(pair), $"a dictionary entry needs '{keyName}' and '{valueName}'.");
					entries.Add((() => TreeEngine.Read(f, keyNode, keyType, default, null, null)!, valueNode));
				}
				break;
			default:
				throw DeserializeException.At(f.Describe(node), "a group or a list is needed for a dictionary.");
		}
		Collections.Clear(obj);
		using var sub = progressTracker?.BeginSubOperation(Math.Max(1, entries.Count));
		int done = 0;
		foreach (var (getKey, valueNode) in entries)
		{
			object key = getKey();
			object? value;
			using (var state = SerialState.BeginOperation())
			{
				state.SetCustomObject("Key", key);
				value = TreeEngine.Read(f, valueNode, valueType, default, progressTracker, null);
			}
			Collections.AddPair(obj, key, value);
			progressTracker?.SetDone(++done);
		}
	}

	public void Write(GenericSerialWriter writer, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
	{
		var f = writer.Format;
		if (obj == null)
		{
			writer.Node = f.WriteNull(writer.Node);
			return;
		}
		var (keyType, valueType) = Collections.DictionaryTypes(obj.GetType());
		var names = member?.GetCustomAttribute<KeyValuePairNamesAttribute>();
		var pairType = typeof(KeyValuePair<,>).MakeGenericType(keyType, valueType);
		var keyProperty = pairType.GetProperty("Key")!;
		var valueProperty = pairType.GetProperty("Value")!;
		if (names == null && (keyType == typeof(string) || keyType.IsEnum))
		{
			var group = f.MakeGroup(writer.Node);
			foreach (var pair in (System.Collections.IEnumerable)obj)
			{
				string name = Scalars.ToText(keyProperty.GetValue(pair)!);
				TreeEngine.Write(f, f.GetOrMakeChild(group, name), valueProperty.GetValue(pair), valueType, default, progressTracker, null);
			}
			writer.Node = group;
			return;
		}
		var list = f.MakeList(writer.Node);
		foreach (var pair in (System.Collections.IEnumerable)obj)
		{
			var item = f.MakeGroup(f.AddItem(list));
			TreeEngine.Write(f, f.GetOrMakeChild(item, names?.Key ?? "Key"), keyProperty.GetValue(pair), keyType, default, progressTracker, null);
			TreeEngine.Write(f, f.GetOrMakeChild(item, names?.Value ?? "Value"), valueProperty.GetValue(pair), valueType, default, progressTracker, null);
		}
		writer.Node = list;
	}

	static object KeyFromName(string name, Type keyType)
	{
		if (TypeModel.IsScalar(keyType) && !ValueCodec.Handles(keyType))
			return Scalars.FromText(name, keyType);
		var ctor = keyType.GetConstructor(new[] { typeof(string) });
		if (ctor != null)
			return TypeModel.Invoke(ctor, null, new object?[] { name })!;
		throw new DeserializeException($"A dictionary key of type {keyType} can't be made from the name '{name}'.");
	}
}
