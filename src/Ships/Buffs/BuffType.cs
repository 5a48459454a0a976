/*
 * Describes one buff type loaded by reflective serialization, with its ID taken from the key of
 * the entry being read. The fields that shape the value, combine mode, base, bounds, exponent and
 * multiplier, are also marked for portable hashing. Icon, text and colour fields are serialized
 * but left out of the hash. All serialized fields are optional, so unset ones keep their
 * initializers.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Graphics;

namespace Garvetix.Ships.Buffs;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class BuffType
{
	public readonly string BuffID;
	
	[Serialize(Optional = true)]
	[PortableHash]
	public Buffs.BuffCombineMode CombineMode;
	[Serialize(Optional = true)]
	[PortableHash]
	public float BaseValue;
	
	[Serialize(Optional = true)]
	[PortableHash]
	public float MinValue = float.NegativeInfinity;
	[Serialize(Optional = true)]
	[PortableHash]
	public float MaxValue = float.PositiveInfinity;
	
	[Serialize(Optional = true)]
	[PortableHash]
	public float Exponent = 1f;
	[Serialize(Optional = true)]
	[PortableHash]
	public float Multiplier = 1f;
	
	[Serialize(Optional = true)]
	public ISprite Icon;
	[Serialize(Optional = true)]
	public string IconTextFormatKey;
	[Serialize(Optional = true)]
	public float IconTextAdd;
	[Serialize(Optional = true)]
	public float IconTextMultiply = 1f;
	[Serialize(Optional = true)]
	public bool ShowIconTextForZeroValue = true;
	
	[Serialize(Optional = true)]
	public Color RectBorderColor;
	[Serialize(Optional = true)]
	public Color RectFillColor;

	[GenericConstructor]
	public BuffType(GenericSerialReader reader)
	{
		// BuffID comes from the current operation's "Key" object rather than from the data, and is
		// readonly, so it is set only here before ReflectiveRead fills the other fields.
		BuffID = (string)SerialState.CurrentOperation.GetCustomObject("Key");
		reader.ReflectiveRead(this);
	}
}
