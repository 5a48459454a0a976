/*
 * Holds a Time setting that a buff can change. Without a buff type it acts as a plain Time. With
 * one, GetValue looks up that buff's float among the active buffs and applies it to BaseValue
 * according to BuffMode, then clamps the result to MinValue and MaxValue. Serialization reads
 * either a bare Time field or a full object that names the buff type by ID, and it writes the bare
 * form whenever no buff type ID is set.
 */
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Bullets;
using Halfling.Timing;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;
using Halfling.Serialization.Base;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using System.Collections.Generic;
using Halfling.PortableHashing;
using System;
using Halfling;
using Halfling.ObjectText;

namespace Garvetix.Ships.Buffs;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
struct BuffableTime
	: IObjectTextContentDeserializable, IObjectTextSerializable
{
	[Serialize(InheritMember = true)]
	[PortableHash]
	public Time BaseValue;
	[Serialize(Alias = "BuffType")]
	[PortableHash]
	public string? BuffTypeID;
	/// <summary>
	/// Not serialized; it is resolved from BuffTypeID after an object-form read.
	/// </summary>
	public BuffType? BuffType;
	[Serialize(Optional = true)]
	[PortableHash]
	BuffValueMode BuffMode;
	[Serialize(Optional = true, InheritMember = true)]
	[PortableHash]
	public Time MinValue;
	[Serialize(Optional = true, InheritMember = true)]
	[PortableHash]
	public Time MaxValue;

	public readonly bool IsBuffable => BuffType is not null;
	public readonly bool IsDefault => BaseValue == default && BuffType is null;

	/// <summary>
	/// Replace mode and infinite bounds are the defaults, so clamping changes nothing for an
	/// unbuffed value.
	/// </summary>
	public BuffableTime(Time value)
	{
		BaseValue = value;
		BuffTypeID = null;
		BuffType = null;
		BuffMode = BuffValueMode.Replace;
		MinValue = Time.NegativeInfinity;
		MaxValue = Time.PositiveInfinity;
	}

	public readonly Time GetValue(Part? part) => GetValue(part?.Buffs);

	public readonly Time GetValue(BlueprintPart? part) => GetValue(part?.Buffs);
	
	public readonly Time GetValue(Bullet? bullet) => GetValue(bullet?.Buffs);

	public readonly Time GetValue(HitEffectParams? effectParams) => GetValue(effectParams?.Buffs);


	public readonly Time GetValue(MediaEffectParams? effectParams) => GetValue(effectParams?.Buffs);

	public readonly Time GetValue(IReadOnlyDictionary<BuffType, float>? buffs)
	{
		// With no buff type, no buff dictionary, or no entry for this type, BaseValue is returned
		// without clamping.
		if (BuffType is null || buffs is null || !buffs.TryGetValue(BuffType, out float buff)) {
			return BaseValue;
		}

		// For example, Multiply with BaseValue 2 and a buff of 1.5 gives 3. Lerp ignores BaseValue
		// and places the buff between MinValue and MaxValue.
		Time value = BuffMode switch {
			BuffValueMode.Replace => buff,
			BuffValueMode.Add => BaseValue + buff,
			BuffValueMode.Subtract => BaseValue - buff,
			BuffValueMode.Multiply => BaseValue * buff,
			BuffValueMode.Divide => BaseValue / buff,
			BuffValueMode.Lerp => Mathx.Lerp(MinValue, MaxValue, buff),
			_ => throw new ArgumentOutOfRangeException()
		};

		return Mathx.Clamp(value, MinValue, MaxValue);
	}

	public void ReadContentFrom(ObjectTextSerializer s, IOTNode source, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
	{
		// Fields are reset first, so optional members missing from the source keep the
		// constructor's defaults.
		BuffTypeID = null;
		BuffType = null;
		BuffMode = BuffValueMode.Replace;
		MinValue = Time.NegativeInfinity;
		MaxValue = Time.PositiveInfinity;
		if (source is OTFieldNode) {
			BaseValue = s.Read<Time>(source, member: member);
		} else {
			// The struct is boxed so the reflective reader can fill its fields, then it is unboxed
			// back into this.
			object tmp = this;
			s.ReflectiveRead(source, tmp, progressTracker: progressTracker, member: member);
			this = (BuffableTime)tmp;
			// Only the object form names a buff type, and it is resolved here by its ID.
			BuffType = GameApp.Rules.Buffs[BuffTypeID!];
		}
	}

	public readonly void WriteTo(ObjectTextSerializer s, IOTNode dest, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
	{
		// A value with no buff type ID is written as a bare Time, which the field-node branch of
		// ReadContentFrom reads back.
		if (BuffTypeID is not null) {
			s.ReflectiveWrite(dest, this, progressTracker: progressTracker, member: member);
		} else {
			s.Write(dest, BaseValue, member: member);
		}
	}

	public static implicit operator BuffableTime(Time value) => new(value);
	public static implicit operator BuffableTime(float value) => new(value);
}
