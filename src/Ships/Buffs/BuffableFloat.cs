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
	/// A float value that can be buffed and modified
	/// </summary>
	[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
	internal struct BuffableFloat : IObjectTextContentDeserializable, IObjectTextSerializable
	{
		/// <summary>
		/// The starting value of this float, before any buffs are applied
		/// </summary>
		[Serialize(InheritMember = true), PortableHash]
		public float BaseValue;

		/// <summary>
		/// The ID of the BuffType of this buff
		/// </summary>
		[Serialize(Alias = "BuffType"), PortableHash]
		public string BuffTypeID;

		/// <summary>
		/// The BuffType of this BuffableFloat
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
		public float MinValue;

		/// <summary>
		/// Sets the maximum limit for the buffed value
		/// </summary>
		[Serialize(Optional = true, InheritMember = true), PortableHash]
		public float MaxValue;

		/// <summary>
		/// Whether this float has a BuffType and can get a buffed value
		/// </summary>
		public readonly bool IsBuffable => BuffType != null;

		/// <summary>
		/// Whether this float has a zero BaseValue and no BuffType, and is the same as not having a BuffableFloat
		/// </summary>
		public readonly bool IsDefault => (BaseValue.Equals(0) && BuffType == null);

		/// <summary>
		/// Creates a simple float that will always be the same value, without any buffs
		/// </summary>
		public BuffableFloat(float value)
		{
			// Infinite limits make the clamp in GetValue a no-op for plain values.
			BaseValue = value;
			BuffTypeID = null;
			BuffType = null;
			BuffMode = BuffValueMode.Replace;
			MinValue = float.NegativeInfinity;
			MaxValue = float.PositiveInfinity;
		}

		/// <summary>
		/// Gets the buffed value, using the buffs from the given Part
		/// </summary>
		public readonly float GetValue(Part part)
		{
			return GetValue(part?.Buffs);
		}

		/// <summary>
		/// Gets the buffed value, using the buffs from the given Blueprint Part
		/// </summary>
		public readonly float GetValue(BlueprintPart part)
		{
			return GetValue(part?.Buffs);
		}

		/// <summary>
		/// Gets the buffed value, using the buffs from the given Bullet
		/// </summary>
		public readonly float GetValue(Bullet bullet)
		{
			return GetValue((IReadOnlyDictionary<BuffType, float>)bullet?.Buffs);
		}

		/// <summary>
		/// Gets the buffed value, using the buffs from the given HitEffectParams
		/// </summary>
		public readonly float GetValue(HitEffectParams effectParams)
		{
			return GetValue((IReadOnlyDictionary<BuffType, float>)effectParams?.Buffs);
		}

		/// <summary>
		/// Gets the buffed value, using the buffs from the given MediaEffectParams
		/// </summary>
		public readonly float GetValue(MediaEffectParams effectParams)
		{
			return GetValue((IReadOnlyDictionary<BuffType, float>)effectParams?.Buffs);
		}

		/// <summary>
		/// Gets the buffed value, using the buffs from the given dictionary
		/// </summary>
		/// <param name="buffs">A mapping from each BuffType to its value</param>
		public readonly float GetValue(IReadOnlyDictionary<BuffType, float> buffs)
		{
			// Without a BuffType, a buff map, or an entry for this type, the base value is
			// returned unclamped.
			if (BuffType == null || buffs == null || !buffs.TryGetValue(BuffType, out float buffValue)) return BaseValue;
			// Divide by a zero buff gives infinity or NaN before the clamp.
			float value = BuffMode switch
			{
				BuffValueMode.Replace => buffValue,
				BuffValueMode.Add => BaseValue + buffValue,
				BuffValueMode.Subtract => BaseValue - buffValue,
				BuffValueMode.Multiply => BaseValue * buffValue,
				BuffValueMode.Divide => BaseValue / buffValue,
				BuffValueMode.Lerp => Mathx.Lerp(MinValue, MaxValue, buffValue),
				_ => throw new ArgumentOutOfRangeException()
			};
			// Every mode result is clamped, so Multiply of 4 by 3 with MaxValue 10 yields 10.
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
			MinValue = float.NegativeInfinity;
			MaxValue = float.PositiveInfinity;
			// A bare field node is the short form holding only the base number.
			if (source is OTFieldNode)
			{
				BaseValue = s.Read<float>(source, member: member);
			}
			else
			{
				// Reads into a boxed copy because the reflective reader fills an object, then
				// copies the result back into this struct.
				object boxed = this;
				s.ReflectiveRead(source, boxed, false, progressTracker, member);
				this = (BuffableFloat)boxed;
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

		public static implicit operator BuffableFloat(float value)
		{
			return new BuffableFloat(value);
		}
	}
}
