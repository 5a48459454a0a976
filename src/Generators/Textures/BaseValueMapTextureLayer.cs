using Garvetix.Generators.Planets;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garvetix.Generators.Textures
{
	/// <summary>
	/// A layer that computes one value for each pixel (GetValue, from -1 to 1 for the default ramp)
	/// and draws the colour ColorRamp gives for it. T is data the layer takes once per texture from
	/// the height maps (GetCustomData), such as a height map to read.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	internal abstract class BaseValueMapTextureLayer<T> : TextureLayer
	{
		[Serialize(Optional = true, ReadContentOnly = true)]
		[Editable]
		public ColorRamp ColorRamp { get; } = new();

		protected BaseValueMapTextureLayer()
		{
		}

		/// <summary>
		/// ColorRamp.GetColor needs its entries sorted by position, and data may list them in any
		/// order.
		/// </summary>
		protected BaseValueMapTextureLayer(GenericSerialReader reader, ProgressTracker pt)
		{
			reader.ReflectiveRead(this, progress: pt);
			ColorRamp.Colors.Sort();
		}

		/// <summary>
		/// The data passed to every GetValue of one texture; none unless a layer overrides this.
		/// </summary>
		protected virtual T GetCustomData(IDictionary<string, Fast2DArray<float>>? heightmaps = null) => default!;

		protected abstract float GetValue(int x, int y, IntVector2 textureSize, uint seed, T customData);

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
			for (int x = 0; x < td.PixelSize.X; x++)
			{
				float value = GetValue(x, y, td.PixelSize, seed, customData);
				ApplyColor(ColorRamp.GetColor(value), td, clippingMask, x, y);
			}
		}
	}
}
