using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Ships.Rendering
{
    /// <summary>
    /// How AtlasTools packs a set of sprites into atlas textures: the size of each atlas page, the
    /// empty pixels kept around every frame, and the textures' mip levels and sampling.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    internal class AtlasTextureParams
    {
        [Serialize(Optional = true)]
        public IntVector2 Size = new IntVector2(2048, 2048);

        /// <summary>
        /// Keeps neighbouring frames from bleeding into each other when sampled.
        /// </summary>
        [Serialize(Optional = true)]
        public int Padding = 2;

        [Serialize(Optional = true)]
        public int MipLevels = 1;

        [Serialize(Optional = true)]
        public TextureSampleMode SampleMode = TextureSampleMode.Default;
    }
}
