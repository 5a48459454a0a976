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
	}
}
