using Halfling.Developer.Editing;
using Halfling.Performance;
using Halfling.Serialization;
using System.Collections.Generic;

namespace Garvetix.Generators.Textures
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "HeightmapToNormals")]
	[ReflectiveEditing(Explicit = true)]
	internal class HeightMapToNormalsTextureLayer : BaseNormalsTextureLayer<Fast2DArray<float>>
	{
		/// <summary>
		/// Null when no dictionary is supplied or HeightMapName has no entry.
		/// </summary>
		protected override Fast2DArray<float>? GetCustomData(IDictionary<string, Fast2DArray<float>>? heightmaps = null)
		{
			if (heightmaps != null && heightmaps.TryGetValue(HeightMapName, out Fast2DArray<float>? heightmap))
			{
				return heightmap;
			}
			else
			{
				return null;
			}
		}

		[Serialize(Optional = true)]
		[Editable(MultiLine = false)]
		public string HeightMapName { get; set; } = "";

		[Serialize(Optional = true)]
		[Editable]
		public float HeightExponent = 1.0f;

		public HeightMapToNormalsTextureLayer()
		{
		}

		/// <summary>
		/// The height at the pixel, raised to HeightExponent with its sign kept; a missing height
		/// map reads as flat. Height maps are made at the texture's size.
		/// </summary>
		protected override float GetHeight(int x, int y, Halfling.Geometry.IntVector2 textureSize, uint seed, Fast2DArray<float>? customData)
		{
			if (customData == null)
			{
				return 0;
			}
			float h = customData[x, y];
			return h < 0 ? -Halfling.Mathx.Pow(-h, HeightExponent) : Halfling.Mathx.Pow(h, HeightExponent);
		}
	}
}
