// Stand-in for the missing Halfling engine: MessengerID, the 64-bit identity of one messenger (one player) on the network.
using System.Security.Cryptography;
using Halfling.Serialization;

namespace Halfling.Network;

/// <summary>
/// Identifies one <see cref="NetworkMessenger"/> (so one player) for the life of its process. Zero is
/// "nobody": single-player games use it and <see cref="NewRandom"/> never returns it.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public struct MessengerID : IEquatable<MessengerID>, IComparable<MessengerID>
{
	public static readonly MessengerID Zero = default;

	[Serialize(Alias = "Value")]
	private ulong _value;

	public MessengerID(ulong value)
	{
		_value = value;
	}

	/// <summary>A new ID from a cryptographic random source, never <see cref="Zero"/>.</summary>
	public static MessengerID NewRandom()
	{
		byte[] bytes = new byte[8];
		using var rng = RandomNumberGenerator.Create();
		ulong value;
		do
		{
			rng.GetBytes(bytes);
			value = BitConverter.ToUInt64(bytes, 0);
		} while (value == 0);
		return new MessengerID(value);
	}

	public bool Equals(MessengerID other) => _value == other._value;
	public override bool Equals(object? obj) => obj is MessengerID other && Equals(other);
	public override int GetHashCode() => _value.GetHashCode();
	public int CompareTo(MessengerID other) => _value.CompareTo(other._value);
	public override string ToString() => _value.ToString("X16");

	public static bool operator ==(MessengerID a, MessengerID b) => a._value == b._value;
	public static bool operator !=(MessengerID a, MessengerID b) => a._value != b._value;
	public static explicit operator ulong(MessengerID id) => id._value;
	public static explicit operator MessengerID(ulong value) => new MessengerID(value);
}
