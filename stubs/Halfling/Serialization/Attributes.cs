// Stands in for the missing Halfling engine: the serialization attributes ([Serialize], [ReflectiveSerialization], polymorphism, reference tracking, parallel reading).
using Halfling.Serialization.Binary;

namespace Halfling.Serialization;

/// <summary>
/// Marks a field or property that the reflective reader and writer handle. Without
/// <see cref="Optional"/> the member is required: reading a node that lacks it throws a
/// <see cref="DeserializeException"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class SerializeAttribute : Attribute
{
	/// <summary>A missing entry leaves the member as it is (or sets <see cref="DefaultValue"/>).</summary>
	public bool Optional { get; set; }
	/// <summary>The entry name, instead of the member name.</summary>
	public string? Alias { get; set; }
	/// <summary>Older entry names that are also accepted when reading.</summary>
	public string[]? AlternateAliases { get; set; }
	/// <summary>Reads into the instance the member already holds instead of replacing it.</summary>
	public bool ReadContentOnly { get; set; }
	/// <summary>When a group overrides an inherited group and lacks this member, it is taken from the inherited one.</summary>
	public bool InheritMember { get; set; }
	/// <summary>The value set when an optional member is missing.</summary>
	public object? DefaultValue { get; set; }
	/// <summary>A serializer type (made with its parameterless constructor) that writes this member.</summary>
	public Type? OverrideSerializer { get; set; }
	/// <summary>A serializer type (made with its parameterless constructor) that reads this member.</summary>
	public Type? OverrideDeserializer { get; set; }
	/// <summary>The share of the reading progress this member takes; 1 by default.</summary>
	public int ProgressWeight { get; set; } = 1;
	/// <summary>False: the member is written but the reflective reader skips it.</summary>
	public bool Read { get; set; } = true;
}

/// <summary>
/// Opts a class or struct into reflective reading and writing. With <see cref="Explicit"/> only
/// members marked [Serialize] take part; without it, public fields and read-write properties take
/// part too (as optional members).
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class ReflectiveSerializationAttribute : Attribute
{
	public bool Explicit { get; set; }
}

/// <summary>
/// Marks the base of a polymorphic family: a node of it names the concrete type in its
/// <see cref="TypeFieldName"/> entry. With <see cref="ValueFieldName"/> "" the members sit beside
/// that entry; otherwise they sit in a group under that name.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, Inherited = false)]
public sealed class SerialBaseTypeAttribute : Attribute
{
	/// <summary>Only the names given by [SerialDerivedType] (and full CLR names) choose a type; short class names don't.</summary>
	public bool Explicit { get; set; }
	public string TypeFieldName { get; set; } = "Type";
	public string ValueFieldName { get; set; } = "Value";
}

/// <summary>The name that chooses this class in a polymorphic node; the class name if none is given.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
public sealed class SerialDerivedTypeAttribute : Attribute
{
	public SerialDerivedTypeAttribute() { }
	public SerialDerivedTypeAttribute(string typeName) { TypeName = typeName; }

	public string? TypeName { get; set; }
}

/// <summary>
/// Instances of this class are written once per operation; later occurrences become references
/// to the first, and reading gives back one shared instance.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
public sealed class TrackMultipleReferencesAttribute : Attribute
{
	/// <summary>Serializer types (such as the BinarySerializer) that write every occurrence in full.</summary>
	public Type[]? ExcludeSerializers { get; set; }

	public bool AppliesToSerializer(Type serializerType)
		=> ExcludeSerializers == null || !ExcludeSerializers.Any(t => t.IsAssignableFrom(serializerType));
}

/// <summary>
/// Marks a custom serializer class that serializers find by themselves in the loaded assemblies.
/// Lower <see cref="Order"/> is asked first; all of them are asked before the built-in handling.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class DefaultSerializerAttribute : Attribute
{
	public int Order { get; set; }
}

/// <summary>The binary serializer writes no null marker for this type: its values are always present.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class DisableNullSerializationAttribute : Attribute
{
}

/// <summary>A dictionary member written as a list of pairs with these entry names.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class KeyValuePairNamesAttribute : Attribute
{
	public string Key { get; set; } = "Key";
	public string Value { get; set; } = "Value";
}

/// <summary>An editor hint: the allowed range of a number, and whether the editor shows a slider.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class RangedAttribute : Attribute
{
	public RangedAttribute(double min, double max)
	{
		Min = min;
		Max = max;
	}

	public double Min { get; }
	public double Max { get; }
	public bool HasSlider { get; set; }
	public double SliderInterval { get; set; }
}

/// <summary>The items of this collection member are read on several threads, when that is switched on.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ParallelDeserializeAttribute : Attribute
{
	/// <summary>Switches parallel reading on for every [ParallelDeserialize] member.</summary>
	public static bool EnableParallelDeserialization { get; set; }

	/// <summary>True if reading with a serializer of that type goes parallel now (the tree formats, while switched on).</summary>
	public bool AppliesToSerializer(Type serializerType)
		=> EnableParallelDeserialization && !typeof(BinarySerializer).IsAssignableFrom(serializerType);
}
