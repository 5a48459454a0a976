// Stands in for the missing Halfling engine: the reflection model the serializers share (members, constructors, polymorphism, custom serializers).
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using Halfling.ObjectText;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectText;

namespace Halfling.Serialization;

/// <summary>A field or property that a serializer reads and writes.</summary>
internal sealed class SerialMember
{
	readonly FieldInfo? _field;
	readonly PropertyInfo? _property;
	readonly MethodInfo? _setter;
	readonly FieldInfo? _backingField;

	public SerialMember(MemberInfo info, SerializeAttribute? attr, bool implicitMember)
	{
		Info = info;
		Attr = attr;
		_field = info as FieldInfo;
		_property = info as PropertyInfo;
		Type = _field?.FieldType ?? _property!.PropertyType;
		Name = attr?.Alias ?? info.Name;
		var names = new List<string> { Name };
		if (attr?.Alias != null)
			names.Add(info.Name);
		if (attr?.AlternateAliases != null)
			names.AddRange(attr.AlternateAliases);
		ReadNames = names.Distinct().ToArray();
		Required = attr != null && !attr.Optional && !implicitMember;
		if (_property != null)
		{
			_setter = _property.GetSetMethod(true);
			if (_setter == null)
				_backingField = _property.DeclaringType!.GetField("<" + _property.Name + ">k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
		}
		KeyValueNames = info.GetCustomAttribute<KeyValuePairNamesAttribute>();
	}

	public MemberInfo Info { get; }
	public SerializeAttribute? Attr { get; }
	public Type Type { get; }
	/// <summary>The entry name it is written under.</summary>
	public string Name { get; }
	/// <summary>The entry names it is read from, in order of preference.</summary>
	public string[] ReadNames { get; }
	public bool Required { get; }
	public bool ReadContentOnly => Attr?.ReadContentOnly ?? false;
	public bool InheritMember => Attr?.InheritMember ?? false;
	public bool IsRead => Attr?.Read ?? true;
	public float Weight => Math.Max(0, Attr?.ProgressWeight ?? 1);
	public KeyValuePairNamesAttribute? KeyValueNames { get; }
	public bool CanSet => _field != null || _setter != null || _backingField != null;

	public object? GetValue(object obj) => _field != null ? _field.GetValue(obj) : _property!.GetValue(obj);

	public void SetValue(object obj, object? value)
	{
		if (_field != null)
			_field.SetValue(obj, value);
		else if (_setter != null)
			TypeModel.Invoke(_setter, obj, new[] { value });
		else if (_backingField != null)
			_backingField.SetValue(obj, value);
		else
			throw new InvalidOperationException($"The member {Info.DeclaringType}.{Info.Name} can't be set.");
	}
}

/// <summary>What the serializers know about one type.</summary>
internal sealed class SerialTypeInfo
{
	public SerialTypeInfo(Type type)
	{
		Type = type;
		var members = new List<SerialMember>();
		var savers = new List<FieldInfo>();
		bool hasSerializeMembers = false;
		var chain = new List<Type>();
		for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
			chain.Insert(0, t);
		const BindingFlags declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		foreach (var t in chain)
		{
			bool implicitPublic = t.GetCustomAttribute<ReflectiveSerializationAttribute>(false) is { Explicit: false };
			foreach (var member in t.GetMembers(declared).OrderBy(m => m.MetadataToken))
			{
				if (member is not FieldInfo && member is not PropertyInfo)
					continue;
				if (member is PropertyInfo p && p.GetIndexParameters().Length > 0)
					continue;
				if (member.GetCustomAttribute<ObjectSaverAttribute>() != null && member is FieldInfo saverField)
				{
					savers.Add(saverField);
					continue;
				}
				var attr = member.GetCustomAttribute<SerializeAttribute>();
				bool isImplicit = false;
				if (attr == null)
				{
					if (!implicitPublic || !IsPublicDataMember(member))
						continue;
					isImplicit = true;
				}
				else
					hasSerializeMembers = true;
				var serialMember = new SerialMember(member, attr, isImplicit);
				int existing = members.FindIndex(m => m.Name == serialMember.Name);
				if (existing >= 0)
					members[existing] = serialMember;
				else
					members.Add(serialMember);
			}
		}
		HasMarkup = hasSerializeMembers || type.GetCustomAttribute<ReflectiveSerializationAttribute>() != null;
		if (!HasMarkup)
			members.AddRange(PlainMembers(type));
		Members = members.ToArray();
		ObjectSaverFields = savers.ToArray();
		TotalWeight = Members.Where(m => m.IsRead).Sum(m => m.Weight);

		const BindingFlags all = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		foreach (var ctor in type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
		{
			if (ctor.IsDefined(typeof(GenericConstructorAttribute), false))
				GenericConstructor = ctor;
			else if (ctor.IsDefined(typeof(ObjectTextConstructorAttribute), false))
				ObjectTextConstructor = ctor;
			else if (ctor.IsDefined(typeof(BinaryConstructorAttribute), false))
				BinaryConstructor = ctor;
			else if (ctor.GetParameters().Length == 0)
				DefaultConstructor = ctor;
		}
		if (GenericConstructor == null)
		{
			GenericConstructor = type.GetMethods(all).FirstOrDefault(m => m.IsStatic && m.IsDefined(typeof(GenericConstructorAttribute), false)
				&& type.IsAssignableFrom(m.ReturnType));
		}
		Tracking = type.GetCustomAttribute<TrackMultipleReferencesAttribute>(true);
		DisableNull = type.IsDefined(typeof(DisableNullSerializationAttribute), true);
		var derived = type.GetCustomAttribute<SerialDerivedTypeAttribute>(false);
		DerivedName = derived == null ? null : derived.TypeName ?? type.Name;
		BaseAttribute = FindBaseAttribute(type);
	}

	public Type Type { get; }
	/// <summary>[ReflectiveSerialization] or [Serialize] members: read and written by the members it marks.</summary>
	public bool HasMarkup { get; }
	public SerialMember[] Members { get; }
	public FieldInfo[] ObjectSaverFields { get; }
	public float TotalWeight { get; }
	public MethodBase? GenericConstructor { get; }
	public ConstructorInfo? ObjectTextConstructor { get; }
	public ConstructorInfo? BinaryConstructor { get; }
	public ConstructorInfo? DefaultConstructor { get; }
	public TrackMultipleReferencesAttribute? Tracking { get; }
	public bool DisableNull { get; }
	/// <summary>The name from [SerialDerivedType], if the class has one.</summary>
	public string? DerivedName { get; }
	/// <summary>The [SerialBaseType] on this type or the nearest base or interface that has one.</summary>
	public SerialBaseTypeAttribute? BaseAttribute { get; }

	public bool IsTracked(Type serializerType) => Tracking != null && Tracking.AppliesToSerializer(serializerType);

	/// <summary>A new instance to read into: the parameterless constructor if there is one, else an uninitialized object.</summary>
	public object CreateInstance()
	{
		if (DefaultConstructor != null)
			return TypeModel.Invoke(DefaultConstructor, null, Array.Empty<object?>())!;
		if (Type.IsValueType)
			return Activator.CreateInstance(Type)!;
		if (Type.IsAbstract || Type.IsInterface)
			throw new InvalidOperationException($"Can't create an instance of the abstract type {Type}.");
		return FormatterServices.GetUninitializedObject(Type);
	}

	static bool IsPublicDataMember(MemberInfo member) => member switch
	{
		FieldInfo f => f.IsPublic && !f.IsInitOnly,
		PropertyInfo p => p.GetGetMethod() != null && p.GetSetMethod() != null,
		_ => false,
	};

	/// <summary>The members of a type without markup: its public fields, or if it has none, its public read-write properties.</summary>
	static IEnumerable<SerialMember> PlainMembers(Type type)
	{
		var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public).OrderBy(f => f.MetadataToken).ToArray();
		if (fields.Length > 0)
			return fields.Select(f => new SerialMember(f, null, true));
		var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
			.Where(p => p.GetIndexParameters().Length == 0 && p.GetGetMethod() != null && p.GetSetMethod(true) != null)
			.OrderBy(p => p.MetadataToken)
			.ToArray();
		if (properties.Length > 0)
			return properties.Select(p => new SerialMember(p, null, true));
		// A struct that keeps its state private (an id, say) is copied field by field.
		if (!type.IsValueType)
			return Array.Empty<SerialMember>();
		return type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic).OrderBy(f => f.MetadataToken).Select(f => new SerialMember(f, null, true));
	}

