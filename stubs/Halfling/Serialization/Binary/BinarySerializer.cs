// Stands in for the missing Halfling engine: BinarySerializer, the compact stream format of network messages and recordings.
using System.Reflection;
using System.Text;
using Halfling.Geometry;
using Halfling.IO;
using Halfling.ObjectBits;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Halfling.Serialization.Binary;

/// <summary>
/// Writes values to a stream and reads them back, by their types alone (no names): custom
/// serializers registered here (and on the parent) come first; then a marker for values that may
/// be null or shared (the header); the concrete type's name for polymorphic types; then the value:
/// scalars directly, collections as a count and items, [Serialize] members in order, and types that
/// write themselves through GenericSerialWriter as a small tree.
/// </summary>
public class BinarySerializer
{
	sealed class Context
	{
		public readonly Dictionary<object, int> Written = new(SerialState.ReferenceComparer.Instance);
		public readonly List<object?> Read = new();
	}

	const byte NullMarker = 0, ValueMarker = 1, ReferenceMarker = 2;

	[ThreadStatic] static Context? t_context;

	readonly BinarySerializer? _parent;
	readonly List<IBinarySerializer> _serializers = new();
	readonly List<IBinaryDeserializer> _deserializers = new();

	public BinarySerializer() : this(null)
	{
	}

	/// <summary>A serializer that also uses the custom serializers registered on <paramref name="parent"/> (after its own).</summary>
	public BinarySerializer(BinarySerializer? parent)
	{
		_parent = parent;
		BlobFormat = new BinaryBlobFormat(this);
	}

	internal TreeFormat BlobFormat { get; }

	public void RegisterCustomSerializer(IBinarySerializer serializer)
	{
		lock (_serializers)
			_serializers.Add(serializer ?? throw new ArgumentNullException(nameof(serializer)));
	}

	public void RegisterCustomDeserializer(IBinaryDeserializer deserializer)
	{
		lock (_deserializers)
			_deserializers.Add(deserializer ?? throw new ArgumentNullException(nameof(deserializer)));
	}

	// Public calls ---------------------------------------

