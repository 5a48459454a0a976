/*
 * Produces a per-pixel value from two-dimensional Perlin noise. GetValue scales the pixel position
 * into the unit square and samples PerlinNoise there with the given seed. EdgeEffects then adjusts
 * the sample in place before it goes back to the base layer.
 */
using Garvetix.Generators.Textures;
using Halfling.Developer.Editing;
using Halfling.Generation;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Textures
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Perlin")]
    [ReflectiveEditing(Explicit = true)]
    internal class PerlinTextureLayer : BaseValueMapTextureLayer<object>
    {
        public PerlinTextureLayer()
        {

        }

        [GenericConstructor]
        public PerlinTextureLayer(GenericSerialReader reader, ProgressTracker pt) :
            base(reader, pt)
        {
        }

        [Serialize(ReadContentOnly = true)]
        [Editable]
        public PerlinNoise2D PerlinNoise { get; } = new PerlinNoise2D() { GridSize = new(4, 4) };

        [Serialize(ReadContentOnly = true, Optional = true)]
        [Editable]
        public PerlinNoiseEdgeEffects EdgeEffects { get; } = new();

        protected override float GetValue(int x, int y, IntVector2 textureSize, uint seed, object customData)
        {
            // u and v run from 0 up to just below 1: on a 256-wide texture, x = 128 gives u = 0.5
            // and x = 255 gives about 0.996.
            float u = (float)x / (float)textureSize.X;
            float v = (float)y / (float)textureSize.Y;
            float result = PerlinNoise.GetValue(u, v, seed);
            EdgeEffects.ModifyValue(ref result, u, v);
            return result;
        }
    }
}
