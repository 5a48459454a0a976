/*
 * Builds a texture by running an ordered list of layers over one shared RGBA8 buffer. Generate
 * allocates the pixel data and a byte clipping mask of the requested size, fills the pixels with
 * BaseColor and clears the mask. It hands both to each enabled layer in list order, then
 * optionally builds mipmaps, compresses, and creates the texture with SampleMode. The cancellation
 * token is checked between stages, and null is returned once it is set.
 */
using Garvetix.Generators.Textures;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Textures
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectiveEditing(Explicit = true)]
    internal class TextureGenerator
    {
        [Serialize(Optional = true)]
        [Editable]
        public TextureSampleMode SampleMode { get; set; } = Halfling.App.Graphics.Textures.DefaultSampleMode;

        [Serialize(Optional = true)]
        [Editable]
        public IntColor BaseColor { get; set; } = IntColor.Black;

        [Serialize(ReadContentOnly = true)]
        [Editable(ElementsPolymorphic = true)]
        public List<TextureLayer> Layers { get; } = new();

        public Texture Generate(IntVector2 size, uint seed, bool multiThreaded = true, int mipLevels = 1, CompressionFormat compression = CompressionFormat.Unchanged, PerformanceMode perfMode = PerformanceMode.Default, IDictionary<string, Fast2DArray<float>>? heightmaps = null)
        {
            // A default token can never be cancelled, so the other overload cannot return null
            // here, and the null-forgiving operator only silences the nullable warning.
            return Generate(size, seed, default(CancellationToken), multiThreaded, mipLevels, compression, perfMode, heightmaps)!;
        }

        public Texture? Generate(IntVector2 size, uint seed, CancellationToken cancellationToken, bool multiThreaded = true, int mipLevels = 1, CompressionFormat compression = CompressionFormat.Unchanged, PerformanceMode perfMode = PerformanceMode.Default, IDictionary<string, Fast2DArray<float>>? heightmaps = null)
        {
            // Both buffers are disposed on every exit, including the early null returns.
            using (TextureData td = new TextureData(size, 1, TextureFormat.R8G8B8A8))
            using (UnmanagedFast2DArray<byte> clippingMask = new UnmanagedFast2DArray<byte>(size.X, size.Y))
            {
                td.Clear(BaseColor);
                clippingMask.Clear();

                if (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }

                for (int i = 0; i < Layers.Count; i++)
                {
                    TextureLayer layer = Layers[i];
                    // Null entries and disabled layers are skipped. Each layer works on what
                    // earlier layers left in td and clippingMask, so list order matters.
                    if (layer != null && layer.Enabled)
                    {
                        layer.ApplyTo(td, clippingMask, seed, cancellationToken, multiThreaded, heightmaps);
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        return null;
                    }
                }

                // With the default of 1, no mipmaps are built.
                if (mipLevels != 1)
                {
                    td.CreateMipmaps(mipLevels);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }

                td.Compress(compression);

                if (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }

                return Halfling.App.Graphics.Textures.Create(td, SampleMode, perfMode: perfMode);
            }            
        }
    }
}
