/*
 * Draws evenly spaced white lines across the whole texture, all vertical columns first and then
 * the horizontal rows, with each pixel going through ApplyColor and the clipping mask.
 * Cancellation is polled after each full line, and lines already drawn stay in place.
 */
using Halfling.Developer.Editing;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Garvetix.Generators.Textures
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Grid")]
	[ReflectiveEditing(Explicit = true)]
	internal class GridTextureLayer : TextureLayer
	{
		[Serialize(Optional = true)]
		[Editable]
		public int VerticalLines = 10;

		[Serialize(Optional = true)]
		[Editable]
		public int HorizontalLines = 10;

		public GridTextureLayer()
		{
		}

		public override void ApplyTo(TextureData td, UnmanagedFast2DArray<byte> clippingMask, uint seed, CancellationToken cancellationToken, bool multiThreaded, IDictionary<string, Fast2DArray<float>>? heightmaps = null)
		{
			if (td is null)
			{
				throw new ArgumentNullException(nameof(td));
			}
			if (clippingMask is null)
			{
				throw new ArgumentNullException(nameof(clippingMask));
			}

			for (int i = 0; i < VerticalLines; i++)
			{
				// Multiplying before the integer division spreads the lines without accumulating
				// rounding: width 100 with 10 lines gives x = 0, 10, ..., 90, so no line lands on
				// the last column.
				int x = i * td.PixelSize.X / VerticalLines;
				for (int y = 0; y < td.PixelSize.Y; y++)
				{
					ApplyColor(Color.White, td, clippingMask, x, y);
				}

				if (cancellationToken.IsCancellationRequested)
				{
					return;
				}
			}

			for (int i = 0; i < HorizontalLines; i++)
			{
				int y = i * td.PixelSize.Y / HorizontalLines;
				for (int x = 0; x < td.PixelSize.X; x++)
				{
					ApplyColor(Color.White, td, clippingMask, x, y);
				}

				if (cancellationToken.IsCancellationRequested)
				{
					return;
				}
			}
		}
	}
}
