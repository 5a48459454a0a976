using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garvetix.Generators.Textures
{
	/// <summary>
	/// A layer that draws the normal map of a height field: GetHeight gives the height at each
	/// pixel, in the units of the texture's coordinates from 0 to 1, and the slope between the
	/// neighbouring pixels tilts the normal. A flat field gives (127, 127, 255). T is data the
	/// layer takes once per texture from the height maps (GetCustomData).
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	internal abstract class BaseNormalsTextureLayer<T> : TextureLayer
	{
		/// <summary>
		/// The data passed to every GetHeight of one texture; none unless a layer overrides this.
		/// </summary>
		protected virtual T GetCustomData(IDictionary<string, Fast2DArray<float>>? heightmaps = null) => default!;

		protected abstract float GetHeight(int x, int y, IntVector2 textureSize, uint seed, T customData);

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

			T customData = GetCustomData(heightmaps);

			if (multiThreaded)
			{
				Parallel.For(0, td.PixelSize.Y, new ParallelOptions { CancellationToken = cancellationToken },
					y => ApplyRow(td, clippingMask, seed, customData, y));
			}
			else
			{
				for (int y = 0; y < td.PixelSize.Y; y++)
				{
					ApplyRow(td, clippingMask, seed, customData, y);
					if (cancellationToken.IsCancellationRequested)
					{
						return;
					}
				}
			}
		}

		private void ApplyRow(TextureData td, UnmanagedFast2DArray<byte> clippingMask, uint seed, T customData, int y)
		{
			IntVector2 size = td.PixelSize;
			// Neighbours past an edge are the edge pixel itself, so the slope there is one-sided.
			int up = Mathx.Max(y - 1, 0);
			int down = Mathx.Min(y + 1, size.Y - 1);
			for (int x = 0; x < size.X; x++)
			{
				int left = Mathx.Max(x - 1, 0);
				int right = Mathx.Min(x + 1, size.X - 1);

				// A texture one pixel wide or high has no slope across it.
				float dx = right == left ? 0 : (GetHeight(right, y, size, seed, customData) - GetHeight(left, y, size, seed, customData))
					/ ((right - left) / (float)size.X);
				float dy = down == up ? 0 : (GetHeight(x, down, size, seed, customData) - GetHeight(x, up, size, seed, customData))
					/ ((down - up) / (float)size.Y);

				// Rows grow downwards, so a height rising downwards tilts the normal up (+Y).
				float length = Mathx.Sqrt(dx * dx + dy * dy + 1);
				var normal = new Color((-dx / length) * 0.5f + 0.5f, (dy / length) * 0.5f + 0.5f, (1 / length) * 0.5f + 0.5f, 1);
				ApplyColor(normal, td, clippingMask, x, y);
			}
		}
	}
}
