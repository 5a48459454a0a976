using Halfling;
using Halfling.Logging;
using Halfling.PortableHashing;
using Halfling.PortableHashing.DefaultHashers;
using Halfling.Performance;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Game.Multiplayer;

namespace Garvetix.Data;

/// <summary>
/// A unique ID that uses strings internally, for performance purposes.
/// Two ID strings are convertible with each other if and only if they're sharing
/// the same interned string. The strings are automatically interned when
/// created with <see cref="ID(string)"/> or serialized. Comparison with <see cref="GetHashCode"/> or
/// <see cref="Equals(ID{T})"/> is very fast, while <see cref="ToString"/> is slower since it's taking the interned
/// string out of a dictionary.
/// </summary>
internal readonly struct ID<T> : IEquatable<ID<T>>, IGenericSerializable, IPortableHashable, IComparable<ID<T>>
{
    private static readonly LockObject s_lockObj = new();
    /// <summary>
    /// Case-insensitive, so "Foo" and "foo" share one index; the first spelling seen is the one
    /// ToString returns.
    /// </summary>
    private static readonly Dictionary<string, int> s_namesToIndices = new(StringComparer.InvariantCultureIgnoreCase);
    private static readonly Dictionary<int, string> s_indicesToNames = new();
    private static readonly Dictionary<int, int> s_integrityHashes = new();
    private static readonly StringHasher s_hasher = new();

    private readonly int _index;

    public static int Count => s_namesToIndices.Count;

    private ID(int index)
    {
        _index = index;
    }

    public ID(string name)
    {
        _index = GetIndex(name);
    }

    [GenericConstructor]
    private ID(GenericSerialReader reader)
    {
        string name = reader.Read<string>();
        _index = GetIndex(name);
    }

    public override bool Equals(object? obj)
    {
        // The is case covers null obviously
        if (obj is ID<T> id)
        {
            return Equals(id);
        }
        return false;
    }

    public bool Equals(ID<T> other) => _index == other._index;

    public override int GetHashCode() => _index;

    public int CompareTo(ID<T> other)
    {
        // No indirection needed.
        if (_index == other._index)
        {
            return 0;
        }
        // Ordering is by ordinal name comparison, not by index, so sort order is independent of
        // interning order.
        return string.CompareOrdinal(GetName(_index), GetName(other._index));
    }

    // IGenericSerializable implementations. Note that we serialize IDs as strings.
    void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
    {
        writer.Write(GetName(_index));
    }

    int IPortableHashable.GetPortableHash(PortableHasher hasher, System.Reflection.MemberInfo? member)
    {
        return hasher.GetPortableHash(GetName(_index));
    }

    public override string ToString() => GetName(_index);

    public void GetIntegrityHash(IntegrityHash iHash)
    {
        int potentialCacheHit;
        // Caches the string hash per index; the hash is of the stored name, so it is
        // case-sensitive even though lookup is not.
        lock (s_integrityHashes)
        {
            if (!s_integrityHashes.TryGetValue(_index, out potentialCacheHit))
            {
                potentialCacheHit = s_hasher.GetPortableHash(null, GetName(_index), null, null);
                s_integrityHashes.Add(_index, potentialCacheHit);
            }
        }

        potentialCacheHit.GetIntegrityHash(iHash);
    }

    public static bool operator ==(ID<T> left, ID<T> right) => left.Equals(right);

    public static bool operator !=(ID<T> left, ID<T> right) => !left.Equals(right);

    /// <summary>
    /// Explicit conversions expose the raw index; converting an arbitrary int back gives an ID
    /// whose name lookup throws if that index was never assigned.
    /// </summary>
    public static explicit operator int(ID<T> id) => id._index;

    public static explicit operator ID<T>(int index) => new(index);

    private static int GetIndex(string name)
    {
        // The empty string always maps to index 0 without touching the tables, which is why
        // allocated indices start at 1.
        if (name.Length == 0)
        {
            return 0;
        }

        lock (s_lockObj)
        {
            // Could narrow the scope to just the set in the dictionary add below if performance is a problem
            // But we want to be really really really sure the index is correct

            if (!s_namesToIndices.TryGetValue(name, out int index))
            {
                // Indices are dense from 1 upward, e.g. the third distinct name gets 3. They
                // depend on interning order, so they are not stable across runs and are not
                // serialized.
                index = s_namesToIndices.Count + 1; // 0 is the empty string
                s_namesToIndices.Add(name, index);
                s_indicesToNames.Add(index, name);
            }

            return index;
        }
    }

    private static string GetName(int index)
    {
        if (index == 0)
        {
            return string.Empty;
        }

        lock (s_lockObj)
        {
            try
            {
                return s_indicesToNames[index];
            }
            catch
            {
                // Logs the type and index before rethrowing so an unknown index can be traced.
                Logger.Log("Type: " + typeof(T));
                Logger.Log("Index: " + index);
                throw;
            }
        }
    }
}
