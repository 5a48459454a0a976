using Garvetix.Generators.Textures;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Generators.Textures
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Swirl")]
    [ReflectiveEditing(Explicit = true)]
    internal class SwirlHeightMapLayer : BaseDecalsHeightMapLayer<Rect>
    {
        public SwirlHeightMapLayer()
        {
            BlendMode = HeightMapLayerBlendMode.Replace;
        }

        [Serialize(Optional = true)]
        [Editable]
        public float SwirlAmount { get; set; }

        [Serialize(Optional = true)]
        [Editable]
        public float SwirlExponent { get; set; } = 1f;

        /// <summary>
        /// One copy per thread, so decals applied on different threads do not share a snapshot.
        /// </summary>
        [ThreadStatic]
        private static Fast2DArray<float>? s_copiedHeightmap;

        protected override void ApplyDecal(Rand rand, Fast2DArray<float> heightmap, Vector2 loc)
        {
            // Snapshot of the height map taken before the decal is applied, and dropped afterwards
            // so the clone is not kept alive.
            s_copiedHeightmap = heightmap.Clone();
            base.ApplyDecal(rand, heightmap, loc);
            s_copiedHeightmap = null;
        }
    }
}
