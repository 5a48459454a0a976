/*
 * Serializable record of a color replacement from one color to another; Reverse swaps the pair to
 * give the change back.
 */
using System;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Ships.Paint;

[ReflectiveSerialization(Explicit = true)]
internal record struct ColorChange(Color FromColor, Color ToColor) : IEquatable<ColorChange>
{
	[Serialize]
	public Color FromColor = FromColor;

	[Serialize]
	public Color ToColor = ToColor;

	public readonly ColorChange Reverse()
	{
		return new ColorChange(ToColor, FromColor);
	}
}
