using Garvetix.Bullets;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.ObjectText;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectText;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Garvetix.Ships.Buffs
{
	/// <summary>
	/// An integer value that can be buffed and modified
	/// </summary>
	[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
	internal struct BuffableInt : IObjectTextContentDeserializable, IObjectTextSerializable
	{
		/// <summary>
		/// The starting value of this int, before any buffs are applied
		/// </summary>
		[Serialize(InheritMember = true), PortableHash]
		public int BaseValue;

		/// <summary>
		/// The ID of the BuffType of this buff
		/// </summary>
		[Serialize(Alias = "BuffType"), PortableHash]
		public string BuffTypeID;

		/// <summary>
		/// The BuffType of this BuffableInt
		/// </summary>
		public BuffType BuffType;

		/// <summary>
		/// Controls how the base value and buff values are combined
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		private BuffValueMode BuffMode;

		/// <summary>
		/// Sets the minimum limit for the buffed value
		/// </summary>
		[Serialize(Optional = true, InheritMember = true), PortableHash]
		public int MinValue;

		/// <summary>
		/// Sets the maximum limit for the buffed value
		/// </summary>
		[Serialize(Optional = true, InheritMember = true), PortableHash]
		public int MaxValue;

		/// <summary>
		/// Whether this int has a BuffType and can get a buffed value
		/// </summary>
		public readonly bool IsBuffable => BuffType != null;

		/// <summary>
		/// Whether this int has a zero BaseValue and no BuffType, and is the same as not having a BuffableInt
		/// </summary>
		public readonly bool IsDefault => (BaseValue == 0 && BuffType == null);

		/// <summary>
		/// Creates a simple int that will always be the same value, without any buffs
		/// </summary>
		public BuffableInt(int value)
		{
			// The full int range makes the clamp in GetValue a no-op for plain values.
			BaseValue = value;
			BuffTypeID = null;
			BuffType = null;
			BuffMode = BuffValueMode.Replace;
			MinValue = int.MinValue;
			MaxValue = int.MaxValue;
		}

		/// <summary>
		/// Gets the buffed value, using the buffs from the given Part
		/// </summary>
		public readonly int GetValue(Part part)
		{
			return GetValue(part?.Buffs);
		}

		/// <summary>
		/// Gets the buffed value, using the buffs from the given Blueprint Part
		/// </summary>
		public readonly int GetValue(BlueprintPart part)
		{
			return GetValue(part?.Buffs);
		}

		/// <summary>
		/// Gets the buffed value, using the buffs from the given Bullet
		/// </summary>
		public readonly int GetValue(Bullet bullet)
		{
			return GetValue((IReadOnlyDictionary<BuffType, float>)bullet?.Buffs);
		}

		/// <summary>
		/// Gets the buffed value, using the buffs from the given HitEffectParams
		/// </summary>
		public readonly int GetValue(HitEffectParams effectParams)
		{
			return GetValue((IReadOnlyDictionary<BuffType, float>)effectParams?.Buffs);
		}

		/// <summary>
		/// Gets the buffed value, using the buffs from the given MediaEffectParams
		/// </summary>
		public readonly int GetValue(MediaEffectParams effectParams)
		{
			return GetValue((IReadOnlyDictionary<BuffType, float>)effectParams?.Buffs);
		}

		/// <summary>
		/// Gets the buffed value, using the buffs from the given dictionary
		/// </summary>
		/// <param name="buffs">A mapping from each BuffType to its value</param>
		public readonly int GetValue(IReadOnlyDictionary<BuffType, float> buffs)
		{
			// Without a BuffType, a buff map, or an entry for this type, the base value is
			// returned unclamped.
			if (BuffType == null || buffs == null || !buffs.TryGetValue(BuffType, out float buffValue)) return BaseValue;
			// Math is done in float and truncated toward zero, so Multiply of 5 by 1.5 gives 7,
			// not 8.
			int value = BuffMode switch
			{
				BuffValueMode.Replace => (int)buffValue,
				BuffValueMode.Add => (int)(BaseValue + buffValue),
				BuffValueMode.Subtract => (int)(BaseValue - buffValue),
				BuffValueMode.Multiply => (int)(BaseValue * buffValue),
				BuffValueMode.Divide => (int)(BaseValue / buffValue),
				BuffValueMode.Lerp => (int)Mathx.Lerp((float)MinValue, (float)MaxValue, buffValue),
				_ => throw new ArgumentOutOfRangeException()
			};
			// The clamp runs after the int cast, so it cannot catch a float result too large for
			// an int.
			return Mathx.Clamp(value, MinValue, MaxValue);
		}

		void IBaseContentDeserializable<ObjectTextSerializer, IOTNode>.ReadContentFrom(
			ObjectTextSerializer s,
			IOTNode source,
			ProgressTracker progressTracker,
			MemberInfo member)
		{
			// Resets every optional field first, so values left from an earlier read never survive
			// into this one.
			BuffTypeID = null;
			BuffType = null;
			BuffMode = BuffValueMode.Replace;
			MinValue = int.MinValue;
			MaxValue = int.MaxValue;
			// A bare field node is the short form holding only the base number.
			if (source is OTFieldNode)
			{
				BaseValue = s.Read<int>(source, member: member);
			}
			else
			{
				// Reads into a boxed copy because the reflective reader fills an object, then
				// copies the result back into this struct.
				object boxed = this;
				s.ReflectiveRead(source, boxed, false, progressTracker, member);
				this = (BuffableInt)boxed;
				// Resolves the ID against the loaded rules; this runs only for the long form.
				BuffType = GameApp.Rules.Buffs[BuffTypeID];
			}
		}

		readonly void IBaseSerializable<ObjectTextSerializer, IOTNode>.WriteTo(
			ObjectTextSerializer s,
			IOTNode dest,
			ProgressTracker progressTracker,
			MemberInfo member)
		{
			// Values with a buff ID need the full form; plain values write just the number so the
			// short form round-trips.
			if (BuffTypeID != null)
			{
				s.ReflectiveWrite(dest, this, progressTracker, member);
			}
			else
			{
				s.Write(dest, (object)BaseValue, member: member);
			}
		}

		public static implicit operator BuffableInt(int value)
		{
			return new BuffableInt(value);
		}
	}
}