	static SerialBaseTypeAttribute? FindBaseAttribute(Type type)
	{
		for (var t = type; t != null; t = t.BaseType)
		{
			var attr = t.GetCustomAttribute<SerialBaseTypeAttribute>(false);
			if (attr != null)
				return attr;
		}
		foreach (var i in type.GetInterfaces())
		{
			var attr = i.GetCustomAttribute<SerialBaseTypeAttribute>(false);
			if (attr != null)
				return attr;
		}
		return null;
	}
}

/// <summary>The reflection caches and type lookups the serializers share.</summary>
internal static class TypeModel
{
	static readonly ConcurrentDictionary<Type, SerialTypeInfo> s_infos = new();
	static readonly ConcurrentDictionary<Type, Dictionary<string, Type>> s_derivedNames = new();
	static readonly ConcurrentDictionary<string, Type?> s_typesByName = new();
	static readonly object s_scanLock = new();
	static volatile bool s_assembliesChanged = true;
	static Type[] s_allTypes = Array.Empty<Type>();
	static object[] s_defaultSerializers = Array.Empty<object>();
	static readonly SerialBaseTypeAttribute s_plainPolymorphism = new() { TypeFieldName = "Type", ValueFieldName = "Value" };

	static TypeModel()
	{
		AppDomain.CurrentDomain.AssemblyLoad += (_, e) =>
		{
			if (!e.LoadedAssembly.IsDynamic)
				s_assembliesChanged = true;
		};
	}

