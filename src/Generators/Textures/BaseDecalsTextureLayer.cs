using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Random;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Garvetix.Generators.Textures
{
	/// <summary>
	/// A layer that draws Count decals at random places: each decal is a circle whose radius, a
	/// fraction of the texture's height, is drawn from Size. CreateDecal describes one decal (T)
	/// and ApplyDecalPixel draws it at each pixel inside its circle. The places and sizes come
	/// from the texture's seed, so the same seed gives the same decals.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	internal abstract class BaseDecalsTextureLayer<T> : TextureLayer
	{
		[Serialize(Optional = true)]
		[Editable]
		public int Count { get; set; } = 10;

		[Serialize(Optional = true)]
		[Editable]
		public Range<float> Size { get; set; } = new(0.05f, 0.2f);

		protected abstract T CreateDecal(Rand rand, Vector2 loc, float radius);

		protected abstract void ApplyDecalPixel(in T decal, TextureData td, UnmanagedFast2DArray<byte> clippingMask, int x, int y);

		/// <summary>
		/// Decals are drawn one after another, each over the ones before it, so this runs on one
		/// thread either way.
		/// </summary>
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

			var rand = new FastRand(seed);
			for (int i = 0; i < Count; i++)
			{
				var loc = new Vector2(rand.Single() * td.PixelSize.X, rand.Single() * td.PixelSize.Y);
				ApplyDecal(rand, td, clippingMask, loc);
				if (cancellationToken.IsCancellationRequested)
				{
					return;
				}
			}
		}

		protected virtual void ApplyDecal(Rand rand, TextureData td, UnmanagedFast2DArray<byte> clippingMask, Vector2 loc)
		{
			float radius = rand.Single(Size) * td.PixelSize.Y;
			T decal = CreateDecal(rand, loc, radius);

			int minX = Mathx.Max((int)Mathx.Floor(loc.X - radius), 0);
			int maxX = Mathx.Min((int)Mathx.Floor(loc.X + radius), td.PixelSize.X - 1);
			int minY = Mathx.Max((int)Mathx.Floor(loc.Y - radius), 0);
			int maxY = Mathx.Min((int)Mathx.Floor(loc.Y + radius), td.PixelSize.Y - 1);
			for (int y = minY; y <= maxY; y++)
			{
				for (int x = minX; x <= maxX; x++)
				{
					if (new Vector2(x + 0.5f, y + 0.5f).DistanceSquaredTo(loc) <= radius * radius)
					{
						ApplyDecalPixel(decal, td, clippingMask, x, y);
					}
				}
			}
		}
	}
}
