// Stands in for the missing Halfling engine: read/write flags, DeserializeException and the shared serializer instances.
using System.Collections.Concurrent;

namespace Halfling.Serialization;

[Flags]
public enum ReadFlags
{
	None = 0,
	Default = None,
	/// <summary>Binary: the value has no null (or reference) marker in front of it.</summary>
	SkipHeader = 1,
}

[Flags]
public enum WriteFlags
{
	None = 0,
	Default = None,
	/// <summary>Binary: write the value without its null (or reference) marker.</summary>
	SkipHeader = 1,
}

/// <summary>Reading data failed: a required entry is missing, a value has the wrong form, or a reader's own check failed.</summary>
public class DeserializeException : Exception
{
	public DeserializeException(string message) : base(message) { }
	public DeserializeException(string message, Exception? innerException) : base(message, innerException) { }

	/// <summary>True once the message names the place in the data where it happened.</summary>
	internal bool HasLocation { get; set; }

	internal static DeserializeException At(string location, string message, Exception? inner = null)
		=> new DeserializeException(location + ": " + message, inner) { HasLocation = true };
}

/// <summary>One shared instance per serializer class, made with its parameterless constructor.</summary>
public static class SerializerCache
{
	static readonly ConcurrentDictionary<Type, object> s_instances = new();

	public static T Get<T>() where T : class => (T)Get(typeof(T));

	public static object Get(Type type) => s_instances.GetOrAdd(type, t => Activator.CreateInstance(t, nonPublic: true)!);
}
