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

		/// <summary>
		/// Returns null when no dictionary is given or the name is missing; TryGetValue leaves the
		/// out value null on a miss.
		/// </summary>
		protected override Fast2DArray<float> GetCustomData(IDictionary<string, Fast2DArray<float>>? heightmaps = null)
		{
			if (heightmaps != null)
			{
				heightmaps.TryGetValue(HeightMapName, out Fast2DArray<float>? heightmap);
				return heightmap;
			}
			else
			{
				return null;
			}
		}
	}
}