	public static SerialTypeInfo Get(Type type) => s_infos.GetOrAdd(type, t => new SerialTypeInfo(t));

	public static SerializeAttribute? SerializeAttributeOf(MemberInfo? member) => member?.GetCustomAttribute<SerializeAttribute>();

	/// <summary>Calls a method or constructor, passing on the exception it throws rather than a TargetInvocationException.</summary>
	public static object? Invoke(MethodBase method, object? target, object?[] args)
	{
		try
		{
			return method is ConstructorInfo ctor && target == null ? ctor.Invoke(args) : method.Invoke(target, args);
		}
		catch (TargetInvocationException e) when (e.InnerException != null)
		{
			ExceptionDispatchInfo.Capture(e.InnerException).Throw();
			throw;
		}
	}

	/// <summary>Arguments for a constructor or method, matched by parameter type; others get their default.</summary>
	public static object?[] BindArguments(MethodBase method, params object?[] available)
	{
		var parameters = method.GetParameters();
		var args = new object?[parameters.Length];
		for (int i = 0; i < parameters.Length; i++)
		{
			var type = parameters[i].ParameterType;
			object? value = available.FirstOrDefault(a => a != null && type.IsInstanceOfType(a));
			if (value == null)
				value = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : type.IsValueType ? Activator.CreateInstance(type) : null;
			args[i] = value;
		}
		return args;
	}

	/// <summary>
	/// The polymorphism rules for a declared type: its [SerialBaseType], or plain CLR-name
	/// polymorphism for abstract classes, interfaces and object; null if the type is read as itself.
	/// </summary>
	public static SerialBaseTypeAttribute? Polymorphism(Type declared)
	{
		var attr = Get(declared).BaseAttribute;
		if (attr != null)
			return attr;
		return declared.IsAbstract || declared.IsInterface || declared == typeof(object) ? s_plainPolymorphism : null;
	}

	/// <summary>The name written for <paramref name="actual"/> in a polymorphic node.</summary>
	public static string TypeNameOf(Type actual) => Get(actual).DerivedName ?? ClrName(actual);

