using Garvetix.Generators.Textures;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Generators.Textures
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Swirls")]
    [ReflectiveEditing(Explicit = true)]
    internal class SwirlTextureLayer : BaseDecalsTextureLayer<Rect>
    {
        [Serialize(Optional = true)]
        [Editable]
        public float SwirlAmount { get; set; }

        [Serialize(Optional = true)]
        [Editable]
        public float SwirlExponent { get; set; } = 1f;

        /// <summary>
        /// Per-thread snapshot, so concurrent decals each keep their own copy.
        /// </summary>
        [ThreadStatic]
        private static TextureData? s_copiedData;

        protected override void ApplyDecal(Rand rand, TextureData td, UnmanagedFast2DArray<byte> clippingMask, Vector2 loc)
        {
            // The clone is taken before the decal is applied and disposed right after; it is
            // disposed only if the base call returns normally.
            s_copiedData = td.Clone();
            base.ApplyDecal(rand, td, clippingMask, loc);
            s_copiedData.Dispose();
            s_copiedData = null;
        }
    }
}
