// Stands in for the missing Halfling engine: portable hashing (the same hash of the same data on every machine) and its attributes.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using Halfling.Application;
using Halfling.IO;
using Halfling.PortableHashing.DefaultHashers;

namespace Halfling.PortableHashing;

/// <summary>A member that takes part in its object's portable hash.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class PortableHashAttribute : Attribute
{
}

/// <summary>Opts a type into reflective portable hashing: its [PortableHash] members (all public ones without <see cref="Explicit"/>).</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class ReflectivePortableHashingAttribute : Attribute
{
	public bool Explicit { get; set; }
}

/// <summary>A type that computes its own portable hash.</summary>
public interface IPortableHashable
{
	int GetPortableHash(PortableHasher hasher, MemberInfo? member);
}

/// <summary>A hasher for some types that a PortableHasher asks before its own rules.</summary>
public interface ICustomHasher
{
	bool CanHash(Type type);
	int GetPortableHash(PortableHasher? hasher, object obj, Type? type, MemberInfo? member);
}

/// <summary>
/// Computes a 32-bit hash of a value that depends only on the data, never on the machine, process or
/// run (no string.GetHashCode, no object identity). The walk, in order: null; registered custom
/// hashers; IPortableHashable; strings (FNV-1a over UTF-16 code units); bools, integers, chars and
/// enums by value; floats and doubles by their bits (-0 as 0, one NaN); AbsolutePath by its file
/// name, FilePath by its text; dictionaries and sets as the sum of their entries' hashes (any
/// order); other collections item by item in order; objects by their type's full name and their
/// [PortableHash] members in name order; structs without those by all their fields in name order;
/// other classes by their type's full name. Values are combined FNV-style:
/// h = (h ^ x) * 16777619, from 2166136261. An object met again inside itself counts as a back
/// reference by depth.
/// </summary>
public class PortableHasher
{
	const int Seed = unchecked((int)2166136261);
	const int Prime = 16777619;
	const int NullHash = 0x6E756C6C;

	readonly List<ICustomHasher> _customHashers = new();
	readonly List<object> _path = new();

	public void RegisterCustomHasher(ICustomHasher hasher)
	{
		_customHashers.Add(hasher ?? throw new ArgumentNullException(nameof(hasher)));
	}

	public int GetPortableHash(string? text) => text == null ? NullHash : StringHasher.Hash(text);

	public int GetPortableHash(object? obj, MemberInfo? member = null)
	{
		if (obj == null)
			return NullHash;
		var type = obj.GetType();
		foreach (var custom in _customHashers)
		{
			if (custom.CanHash(type))
				return custom.GetPortableHash(this, obj, type, member);
		}
		switch (obj)
		{
			case IPortableHashable hashable:
				return hashable.GetPortableHash(this, member);
			case string text:
				return StringHasher.Hash(text);
			case bool b:
				return b ? 0x74727565 : 0x66616C73;
			case float f:
				return f == 0f ? 0 : float.IsNaN(f) ? 0x7FC00000 : BitConverter.ToInt32(BitConverter.GetBytes(f), 0);
			case double d:
				return HashLong(d == 0d ? 0 : double.IsNaN(d) ? 0x7FF8000000000000 : BitConverter.DoubleToInt64Bits(d));
			case decimal m:
				return decimal.GetBits(m).Aggregate(Seed, Combine);
			case char c:
				return c;
			case Enum e:
				return HashLong(Convert.ToInt64(e, System.Globalization.CultureInfo.InvariantCulture));
			case ulong u:
				return HashLong(unchecked((long)u));
			case IConvertible when type.IsPrimitive:
				return HashLong(Convert.ToInt64(obj, System.Globalization.CultureInfo.InvariantCulture));
			case AbsolutePath path:
				return StringHasher.Hash(path.Filename);
			case FilePath path:
				return StringHasher.Hash(path.Path);
		}

		int depth = _path.FindIndex(o => ReferenceEquals(o, obj));
		if (depth >= 0)
			return Combine(0x72656621, depth);
		_path.Add(obj);
		try
		{
			return HashComposite(obj, type);
		}
		finally
		{
			_path.RemoveAt(_path.Count - 1);
		}
	}

	int HashComposite(object obj, Type type)
	{
		if (obj is IDictionary dictionary)
		{
			int sum = 0;
			foreach (DictionaryEntry entry in dictionary)
				sum = unchecked(sum + Combine(Combine(Seed, GetPortableHash(entry.Key)), GetPortableHash(entry.Value)));
			return Combine(Combine(Seed, dictionary.Count), sum);
		}
		if (IsSet(type) && obj is IEnumerable set)
		{
			int sum = 0, count = 0;
			foreach (var item in set)
			{
				sum = unchecked(sum + GetPortableHash(item));
				count++;
			}
			return Combine(Combine(Seed, count), sum);
		}
		if (obj is IEnumerable items)
		{
			int h = Seed, count = 0;
			foreach (var item in items)
			{
				h = Combine(h, GetPortableHash(item));
				count++;
			}
			return Combine(h, count);
		}

		int hash = Combine(Seed, StringHasher.Hash(type.FullName ?? type.Name));
		var members = HashedMembers(type);
		if (members.Length == 0 && type.IsValueType)
			members = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(f => f.Name, StringComparer.Ordinal).ToArray<MemberInfo>();
		foreach (var member in members)
		{
			object? value = member is FieldInfo field ? field.GetValue(obj) : ((PropertyInfo)member).GetValue(obj);
			hash = Combine(hash, GetPortableHash(value, member));
		}
		return hash;
	}

	static readonly ConditionalWeakTable<Type, MemberInfo[]> s_members = new();

	static MemberInfo[] HashedMembers(Type type) => s_members.GetValue(type, t =>
	{
		var result = new List<MemberInfo>();
		for (var current = t; current != null && current != typeof(object); current = current.BaseType)
		{
			bool all = current.GetCustomAttribute<ReflectivePortableHashingAttribute>(false) is { Explicit: false };
			foreach (var member in current.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
			{
				if (member is not FieldInfo && member is not PropertyInfo)
					continue;
				if (member is PropertyInfo p && (p.GetIndexParameters().Length > 0 || p.GetGetMethod(true) == null))
					continue;
				bool isPublic = member is FieldInfo f ? f.IsPublic : ((PropertyInfo)member).GetGetMethod() != null;
				if (member.IsDefined(typeof(PortableHashAttribute), true) || (all && isPublic))
					result.Add(member);
			}
		}
		return result.GroupBy(m => m.Name).Select(g => g.First()).OrderBy(m => m.Name, StringComparer.Ordinal).ToArray();
	});

	static bool IsSet(Type type) => type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ISet<>));

	static int HashLong(long value) => Combine(Combine(Seed, unchecked((int)value)), unchecked((int)(value >> 32)));

	static int Combine(int hash, int value) => unchecked((hash ^ value) * Prime);
}