	/// <summary>The full CLR name, with generic arguments but without assembly names.</summary>
	public static string ClrName(Type type)
	{
		if (!type.IsGenericType || type.IsGenericTypeDefinition)
			return type.FullName ?? type.Name;
		var def = type.GetGenericTypeDefinition();
		return def.FullName + "[" + string.Join(",", type.GetGenericArguments().Select(a => "[" + ClrName(a) + "]")) + "]";
	}

	/// <summary>The concrete type a polymorphic node names, which must derive from <paramref name="declared"/>.</summary>
	public static Type ResolveTypeName(Type declared, string name, SerialBaseTypeAttribute attr)
	{
		var names = s_derivedNames.GetOrAdd(declared, BuildDerivedNames);
		lock (names)
		{
			if (names.TryGetValue(name, out var found))
				return found;
		}
		var byClr = FindType(name);
		if (byClr != null && declared.IsAssignableFrom(byClr))
			return byClr;
		if (!attr.Explicit)
		{
			var byShort = AllTypes().FirstOrDefault(t => t.Name == name && declared.IsAssignableFrom(t) && !t.IsAbstract);
			if (byShort != null)
				return byShort;
		}
		throw new DeserializeException($"No type named '{name}' derives from {declared}.");
	}

	static Dictionary<string, Type> BuildDerivedNames(Type declared)
	{
		var names = new Dictionary<string, Type>(StringComparer.Ordinal);
		foreach (var t in AllTypes())
		{
			if (t.IsAbstract || t.IsGenericTypeDefinition || !declared.IsAssignableFrom(t))
				continue;
			var attr = t.GetCustomAttribute<SerialDerivedTypeAttribute>(false);
			if (attr != null)
				names[attr.TypeName ?? t.Name] = t;
		}
		return names;
	}

	/// <summary>A type by its full CLR name (generic arguments in brackets), searched in every loaded assembly.</summary>
	public static Type? FindType(string name) => s_typesByName.GetOrAdd(name, n =>
	{
		try
		{
			return Type.GetType(n, an => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == an.Name),
				(assembly, typeName, ignoreCase) => assembly != null ? assembly.GetType(typeName, false, ignoreCase) : AllTypes().FirstOrDefault(t => t.FullName == typeName),
				false);
		}
		catch (Exception)
		{
			return null;
		}
	});

	/// <summary>Every type of the loaded assemblies (rescanned when more assemblies are loaded).</summary>
	public static Type[] AllTypes()
	{
		if (!s_assembliesChanged)
			return s_allTypes;
		lock (s_scanLock)
		{
			if (!s_assembliesChanged)
				return s_allTypes;
			s_assembliesChanged = false;
			var assemblies = AppDomain.CurrentDomain.GetAssemblies();
			var types = new List<Type>();
			foreach (var assembly in assemblies)
			{
				if (assembly.IsDynamic)
					continue;
				try
				{
					types.AddRange(assembly.GetTypes());
				}
				catch (ReflectionTypeLoadException e)
				{
					types.AddRange(e.Types.Where(t => t != null)!);
				}
				catch (Exception)
				{
					// An assembly whose dependencies can't be loaded has no types to offer.
				}
			}
			s_allTypes = types.ToArray();
			s_defaultSerializers = s_allTypes
				.Where(t => !t.IsAbstract && !t.IsGenericTypeDefinition && t.IsDefined(typeof(DefaultSerializerAttribute), false))
				.OrderBy(t => t.GetCustomAttribute<DefaultSerializerAttribute>(false)!.Order)
				.ThenBy(t => t.FullName, StringComparer.Ordinal)
				.Select(SerializerCache.Get)
				.ToArray();
			s_derivedNames.Clear();
			s_typesByName.Clear();
			return s_allTypes;
		}
	}

	/// <summary>The [DefaultSerializer] classes of the loaded assemblies, lowest Order first.</summary>
	public static object[] DefaultSerializers
	{
		get
		{
			AllTypes();
			return s_defaultSerializers;
		}
	}

	/// <summary>Types written as one scalar value.</summary>
	public static bool IsScalar(Type type) => type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(byte[])
		|| ValueCodec.Handles(type);

	public static bool IsNullable(Type type) => !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
}
