/*
 * Swirls the texture inside round decals in the same way as the heightmap swirl. ApplyDecal clones
 * the texture data before each decal. ApplyDecalPixel samples rotated positions from the clone and
 * writes through ApplyColor with the clipping mask. The clone is disposed once the decal is
 * finished.
 */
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

        [ThreadStatic]
        private static TextureData? s_copiedData;

        protected override void ApplyDecal(Rand rand, TextureData td, UnmanagedFast2DArray<byte> clippingMask, Vector2 loc)
        {
            s_copiedData = td.Clone();
            base.ApplyDecal(rand, td, clippingMask, loc);
            // Disposing right after the decal keeps at most one clone alive per thread, and
            // clearing the field keeps later code from reaching a disposed object.
            s_copiedData.Dispose();
            s_copiedData = null;
        }

        protected override Rect CreateDecal(Rand rand, Vector2 loc, float radius)
            => new Rect(loc.X - radius, loc.Y - radius, radius * 2, radius * 2);

        /// <summary>
        /// Turns the picture around the decal's centre, by SwirlAmount radians at the centre and
        /// less towards the rim, where it is 0; SwirlExponent shapes the falloff.
        /// </summary>
        protected override void ApplyDecalPixel(in Rect decal, TextureData td, UnmanagedFast2DArray<byte> clippingMask, int x, int y)
        {
            var center = decal.Center;
            float radius = decal.Width / 2;
            var offset = new Vector2(x + 0.5f, y + 0.5f) - center;
            // t is 1 at the centre and 0 from the radius outward, so the rotation fades towards
            // the rim; rotating by the negative angle finds where each pixel's colour comes from.
            float t = 1 - Mathx.Clamp01(offset.Length / radius);
            float angle = SwirlAmount * Mathx.Pow(t, SwirlExponent);
            var source = center + offset.RotateAroundOrigin(-angle);
            int sx = Mathx.Clamp((int)Mathx.Floor(source.X), 0, s_copiedData!.PixelSize.X - 1);
            int sy = Mathx.Clamp((int)Mathx.Floor(source.Y), 0, s_copiedData.PixelSize.Y - 1);
            ApplyColor(s_copiedData[sx, sy, 0], td, clippingMask, x, y);
        }
    }
}
