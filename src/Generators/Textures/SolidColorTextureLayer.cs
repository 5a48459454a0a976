/*
 * Fills the whole texture with white. Every pixel goes through ApplyColor together with the
 * clipping mask, either with rows spread over threads by Parallel.For or with a plain loop over
 * rows in order.
 */
using Garvetix.Generators.Textures;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;

namespace Garvetix.Generators.Textures
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SolidColor")]
    [ReflectiveEditing(Explicit = true)]
    internal class SolidColorTextureLayer : TextureLayer
    {
        public override void ApplyTo(TextureData td, UnmanagedFast2DArray<byte> clippingMask, uint seed, CancellationToken cancellationToken, bool multiThreaded, IDictionary<string, Fast2DArray<float>>? heightmaps = null)
        {
            if (td == null)
            {
                throw new ArgumentNullException(nameof(td));
            }
            // ApplyColor takes both buffers for every pixel, so a missing one is rejected before
            // any work starts.
            if (clippingMask == null)
            {
                throw new ArgumentNullException(nameof(clippingMask));
            }

            if (multiThreaded)
            {
                // Each row is one parallel task; once the token is cancelled, Parallel.For stops
                // starting rows and throws OperationCanceledException instead of returning.
                Parallel.For(0, td.PixelSize.Y, new ParallelOptions { CancellationToken = cancellationToken },
                    y =>
                    {
                        for (int x = 0; x < td.PixelSize.X; x++)
                        {
                            ApplyColor(Color.White, td, clippingMask, x, y);
                        }
                    });
            }
            else
            {
                for (int y = 0; y < td.PixelSize.Y; y++)
                {
                    for (int x = 0; x < td.PixelSize.X; x++)
                    {
                        ApplyColor(Color.White, td, clippingMask, x, y);
                    }
                    // Checked after each full row, so an early return leaves only whole rows
                    // painted.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                }
            }
        }
    }
}
