/*
 * Swirls the heightmap inside round decals centred where the base layer asks. ApplyDecal snapshots
 * the heightmap before each decal. ApplyDecalPixel reads rotated source positions from that
 * snapshot and writes through ApplyValue. The snapshot is dropped once the decal is done.
 */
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

        [ThreadStatic]
        private static Fast2DArray<float>? s_copiedHeightmap;

        protected override void ApplyDecal(Rand rand, Fast2DArray<float> heightmap, Vector2 loc)
        {
            // Pixels must read heights as they were before this decal; reading the live map would
            // pick up values already moved earlier in the same decal.
            s_copiedHeightmap = heightmap.Clone();
            base.ApplyDecal(rand, heightmap, loc);
            s_copiedHeightmap = null;
        }

        protected override Rect CreateDecal(Rand rand, Vector2 loc, float radius)
            => new Rect(loc.X - radius, loc.Y - radius, radius * 2, radius * 2);

        /// <summary>
        /// Turns the heights around the decal's centre, by SwirlAmount radians at the centre and
        /// less towards the rim, where it is 0; SwirlExponent shapes the falloff.
        /// </summary>
        protected override void ApplyDecalPixel(in Rect decal, Fast2DArray<float> heightmap, int x, int y)
        {
            var center = decal.Center;
            float radius = decal.Width / 2;
            var offset = new Vector2(x + 0.5f, y + 0.5f) - center;
            // Pixels at or beyond the radius, such as the rect's corners, get angle 0 and copy
            // their own snapshot value. With SwirlAmount 2 and exponent 1, a pixel halfway out
            // turns by 1 radian.
            float t = 1 - Mathx.Clamp01(offset.Length / radius);
            float angle = SwirlAmount * Mathx.Pow(t, SwirlExponent);
            var source = center + offset.RotateAroundOrigin(-angle);
            // Source positions that fall outside the map are clamped to the nearest edge cell.
            int sx = Mathx.Clamp((int)Mathx.Floor(source.X), 0, s_copiedHeightmap!.Width - 1);
            int sy = Mathx.Clamp((int)Mathx.Floor(source.Y), 0, s_copiedHeightmap.Height - 1);
            ApplyValue(s_copiedHeightmap[sx, sy], heightmap, x, y);
        }
    }
}
