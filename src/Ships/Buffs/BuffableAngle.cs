using Garvetix.Bullets;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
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
	/// An angle value that can be buffed and modified
	/// </summary>
	[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
	internal struct BuffableAngle : IObjectTextContentDeserializable, IObjectTextSerializable
	{
		/// <summary>
		/// The starting value of this angle, before any buffs are applied
		/// </summary>
		[Serialize(InheritMember = true), PortableHash]
		public Angle BaseValue;

		/// <summary>
		/// The ID of the BuffType of this buff
		/// </summary>
		[Serialize(Alias = "BuffType"), PortableHash]
		public string BuffTypeID;

		/// <summary>
		/// The BuffType of this BuffableAngle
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
		public Angle MinValue;

		/// <summary>
		/// Sets the maximum limit for the buffed value
		/// </summary>
		[Serialize(Optional = true, InheritMember = true), PortableHash]
		public Angle MaxValue;

		/// <summary>
		/// Whether this angle has a BuffType and can get a buffed value
		/// </summary>
		public readonly bool IsBuffable => BuffType != null;

		/// <summary>
		/// Whether this angle has a zero BaseValue and no BuffType, and is the same as not having a BuffableAngle
		/// </summary>
		public readonly bool IsDefault => (BaseValue == Angle.Zero && BuffType == null);

		/// <summary>
		/// Creates a simple angle that will always be the same value, without any buffs
		/// </summary>
		public BuffableAngle(float value)
		{
			// Infinite limits make the clamp in GetValue a no-op for plain values.
			BaseValue = (Angle)value;
			BuffTypeID = null;
			BuffType = null;
			BuffMode = BuffValueMode.Replace;
			MinValue = (Angle)float.NegativeInfinity;
			MaxValue = (Angle)float.PositiveInfinity;
		}

		/// <summary>
		/// Gets the buffed value, using the buffs from the given Part
		/// </summary>
		public readonly Angle GetValue(Part part)
		{
			return GetValue(part?.Buffs);
		}

		/// <summary>
		/// Gets the buffed value, using the buffs from the given Blueprint Part
		/// </summary>
		public readonly Angle GetValue(BlueprintPart part)
		{
			return GetValue(part?.Buffs);
		}

		/// <summary>
		/// Gets the buffed value, using the buffs from the given Bullet
		/// </summary>
		public readonly Angle GetValue(Bullet bullet)
		{
			return GetValue((IReadOnlyDictionary<BuffType, float>)bullet?.Buffs);
		}

		/// <summary>
		/// Gets the buffed value, using the buffs from the given HitEffectParams
		/// </summary>
		public readonly Angle GetValue(HitEffectParams effectParams)
		{
			return GetValue((IReadOnlyDictionary<BuffType, float>)effectParams?.Buffs);
		}

		/// <summary>
		/// Gets the buffed value, using the buffs from the given MediaEffectParams
		/// </summary>
		public readonly Angle GetValue(MediaEffectParams effectParams)
		{
			return GetValue((IReadOnlyDictionary<BuffType, float>)effectParams?.Buffs);
		}

		/// <summary>
		/// Gets the buffed value, using the buffs from the given dictionary
		/// </summary>
		/// <param name="buffs">A mapping from each BuffType to its value</param>
		public readonly Angle GetValue(IReadOnlyDictionary<BuffType, float> buffs)
		{
			// Without a BuffType, a buff map, or an entry for this type, the base value is
			// returned unclamped.
			if (BuffType == null || buffs == null || !buffs.TryGetValue(BuffType, out float buffValue)) return BaseValue;
			float value = BuffMode switch
			{
				BuffValueMode.Replace => buffValue,
				BuffValueMode.Add => (float)BaseValue + buffValue,
				BuffValueMode.Subtract => (float)BaseValue - buffValue,
				BuffValueMode.Multiply => (float)BaseValue * buffValue,
				BuffValueMode.Divide => (float)BaseValue / buffValue,
				BuffValueMode.Lerp => Mathx.Lerp((float)MinValue, (float)MaxValue, buffValue),
				_ => throw new ArgumentOutOfRangeException()
			};
			// Every mode result is clamped, so a Replace of 90 with MaxValue 45 yields 45.
			return (Angle)Mathx.Clamp(value, (float)MinValue, (float)MaxValue);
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
			MinValue = (Angle)float.NegativeInfinity;
			MaxValue = (Angle)float.PositiveInfinity;
			// A bare field node is the short form holding only the base angle.
			if (source is OTFieldNode)
			{
				BaseValue = s.Read<Angle>(source, member: member);
			}
			else
			{
				// Reads into a boxed copy because the reflective reader fills an object, then
				// copies the result back into this struct.
				object boxed = this;
				s.ReflectiveRead(source, boxed, false, progressTracker, member);
				this = (BuffableAngle)boxed;
				// Resolves the ID against the loaded rules; this runs only for the long form,
				// where a BuffType is expected.
				BuffType = GameApp.Rules.Buffs[BuffTypeID];
			}
		}

		readonly void IBaseSerializable<ObjectTextSerializer, IOTNode>.WriteTo(
			ObjectTextSerializer s,
			IOTNode dest,
			ProgressTracker progressTracker,
			MemberInfo member)
		{
			// Values with a buff ID need the full form; plain values write just the angle so the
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

		/// <summary>
		/// Lets a plain Angle be used wherever a BuffableAngle is expected, with no buff and open
		/// limits.
		/// </summary>
		public static implicit operator BuffableAngle(Angle value)
		{
			return new BuffableAngle((float)value);
		}
	}
}
