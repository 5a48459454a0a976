/*
 * Produces a linear gradient by projecting each pixel onto a direction vector and placing that
 * projection between the smallest and largest projections of the four texture corners, which bound
 * every pixel's projection. The lowest corner maps to -1 and the highest to 1.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Linq;

namespace Garvetix.Generators.Textures
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Gradient")]
	[ReflectiveEditing(Explicit = true)]
	internal class GradientTextureLayer : BaseValueMapTextureLayer<object>
	{
		[Serialize(Optional = true)]
		[Editable]
		public Direction GradientDirection = Direction.Right;

		[Serialize(Optional = true)]
		[Editable]
		public float GradientScale = 1.0f;

		public GradientTextureLayer()
		{
		}

		[GenericConstructor]
		public GradientTextureLayer(GenericSerialReader reader, ProgressTracker pt) : base(reader, pt)
		{
		}

		protected override float GetValue(int x, int y, IntVector2 textureSize, uint seed, object customData)
		{
			var n = Vector2.FromAngle((float)GradientDirection);

			// Calculate our min and max values, so that we can apply the scale
			float topLeft = MinMaxDot(0, 0, n);
			float topRight = MinMaxDot(textureSize.X, 0, n);
			float bottomLeft = MinMaxDot(0, textureSize.Y, n);
			float bottomRight = MinMaxDot(textureSize.X, textureSize.Y, n);

			float minValue = Mathx.Min(Mathx.Min(topLeft, topRight), Mathx.Min(bottomLeft, bottomRight));
			float maxValue = Mathx.Max(Mathx.Max(topLeft, topRight), Mathx.Max(bottomLeft, bottomRight));

			// Only the pixel's projection is divided by GradientScale, not the corner extremes:
			// for n = (1, 0) and width 100, x = 25 gives 0.25 and so -0.5 at scale 1, but 0.125
			// and so -0.75 at scale 2. A scale of 0 yields infinity or NaN rather than an
			// exception.
			var v = MinMaxDot(x, y, n) / GradientScale;
			return Mathx.Lerp(-1.0f, 1.0f, Mathx.InverseLerp(minValue, maxValue, v));

			static float MinMaxDot(int xx, int yy, Vector2 n)
				=> new Vector2(xx, yy).Dot(ref n);
		}
	}
}
