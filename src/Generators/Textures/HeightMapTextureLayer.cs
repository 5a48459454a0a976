/*
 * Turns a height map, looked up in the heightmaps dictionary by HeightMapName, into per-pixel
 * values for the base value-map layer. GetCustomData does the lookup and GetValue reads one cell
 * per pixel.
 */
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Collections.Generic;

namespace Garvetix.Generators.Textures
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Heightmap")]
	[ReflectiveEditing(Explicit = true)]
	internal class HeightMapTextureLayer : BaseValueMapTextureLayer<Fast2DArray<float>>
	{
		[Serialize(Optional = true)]
		[Editable(MultiLine = false)]
		public string HeightMapName { get; set; } = "";

		[Serialize(Optional = true)]
		[Editable]
		public float HeightExponent = 1.0f;

		public HeightMapTextureLayer()
		{
		}

		[GenericConstructor]
		public HeightMapTextureLayer(GenericSerialReader reader, ProgressTracker pt) : base(reader, pt)
		{
		}

		protected override Fast2DArray<float> GetCustomData(IDictionary<string, Fast2DArray<float>>? heightmaps = null)
		{
			if (heightmaps != null)
			{
				// An unknown name leaves heightmap null, so GetValue then returns 0 for every
				// pixel.
				heightmaps.TryGetValue(HeightMapName, out Fast2DArray<float>? heightmap);
				return heightmap;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// The height at the pixel, raised to HeightExponent with its sign kept; a missing height
		/// map reads as 0. Height maps are made at the texture's size.
		/// </summary>
		protected override float GetValue(int x, int y, IntVector2 textureSize, uint seed, Fast2DArray<float> customData)
		{
			if (customData == null)
			{
				return 0;
			}
			float h = customData[x, y];
			// Raising the magnitude and restoring the sign avoids a negative base: h = -0.5 with
			// exponent 2 gives -0.25, not 0.25.
			return h < 0 ? -Halfling.Mathx.Pow(-h, HeightExponent) : Halfling.Mathx.Pow(h, HeightExponent);
		}
	}
}
