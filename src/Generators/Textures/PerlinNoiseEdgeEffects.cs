/*
 * Adjusts a noise value by position so that each edge of the area can push values up or down. For
 * each edge in turn (left, right, top, then bottom), a weight is computed from the normalised
 * position. The edge's Add, scaled by that weight, is added, and the value is then multiplied by a
 * factor moving from 1 toward the edge's Multiply by the same weight.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Serialization;

namespace Garvetix.Generators.Textures
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	public class PerlinNoiseEdgeEffects
	{
		[Serialize(AlternateAliases = new[] { "LeftEdgeEffect" }, Optional = true)]
		[Editable]
		public float LeftAdd = 0.0f;

		[Serialize(Optional = true)]
		[Editable]
		public float LeftMultiply = 1.0f;

		[Serialize(AlternateAliases = new[] { "LeftEdgeEffectExponent" }, Optional = true)]
		[Editable]
		public float LeftExponent = 1.0f;

		[Serialize(AlternateAliases = new[] { "RightEdgeEffect" }, Optional = true)]
		[Editable]
		public float RightAdd = 0.0f;

		[Serialize(Optional = true)]
		[Editable]
		public float RightMultiply = 1.0f;

		[Serialize(AlternateAliases = new[] { "RightEdgeEffectExponent" }, Optional = true)]
		[Editable]
		public float RightExponent = 1.0f;

		[Serialize(AlternateAliases = new[] { "TopEdgeEffect" }, Optional = true)]
		[Editable]
		public float TopAdd = 0.0f;

		[Serialize(Optional = true)]
		[Editable]
		public float TopMultiply = 1.0f;

		[Serialize(AlternateAliases = new[] { "TopEdgeEffectExponent" }, Optional = true)]
		[Editable]
		public float TopExponent = 1.0f;

		[Serialize(AlternateAliases = new[] { "BottomEdgeEffect" }, Optional = true)]
		[Editable]
		public float BottomAdd = 0.0f;

		[Serialize(Optional = true)]
		[Editable]
		public float BottomMultiply = 1.0f;

		[Serialize(AlternateAliases = new[] { "BottomEdgeEffectExponent" }, Optional = true)]
		[Editable]
		public float BottomExponent = 1.0f;

		public void ModifyValue(ref float value, float xf, float yf)
		{
			// The left weight is 1 at xf 0 and 0 at xf 1; for xf 0.25 and exponent 2 it is 0.5625,
			// so LeftAdd 1 adds 0.5625 and LeftMultiply 0 scales by 0.4375.
			float left = Mathx.Pow(1.0f - xf, LeftExponent);
			value += LeftAdd * left;
			// With the defaults of Add 0 and Multiply 1, a step leaves the value unchanged
			// whatever its weight.
			value *= Mathx.UnclampedLerp(1.0f, LeftMultiply, left);

			float right = Mathx.Pow(xf, RightExponent);
			value += RightAdd * right;
			value *= Mathx.UnclampedLerp(1.0f, RightMultiply, right);

			float top = Mathx.Pow(1.0f - yf, TopExponent);
			value += TopAdd * top;
			value *= Mathx.UnclampedLerp(1.0f, TopMultiply, top);

			float bottom = Mathx.Pow(yf, BottomExponent);
			value += BottomAdd * bottom;
			value *= Mathx.UnclampedLerp(1.0f, BottomMultiply, bottom);
		}
	}
}
