/*
 * A 32-bit unsigned identifier with value equality, ordering, arithmetic, binary I/O and integrity
 * hashing. Every comparison and the hash work on the raw uint, so two IDs are equal exactly when
 * their numbers match.
 */
using System;
using System.IO;
using Garvetix.Game.Multiplayer;
using Halfling.Random;
using Halfling.Serialization;
namespace Garvetix.Game;
[ReflectiveSerialization(Explicit = true)]
internal readonly struct ObjectID : IEquatable<ObjectID>, IComparable<ObjectID>
{
	[Serialize(Alias = "")]
	private readonly uint _id;

	private ObjectID(uint id)
	{
		_id = id;
	}

	public void WriteTo(BinaryWriter writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException("writer");
		}
		writer.Write(_id);
	}

	public void GetIntegrityHash(IntegrityHash iHash)
	{
		_id.GetIntegrityHash(iHash);
	}

	public bool Equals(ObjectID other)
	{
		return _id == other._id;
	}

	public override bool Equals(object? obj)
	{
		if (obj is ObjectID other)
		{
			return Equals(other);
		}
		return false;
	}

	public override int GetHashCode()
	{
		// Values above int.MaxValue map to negative hashes, so 0xFFFFFFFF becomes -1; ordering
		// still uses the unsigned value.
		return (int)_id;
	}

	public int CompareTo(ObjectID other)
	{
		return _id.CompareTo(other._id);
	}

	public override string ToString()
	{
		// Uppercase hexadecimal without padding, so an ID of 255 prints as FF.
		return _id.ToString("X");
	}

	public static ObjectID ReadFrom(BinaryReader reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException("reader");
		}
		return new ObjectID(reader.ReadUInt32());
	}

	/// <summary>
	/// Draws until the value is nonzero, so random IDs are never 0; a zero can still come from
	/// default(ObjectID), ReadFrom or the arithmetic operators.
	/// </summary>
	public static ObjectID NewRandom(Rand rand)
	{
		if (rand == null)
		{
			throw new ArgumentNullException("rand");
		}
		uint id;
		do
		{
			id = rand.UInt32();
		}
		while (id == 0);
		return new ObjectID(id);
	}

	public static bool operator ==(ObjectID left, ObjectID right)
	{
		return left.Equals(right);
	}

	public static bool operator !=(ObjectID left, ObjectID right)
	{
		return !left.Equals(right);
	}

	/// <summary>
	/// Plain uint arithmetic: in an unchecked context, adding past uint.MaxValue or subtracting
	/// below 0 wraps around instead of throwing.
	/// </summary>
	public static ObjectID operator +(ObjectID left, uint right)
	{
		return new ObjectID(left._id + right);
	}

	public static ObjectID operator +(uint left, ObjectID right)
	{
		return new ObjectID(left + right._id);
	}

	public static ObjectID operator -(ObjectID left, uint right)
	{
		return new ObjectID(left._id - right);
	}

	public static ObjectID operator ++(ObjectID id)
	{
		return new ObjectID(id._id + 1);
	}

	public static ObjectID operator --(ObjectID id)
	{
		return new ObjectID(id._id - 1);
	}

	public static bool operator <(ObjectID left, ObjectID right)
	{
		return left.CompareTo(right) < 0;
	}

	public static bool operator >(ObjectID left, ObjectID right)
	{
		return left.CompareTo(right) > 0;
	}

	public static bool operator <=(ObjectID left, ObjectID right)
	{
		return left.CompareTo(right) <= 0;
	}

	public static bool operator >=(ObjectID left, ObjectID right)
	{
		return left.CompareTo(right) >= 0;
	}

	public static explicit operator uint(ObjectID id)
	{
		return id._id;
	}
}
