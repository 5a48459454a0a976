/*
 * Supplies heights for the base normals layer from Perlin noise sampled at the pixel's normalised
 * position and reshaped by the edge effects.
 */
using Halfling.Developer.Editing;
using Halfling.Generation;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Generators.Textures
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "PerlinNormals")]
	[ReflectiveEditing(Explicit = true)]
	internal class PerlinNormalsTextureLayer : BaseNormalsTextureLayer<object>
	{
		[Serialize(ReadContentOnly = true)]
		[Editable]
		public PerlinNoise2D PerlinNoise { get; } = new() { GridSize = new(4, 4) };

		[Serialize(Optional = true, ReadContentOnly = true)]
		[Editable]
		public PerlinNoiseEdgeEffects EdgeEffects { get; } = new();

		protected override float GetHeight(int x, int y, IntVector2 textureSize, uint seed, object customData)
		{
			// Dividing by the texture size maps pixels to positions from 0 up to but not including
			// 1, the same sampling the Perlin height map layer uses.
			float xf = (float)x / textureSize.X;
			float yf = (float)y / textureSize.Y;

			float h = PerlinNoise.GetValue(xf, yf, seed);
			EdgeEffects.ModifyValue(ref h, xf, yf);

			return h;
		}
	}
}
