// Stand-in for the missing Halfling engine: Extensions, the engine's extension methods on .NET types (numbers, strings,
// collections, readers, types).
using System.Collections.ObjectModel;
using Halfling.Geometry;

namespace Halfling;

public static class Extensions
{
	// ---- numbers ----

	public static float Squared(this float x) => x * x;
	public static double Squared(this double x) => x * x;
	public static int Squared(this int x) => x * x;
	public static int Sign(this int x) => Math.Sign(x);
	public static int Max(this int a, int b) => Math.Max(a, b);
	public static int Min(this int a, int b) => Math.Min(a, b);
	public static long Max(this long a, long b) => Math.Max(a, b);
	public static float Max(this float a, float b) => Math.Max(a, b);
	public static float Min(this float a, float b) => Math.Min(a, b);
	public static int Clamp(this int value, int min, int max) => value < min ? min : value > max ? max : value;
	public static float Clamp(this float value, float min, float max) => value < min ? min : value > max ? max : value;
	public static float Clamp(this float value, Range<float> range) => value < range.Min ? range.Min : value > range.Max ? range.Max : value;
	public static float ClampMin(this float value, float min) => value < min ? min : value;
	public static float Clamp01(this float value) => Mathx.Clamp01(value);
	public static float Pow(this float x, float power) => MathF.Pow(x, power);
	public static float Floor(this float x) => MathF.Floor(x);
	public static double Floor(this double x) => Math.Floor(x);
	public static float Ceiling(this float x) => MathF.Ceiling(x);
	public static double Ceiling(this double x) => Math.Ceiling(x);
	public static float Round(this float x) => MathF.Round(x);
	public static double Round(this double x) => Math.Round(x);
	public static float Log2(this float x) => (float)Math.Log(x, 2);
	/// <summary>Wraps into [0, count).</summary>
	public static int Wrap(this int value, int count) => Mathx.Wrap(value, count);
	/// <summary>Wraps into [range.Min, range.Max).</summary>
	public static float Wrap(this float value, Range<float> range) => Mathx.Wrap(value, range.Min, range.Max);
	public static float Wrap(this float value, float length) => Mathx.Wrap(value, length);
	public static float EaseIn(this float t) => Mathx.EaseIn(t);
	public static float EaseOut(this float t) => Mathx.EaseOut(t);
	public static float EaseInOut(this float t) => Mathx.EaseInOut(t);
	/// <summary>From this value to b by t (clamped to [0, 1]), straight or eased.</summary>
	public static float Lerp(this float a, float b, float t) => Mathx.Lerp(a, b, t);
	public static float EaseIn(this float a, float b, float t) => Mathx.UnclampedLerp(a, b, Mathx.EaseIn(Mathx.Clamp01(t)));
	public static float EaseOut(this float a, float b, float t) => Mathx.UnclampedLerp(a, b, Mathx.EaseOut(Mathx.Clamp01(t)));
	public static float EaseInOut(this float a, float b, float t) => Mathx.UnclampedLerp(a, b, Mathx.EaseInOut(Mathx.Clamp01(t)));

	// ---- strings ----

	public static string EscapeForXml(this string text) => StringTools.EscapeForXml(text);
	public static string Truncate(this string text, int maxLength) => StringTools.Truncate(text, maxLength);

	// ---- counting dictionaries (a key missing counts as 0; a count of 0 is removed) ----

	/// <summary>Adds to the key's count; returns the new count.</summary>
	public static int AddCount<TKey>(this IDictionary<TKey, int> counts, TKey key, int amount)
	{
		counts.TryGetValue(key, out int n);
		SetCount(counts, key, n + amount);
		return n + amount;
	}

	public static long AddCount<TKey>(this IDictionary<TKey, long> counts, TKey key, long amount)
	{
		counts.TryGetValue(key, out long n);
		SetCount(counts, key, n + amount);
		return n + amount;
	}

	public static float AddCount<TKey>(this IDictionary<TKey, float> counts, TKey key, float amount)
	{
		counts.TryGetValue(key, out float n);
		SetCount(counts, key, n + amount);
		return n + amount;
	}

	public static void SetCount<TKey>(this IDictionary<TKey, int> counts, TKey key, int count)
	{
		if (count == 0) counts.Remove(key);
		else counts[key] = count;
	}

