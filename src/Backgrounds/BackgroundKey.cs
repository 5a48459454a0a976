/*
 * Identifies a generated background by its style ID and seed, with value equality over both fields
 * and matching == and != operators.
 */
using Garvetix.Data;
using Halfling.Serialization;
using System;

namespace Garvetix.Backgrounds
{
	[ReflectiveSerialization(Explicit = true)]
	readonly struct BackgroundKey : IEquatable<BackgroundKey>
	{
		[Serialize] public readonly ID<BackgroundStyleRules> Style;
		[Serialize] public readonly ulong Seed;

		public BackgroundKey(ID<BackgroundStyleRules> style, ulong seed)
		{
			Style = style;
			Seed = seed;
		}

		public bool Equals(BackgroundKey other) => Style == other.Style && Seed == other.Seed;
		public override bool Equals(object? obj) => obj is BackgroundKey other ? Equals(other) : false;

		public override int GetHashCode()
		{
			unchecked
			{
				// Multiplying the style hash by 397 before the XOR keeps equal style and seed
				// hashes from cancelling to zero; unchecked lets the product wrap.
				return (Style.GetHashCode() * 397) ^ Seed.GetHashCode();
			}
		}

		public override string ToString() => $"Style: {Style}, Seed: {Seed}";
		public static bool operator ==(BackgroundKey bk1, BackgroundKey bk2) => bk1.Equals(bk2);
		public static bool operator !=(BackgroundKey bk1, BackgroundKey bk2) => !bk1.Equals(bk2);
	}
}
