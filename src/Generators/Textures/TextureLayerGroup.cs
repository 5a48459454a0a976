/*
 * Renders its sub-layers together as one layer. They draw onto a private RGBA buffer that starts
 * filled with BaseColor and use a private clipping mask that is either a copy of the caller's or
 * empty. The finished buffer is then blended pixel by pixel into the caller's texture through
 * ApplyColor, against the caller's mask.
 */
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.ObjectText;
using Halfling.PortableHashing;
using System;
using System.Collections.Generic;
using Halfling.Performance;
using Halfling.Serialization;
using Garvetix.Data;
using System.Threading;
using Halfling.Developer.Editing;
using Halfling;

namespace Garvetix.Generators.Textures;

[SerialDerivedType(TypeName = "LayerGroup")]
[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
class TextureLayerGroup : TextureLayer
{
  [Serialize(Optional = true)]
  [Editable]
  public IntColor BaseColor { get; set; } = IntColor.Black;

  [Serialize(ReadContentOnly = true)]
  [Editable(ElementsPolymorphic = true)]
  public List<TextureLayer> SubLayers { get; } = new()
  {
      new PerlinTextureLayer(),
  };

  [Serialize(Optional = true)]
  [Editable]
  public bool ImportClippingMask;

  public override void ApplyTo(TextureData td, UnmanagedFast2DArray<byte> clippingMask, uint seed, CancellationToken cancellationToken, bool multiThreaded, IDictionary<string, Fast2DArray<float>>? heightmaps = null)
  {
    if (td == null)
    {
      throw new ArgumentNullException(nameof(td));
    }
    if (clippingMask == null)
    {
      throw new ArgumentNullException(nameof(clippingMask));
    }

    // td2 has td's pixel size and is disposed when the method returns, including early returns on
    // cancellation.
    using var td2 = new TextureData(td.PixelSize, 1, TextureFormat.RGBA);

    using (UnmanagedFast2DArray<byte> clipping2 = new(clippingMask.Width, clippingMask.Height))
    {
      td2.Clear(BaseColor);

      // Returning before the blend leaves td untouched, but once blending starts, cancellation can
      // leave it partly written.
      if (cancellationToken.IsCancellationRequested) return;

      // Without importing, sub-layers start from a cleared mask, and their mask writes never reach
      // the caller.
      if (ImportClippingMask)
      {
        clipping2.CopyFrom(clippingMask);
      }
      else
      {
        clipping2.Clear();
      }

      if (cancellationToken.IsCancellationRequested) return;

      // Sub-layers apply in list order, each on top of the previous one, and null or disabled
      // entries are skipped.
      for (int i = 0; i < SubLayers.Count; i++)
      {
        var layer = SubLayers[i];
        if (layer is not null && layer.Enabled)
        {
          layer.ApplyTo(td2, clipping2, seed, cancellationToken, multiThreaded, heightmaps);
        }

        if (cancellationToken.IsCancellationRequested) return;
      }

      if (multiThreaded)
      {
        // Rows run in parallel. Because the token is in the options, cancellation ends this loop
        // by throwing OperationCanceledException instead of returning.
        var opts = new System.Threading.Tasks.ParallelOptions();
        opts.CancellationToken = cancellationToken;
        System.Threading.Tasks.Parallel.For(0, td.PixelSize.Y, opts, y =>
        {
          for (int i = 0; i < td.PixelSize.X; i++)
          {
            ApplyColor((Color)td2[i, y, 0], td, clippingMask, i, y);
          }
        });
      }
      else
      {
        for (int y = 0; y < td.PixelSize.Y; y++)
        {
          for (int i = 0; i < td.PixelSize.X; i++)
          {
            ApplyColor((Color)td2[i, y, 0], td, clippingMask, i, y);
          }

          if (cancellationToken.IsCancellationRequested) return;
        }
      }

      // With importing, the sub-layers' mask writes reach the parent. Mask writes only raise a
      // value, so the larger value is kept, which also keeps what this group wrote while blending.
      if (ImportClippingMask)
      {
        for (int y = 0; y < clippingMask.Height; y++)
        {
          for (int x = 0; x < clippingMask.Width; x++)
          {
            if (clipping2[x, y] > clippingMask[x, y])
              clippingMask[x, y] = clipping2[x, y];
          }
        }
      }
    }
  }
}