	/// <summary>Writes <paramref name="obj"/> as its declared type <typeparamref name="T"/>.</summary>
	public void Write<T>(BinaryWriter dest, T obj, WriteFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
		=> Write(dest, obj, GenericSerialWriter.DeclaredType(typeof(T), obj), flags, pt, member);

	public void Write(BinaryWriter dest, object? obj, Type type, WriteFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
	{
		var saved = t_context;
		t_context = new Context();
		try
		{
			WriteValue(dest, obj, type, flags, pt, member, false);
		}
		finally
		{
			t_context = saved;
		}
	}

	public T Read<T>(BinaryReader source, ReadFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
	{
		object? value = Read(source, typeof(T), flags, pt, member);
		return value == null ? default! : (T)value;
	}

	public object? Read(BinaryReader source, Type type, ReadFlags flags = default, ProgressTracker? pt = null, MemberInfo? member = null)
	{
		var saved = t_context;
		t_context = new Context();
		try
		{
			return ReadValue(source, type, flags, pt, member, false);
		}
		finally
		{
			t_context = saved;
		}
	}

	IEnumerable<IBinarySerializer> Serializers
	{
		get
		{
			for (var s = this; s != null; s = s._parent)
			{
				IBinarySerializer[] list;
				lock (s._serializers)
					list = s._serializers.ToArray();
				foreach (var serializer in list)
					yield return serializer;
			}
		}
	}

	IEnumerable<IBinaryDeserializer> Deserializers
	{
		get
		{
			for (var s = this; s != null; s = s._parent)
			{
				IBinaryDeserializer[] list;
				lock (s._deserializers)
					list = s._deserializers.ToArray();
				foreach (var deserializer in list)
					yield return deserializer;
			}
		}
	}

	// Writing ---------------------------------------

	internal void WriteValue(BinaryWriter w, object? value, Type declared, WriteFlags flags, ProgressTracker? pt, MemberInfo? member, bool noOverride)
	{
		var context = t_context ??= new Context();
		if (!noOverride && TypeModel.SerializeAttributeOf(member)?.OverrideSerializer is Type overrideType)
		{
			var custom = SerializerCache.Get(overrideType);
			if (custom is IBinarySerializer binary)
			{
				binary.Write(this, w, value!, declared, pt, member);
				return;
			}
			if (custom is IGenericSerializer generic)
			{
				WriteTree(w, writer => generic.Write(writer, value!, declared, pt, member));
				return;
			}
		}
		foreach (var custom in Serializers)
		{
			if (custom.CanWrite(declared))
			{
				custom.Write(this, w, value!, declared, pt, member);
				return;
			}
		}
		foreach (var custom in TypeModel.DefaultSerializers)
		{
			if (custom is IBinarySerializer binary && binary.CanWrite(declared))
			{
				binary.Write(this, w, value!, declared, pt, member);
				return;
			}
			if (custom is IGenericSerializer generic && generic.CanWrite(declared))
			{
				WriteTree(w, writer => generic.Write(writer, value!, declared, pt, member));
				return;
			}
		}

		// A Nullable<T> has the header of a reference, so that a null one can be written.
		bool nullable = Nullable.GetUnderlyingType(declared) != null;
		declared = Nullable.GetUnderlyingType(declared) ?? declared;
		if ((flags & WriteFlags.SkipHeader) == 0 && (nullable || HasHeader(declared)))
		{
			if (value == null)
			{
				w.Write(NullMarker);
				return;
			}
			bool tracked = TypeModel.Get(value.GetType()).IsTracked(GetType());
			if (tracked && context.Written.TryGetValue(value, out int index))
			{
				w.Write(ReferenceMarker);
				OBNode.Write7Bit(w, index);
				return;
			}
			w.Write(ValueMarker);
			if (tracked)
				context.Written[value] = context.Written.Count;
		}
		else if (value == null)
			throw new InvalidOperationException($"A null {declared} can't be written without its header; use the NullableSerializer.");

		var runtime = value.GetType();
		if (TypeModel.Polymorphism(declared) != null)
			w.Write(TypeModel.TypeNameOf(runtime));
		WriteBody(w, value, runtime, pt, member);
	}

	static bool HasHeader(Type type) => !type.IsValueType && !TypeModel.Get(type).DisableNull;

	void WriteBody(BinaryWriter w, object value, Type type, ProgressTracker? pt, MemberInfo? member)
	{
		if (TypeModel.IsScalar(type))
		{
			WriteScalar(w, value);
			return;
		}
		var info = TypeModel.Get(type);
		if (info.BinaryConstructor == null && NeedsTree(type, info))
		{
			if (value is IGenericSerializable serializable)
				WriteTree(w, writer => serializable.WriteTo(writer, pt, member));
			else
				WriteTree(w, writer => writer.ReflectiveWrite(value, pt, member));
			return;
		}
		switch (Collections.Classify(type))
		{
			case CollectionKind.Array:
			case CollectionKind.List:
			{
				var items = ((System.Collections.IEnumerable)value).Cast<object?>().ToList();
				OBNode.Write7Bit(w, items.Count);
				var element = Collections.ElementType(type);
				foreach (var item in items)
					WriteValue(w, item, element, default, pt, null, false);
				return;
			}
			case CollectionKind.Dictionary:
			{
				var (keyType, valueType) = Collections.DictionaryTypes(type);
				var pairType = typeof(KeyValuePair<,>).MakeGenericType(keyType, valueType);
				var keyProperty = pairType.GetProperty("Key")!;
				var valueProperty = pairType.GetProperty("Value")!;
				var pairs = ((System.Collections.IEnumerable)value).Cast<object>().ToList();
				OBNode.Write7Bit(w, pairs.Count);
				foreach (var pair in pairs)
				{
					WriteValue(w, keyProperty.GetValue(pair), keyType, default, pt, null, false);
					WriteValue(w, valueProperty.GetValue(pair), valueType, default, pt, null, false);
				}
				return;
			}
		}
		foreach (var m in info.Members)
			WriteValue(w, m.GetValue(value), m.Type, default, pt, m.Info, false);
	}

	/// <summary>A type written through GenericSerialWriter or read by a [GenericConstructor] goes as a small tree.</summary>
	static bool NeedsTree(Type type, SerialTypeInfo info)
		=> info.GenericConstructor != null || typeof(IGenericSerializable).IsAssignableFrom(type) || typeof(IGenericContentDeserializable).IsAssignableFrom(type);

	void WriteTree(BinaryWriter w, Action<GenericSerialWriter> write)
	{
		var node = new OBNode();
		var writer = new GenericSerialWriter(BlobFormat, node);
		write(writer);
		((OBNode)writer.Node).WriteTo(w);
	}

	static void WriteScalar(BinaryWriter w, object value)
	{
		switch (value)
		{
			case bool v: w.Write(v); break;
			case byte v: w.Write(v); break;
			case sbyte v: w.Write(v); break;
			case short v: w.Write(v); break;
			case ushort v: w.Write(v); break;
			case int v: w.Write(v); break;
			case uint v: w.Write(v); break;
			case long v: w.Write(v); break;
			case ulong v: w.Write(v); break;
			case float v: w.Write(v); break;
			case double v: w.Write(v); break;
			case decimal v: w.Write(v); break;
			case char v: w.Write((ushort)v); break;
			case string v: w.Write(v); break;
			case byte[] v: OBNode.Write7Bit(w, v.Length); w.Write(v); break;
			case Enum e: WriteScalar(w, Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType()), System.Globalization.CultureInfo.InvariantCulture)!); break;
			case Time t: w.Write(t.TotalSeconds); break;
			case Angle a: w.Write(a.Radians); break;
			case Direction d: w.Write(d.Radians); break;
			case AbsolutePath p: w.Write(p.Path); break;
			case FilePath p: w.Write(p.Path); break;
			default: throw new InvalidOperationException($"{value.GetType()} is not a scalar.");
		}
	}

	// Reading ---------------------------------------

	internal object? ReadValue(BinaryReader r, Type type, ReadFlags flags, ProgressTracker? pt, MemberInfo? member, bool noOverride)
	{
		var context = t_context ??= new Context();
		if (!noOverride && TypeModel.SerializeAttributeOf(member)?.OverrideDeserializer is Type overrideType)
		{
			var custom = SerializerCache.Get(overrideType);
			if (custom is IBinaryDeserializer binary)
				return binary.Read(this, r, type, pt, member);
			if (custom is IGenericDeserializer generic)
				return ReadTree(r, reader => generic.Read(reader, type, pt, member));
		}
		foreach (var custom in Deserializers)
		{
			if (custom.CanRead(type))
				return custom.Read(this, r, type, pt, member);
		}
		foreach (var custom in TypeModel.DefaultSerializers)
		{
			if (custom is IBinaryDeserializer binary && binary.CanRead(type))
				return binary.Read(this, r, type, pt, member);
			if (custom is IGenericDeserializer generic && generic.CanRead(type))
				return ReadTree(r, reader => generic.Read(reader, type, pt, member));
		}

		bool nullable = Nullable.GetUnderlyingType(type) != null;
		type = Nullable.GetUnderlyingType(type) ?? type;
		int slot = -1;
		if ((flags & ReadFlags.SkipHeader) == 0 && (nullable || HasHeader(type)))
		{
			byte marker = r.ReadByte();
			if (marker == NullMarker)
				return null;
			if (marker == ReferenceMarker)
				return context.Read[OBNode.Read7Bit(r)];
			if (marker != ValueMarker)
				throw new DeserializeException($"Bad binary data: a marker {marker} before a {type}.");
		}

		var actual = type;
		var poly = TypeModel.Polymorphism(type);
		if (poly != null)
		{
			string name = r.ReadString();
			actual = TypeModel.ResolveTypeName(type, name, poly);
		}
		if ((flags & ReadFlags.SkipHeader) == 0 && HasHeader(type) && TypeModel.Get(actual).IsTracked(GetType()))
		{
			slot = context.Read.Count;
			context.Read.Add(null);
		}
		try
		{
			var value = ReadBody(r, actual, pt, member, slot);
			if (slot >= 0)
				context.Read[slot] = value;
			return value;
		}
		catch (DeserializeAsNullException)
		{
			return null;
		}
	}

	object? ReadBody(BinaryReader r, Type type, ProgressTracker? pt, MemberInfo? member, int slot)
	{
		if (TypeModel.IsScalar(type))
			return ReadScalar(r, type);
		var info = TypeModel.Get(type);
		if (info.BinaryConstructor != null)
			return TypeModel.Invoke(info.BinaryConstructor, null, TypeModel.BindArguments(info.BinaryConstructor, this, r));
		if (NeedsTree(type, info))
			return ReadTree(r, reader => TreeEngine.Read(BlobFormat, reader.Node, type, default, pt, member, true, true));
		switch (Collections.Classify(type))
		{
			case CollectionKind.Array:
			{
				var element = type.GetElementType()!;
				var array = Array.CreateInstance(element, OBNode.Read7Bit(r));
				for (int i = 0; i < array.Length; i++)
					array.SetValue(ReadValue(r, element, default, pt, null, false), i);
				return array;
			}
			case CollectionKind.List:
			{
				var element = Collections.ElementType(type);
				var list = Collections.CreateConcrete(type);
				int count = OBNode.Read7Bit(r);
				for (int i = 0; i < count; i++)
					Collections.Add(list, ReadValue(r, element, default, pt, null, false));
				return list;
			}
			case CollectionKind.Dictionary:
			{
				var (keyType, valueType) = Collections.DictionaryTypes(type);
				var dictionary = Collections.CreateConcrete(type);
				int count = OBNode.Read7Bit(r);
				for (int i = 0; i < count; i++)
				{
					var key = ReadValue(r, keyType, default, pt, null, false)!;
					Collections.AddPair(dictionary, key, ReadValue(r, valueType, default, pt, null, false));
				}
				return dictionary;
			}
		}
		if (type.IsAbstract || type.IsInterface)
			throw new DeserializeException($"Bad binary data: no concrete type for {type}.");
		var obj = info.CreateInstance();
		if (slot >= 0)
			t_context!.Read[slot] = obj;
		foreach (var m in info.Members)
		{
			var value = ReadValue(r, m.Type, default, pt, m.Info, false);
			if (!m.IsRead)
				continue;
			if (m.CanSet)
				m.SetValue(obj, value);
			else if (m.GetValue(obj) is { } existing && value != null && Collections.Classify(existing.GetType()) == CollectionKind.List)
			{
				Collections.Clear(existing);
				foreach (var item in (System.Collections.IEnumerable)value)
					Collections.Add(existing, item);
			}
		}
		return obj;
	}

	object? ReadTree(BinaryReader r, Func<GenericSerialReader, object?> read)
	{
		var node = new OBNode(r);
		using var state = SerialState.BeginIfNone();
		return read(new GenericSerialReader(BlobFormat, node));
	}

	static object ReadScalar(BinaryReader r, Type type)
	{
		if (type.IsEnum)
			return Enum.ToObject(type, ReadScalar(r, Enum.GetUnderlyingType(type)));
		if (type == typeof(bool)) return r.ReadBoolean();
		if (type == typeof(byte)) return r.ReadByte();
		if (type == typeof(sbyte)) return r.ReadSByte();
		if (type == typeof(short)) return r.ReadInt16();
		if (type == typeof(ushort)) return r.ReadUInt16();
		if (type == typeof(int)) return r.ReadInt32();
		if (type == typeof(uint)) return r.ReadUInt32();
		if (type == typeof(long)) return r.ReadInt64();
		if (type == typeof(ulong)) return r.ReadUInt64();
		if (type == typeof(float)) return r.ReadSingle();
		if (type == typeof(double)) return r.ReadDouble();
		if (type == typeof(decimal)) return r.ReadDecimal();
		if (type == typeof(char)) return (char)r.ReadUInt16();
		if (type == typeof(string)) return r.ReadString();
		if (type == typeof(byte[])) return r.ReadBytes(OBNode.Read7Bit(r));
		if (type == typeof(Time)) return Time.FromSeconds(r.ReadDouble());
		if (type == typeof(Angle)) return new Angle(r.ReadSingle());
		if (type == typeof(Direction)) return new Direction(r.ReadSingle());
		if (type == typeof(AbsolutePath)) return new AbsolutePath(r.ReadString());
		if (type == typeof(FilePath)) return new FilePath(r.ReadString());
		throw new InvalidOperationException($"{type} is not a scalar.");
	}
}
