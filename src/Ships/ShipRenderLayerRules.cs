/*
 * Serialized settings for one ship render layer. They give a bucket number, a render stage, atlas
 * parameters, optional materials for the stencil, diffuse, normals, light and ghost passes, and
 * flags that limit when or how the layer is drawn. Layers compare by UniqueBucket, so sorting a
 * collection of them puts lower bucket numbers first.
 */
using Garvetix.Ships.Rendering;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;

namespace Garvetix.Ships
{

	[ReflectiveSerialization(Explicit = true)]
	class ShipRenderLayerRules : IComparable<ShipRenderLayerRules>
	{
		[Serialize] public int UniqueBucket;
		[Serialize] public ShipRenderStage RenderStage;
		[Serialize] public AtlasTextureParams AtlasTextureParams;
		[Serialize(Optional = true)] public Material Material;
		[Serialize(Optional = true)] public Material StencilMaterial;
		[Serialize(Optional = true)] public Material DiffuseMaterial;
		[Serialize(Optional = true)] public Material NormalsMaterial;
		[Serialize(Optional = true)] public Material LightMaterial;
		[Serialize(Optional = true)] public Material GhostMaterial;
		[Serialize(Optional = true)] public bool DrawForLocalPlayerOnly;
		[Serialize(Optional = true)] public bool DrawWithFancyLightingOnly;
		[Serialize(Optional = true)] public bool IsRoof;
		[Serialize(Optional = true)] public bool IsIndicators;
		[Serialize(Optional = true)] public float Inflate;
		[Serialize(Optional = true)] public bool HasNormals;

		/// <summary>
		/// Not serialized. Each atlas page keeps its albedo, diffuse and normals textures together
		/// in one tuple.
		/// </summary>
		public (Texture Albedo, Texture Diffuse, Texture Normals)[] AtlasTextures;

		/// <summary>
		/// Implemented explicitly, so it is reachable only through
		/// IComparable&lt;ShipRenderLayerRules&gt;. For example, bucket 3 compared with bucket 5
		/// gives -2, so the first layer sorts earlier.
		/// </summary>
		int IComparable<ShipRenderLayerRules>.CompareTo(ShipRenderLayerRules other)
		{
			// A null other counts as smaller, so null entries sort before every layer.
			if (other == null)
				return +1;
			return UniqueBucket - other.UniqueBucket;
		}

	}

}
