// Stands in for the missing Halfling engine: the default portable hasher of strings.
using System.Reflection;

namespace Halfling.PortableHashing.DefaultHashers;

/// <summary>Hashes strings portably: 32-bit FNV-1a over the UTF-16 code units, low byte first.</summary>
public class StringHasher : ICustomHasher
{
	public bool CanHash(Type type) => type == typeof(string);

	public int GetPortableHash(PortableHasher? hasher, object obj, Type? type, MemberInfo? member) => Hash((string)obj);

	internal static int Hash(string text)
	{
		unchecked
		{
			uint hash = 2166136261;
			foreach (char c in text)
			{
				hash = (hash ^ (byte)c) * 16777619;
				hash = (hash ^ (byte)(c >> 8)) * 16777619;
			}
			return (int)hash;
		}
	}
}
