/*
 * Holds a ship's roof look: base color, optional base texture name and three decal-layer colors,
 * with value equality and generic serialization. The reader constructor and WriteTo use the same
 * paths and number decal colors from 1, so a written scheme reads back equal. Missing colors read
 * as white and a missing texture as null.
 */
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Paint;

internal class PaintScheme : IEquatable<PaintScheme>, IGenericSerializable
{
	public Halfling.Graphics.Color RoofBaseColor;
	public string? RoofBaseTexture;
	public readonly Halfling.Graphics.Color[] RoofDecalColors = new Halfling.Graphics.Color[3];

	public PaintScheme(Halfling.Graphics.Color roofBaseColor, string? roofBaseTexture, Halfling.Graphics.Color[] roofDecalColors)
	{
		RoofBaseColor = roofBaseColor;
		RoofBaseTexture = roofBaseTexture;
		// Copies only the first three entries; a shorter array throws and extra entries are
		// ignored.
		for (int i = 0; i < RoofDecalColors.Length; i++)
			RoofDecalColors[i] = roofDecalColors[i];
	}

	[GenericConstructor]
	protected PaintScheme(GenericSerialReader reader)
	{
		RoofBaseColor = reader.ReadOptionalFromPath("RoofBaseColor", Halfling.Graphics.Color.White);
		RoofBaseTexture = reader.ReadOptionalFromPath<string>("RoofBaseTexture");
		for (int i = 0; i < RoofDecalColors.Length; i++)
			RoofDecalColors[i] = reader.ReadOptionalFromPath($"RoofDecalColor{i + 1}", Halfling.Graphics.Color.White);
	}

	public bool Equals(PaintScheme? other)
	{
		if (other is null)
			return false;
		if (object.ReferenceEquals(other, this))
			return true;

		// Texture names compare as strings with null equal to null; decal colors compare position
		// by position.
		return RoofBaseColor.Equals(other.RoofBaseColor) && object.Equals(RoofBaseTexture, other.RoofBaseTexture) && RoofDecalColors.SequenceEqual(other.RoofDecalColors);
	}
	public override bool Equals(object? obj)
	{
		return obj is PaintScheme other && Equals(other);
	}
	public override int GetHashCode()
	{
		// Hashes exactly the members Equals compares, so equal schemes hash alike.
		HashCode hashCode = new HashCode();
		hashCode.Add(RoofBaseColor);
		hashCode.Add(RoofBaseTexture);
		for (int i = 0; i < RoofDecalColors.Length; i++)
			hashCode.Add(RoofDecalColors[i]);
		return hashCode.ToHashCode();
	}
	void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
	{
		writer.WriteToPath("RoofBaseColor", RoofBaseColor);
		writer.WriteToPath("RoofBaseTexture", RoofBaseTexture);
		for (int i = 0; i < RoofDecalColors.Length; i++)
			writer.WriteToPath($"RoofDecalColor{i + 1}", RoofDecalColors[i]);
	}

	/// <summary>
	/// object.Equals handles null operands before calling the virtual Equals.
	/// </summary>
	public static bool operator ==(PaintScheme ps1, PaintScheme ps2) => object.Equals(ps1, ps2);
	public static bool operator !=(PaintScheme ps1, PaintScheme ps2) => !object.Equals(ps1, ps2);
}