	public static void SetCount<TKey>(this IDictionary<TKey, long> counts, TKey key, long count)
	{
		if (count == 0) counts.Remove(key);
		else counts[key] = count;
	}

	public static void SetCount<TKey>(this IDictionary<TKey, float> counts, TKey key, float count)
	{
		if (count == 0f) counts.Remove(key);
		else counts[key] = count;
	}

	// ---- collections ----

	public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
	{
		foreach (var item in items)
			collection.Add(item);
	}

	public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> items)
	{
		foreach (var item in items)
			collection.Remove(item);
	}

	/// <summary>Removes every entry the predicate matches; returns how many.</summary>
	public static int RemoveAll<TKey, TValue>(this IDictionary<TKey, TValue> dict, Func<KeyValuePair<TKey, TValue>, bool> predicate)
	{
		var doomed = dict.Where(predicate).Select(kv => kv.Key).ToList();
		foreach (var key in doomed)
			dict.Remove(key);
		return doomed.Count;
	}

	/// <summary>Some item of the collection (the first it enumerates); throws if it is empty.</summary>
	public static T GetAnyItem<T>(this IEnumerable<T> items)
	{
		using var e = items.GetEnumerator();
		if (!e.MoveNext())
			throw new InvalidOperationException("The collection is empty.");
		return e.Current;
	}

	/// <summary>The item whose selected value is the least (the first of equals); throws if the collection is empty.</summary>
	public static T MinValue<T>(this IEnumerable<T> items, Func<T, float> selector)
	{
		using var e = items.GetEnumerator();
		if (!e.MoveNext())
			throw new InvalidOperationException("The collection is empty.");
		T best = e.Current;
		float bestValue = selector(best);
		while (e.MoveNext())
		{
			float value = selector(e.Current);
			if (value < bestValue)
			{
				best = e.Current;
				bestValue = value;
			}
		}
		return best;
	}

	/// <summary>The only item, or default if there are none or several.</summary>
	public static T? SoloOrDefault<T>(this IEnumerable<T> items)
	{
		using var e = items.GetEnumerator();
		if (!e.MoveNext())
			return default;
		T first = e.Current;
		return e.MoveNext() ? default : first;
	}

	/// <summary>Any over a list without an enumerator.</summary>
	public static bool AnyF<T>(this List<T> list, Predicate<T> predicate)
	{
		for (int i = 0; i < list.Count; i++)
			if (predicate(list[i]))
				return true;
		return false;
	}

	public static int CountWhere<T>(this IReadOnlyList<T> list, Func<T, bool> predicate)
	{
		int n = 0;
		for (int i = 0; i < list.Count; i++)
			if (predicate(list[i]))
				n++;
		return n;
	}

	public static int CountWhere<T>(this List<T> list, Func<T, bool> predicate) => CountWhere((IReadOnlyList<T>)list, predicate);

	/// <summary>True if both hold the same items, in any order.</summary>
	public static bool UnorderedEqual<T>(this IEnumerable<T> a, IEnumerable<T> b)
	{
		var set = new HashSet<T>(a);
		var other = new HashSet<T>(b);
		return set.SetEquals(other);
	}

	/// <summary>The first item that matches, if any.</summary>
	public static bool TryFind<T>(this IEnumerable<T> items, Func<T, bool> match, out T item)
	{
		foreach (var candidate in items)
		{
			if (match(candidate))
			{
				item = candidate;
				return true;
			}
		}
		item = default!;
		return false;
	}

	public static int FindIndex<T>(this ReadOnlyCollection<T> list, Predicate<T> match)
	{
		for (int i = 0; i < list.Count; i++)
			if (match(list[i]))
				return i;
		return -1;
	}

	// ---- binary ----

	public static IntVector2 ReadIntVector2(this BinaryReader reader) => new IntVector2(reader.ReadInt32(), reader.ReadInt32());
	public static void Write(this BinaryWriter writer, IntVector2 value)
	{
		writer.Write(value.X);
		writer.Write(value.Y);
	}

	// ---- types ----

	/// <summary>The concrete types deriving from this type that carry the attribute, with it.</summary>
	public static IEnumerable<(Type Type, TAttribute Attribute)> GetTypesWithAttribute<TAttribute>(this Type baseType) where TAttribute : Attribute
		=> Util.GetTypesWithAttribute<TAttribute>(baseType);
}
