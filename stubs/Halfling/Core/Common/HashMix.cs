// Stand-in for the missing Halfling engine: HashMix, hash combining that gives the same codes in every process
// (System.HashCode is seeded per process, which would make hash-set order differ between multiplayer peers).
namespace Halfling;

internal static class HashMix
{
	public static int Combine(int a, int b) => unchecked(((a * 16777619) ^ b) * 31 + (b >> 7));
	public static int Combine<T1, T2>(T1 a, T2 b) => Combine(a?.GetHashCode() ?? 0, b?.GetHashCode() ?? 0);
	public static int Combine<T1, T2, T3>(T1 a, T2 b, T3 c) => Combine(Combine(a, b), c?.GetHashCode() ?? 0);
	public static int Combine<T1, T2, T3, T4>(T1 a, T2 b, T3 c, T4 d) => Combine(Combine(a, b, c), d?.GetHashCode() ?? 0);
}
