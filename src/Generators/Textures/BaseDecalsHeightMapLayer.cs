using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Random;
using Halfling.Serialization;
using System;
using System.Threading;

namespace Garvetix.Generators.Textures
{
	/// <summary>
	/// A height map layer that applies Count decals at random places: each decal is a circle whose
	/// radius, a fraction of the height map's height, is drawn from Size. CreateDecal describes one
	/// decal (T) and ApplyDecalPixel applies it at each cell inside its circle, through
	/// HeightMapLayer.ApplyValue. The places and sizes come from the seed.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	internal abstract class BaseDecalsHeightMapLayer<T> : HeightMapLayer
	{
		[Serialize(Optional = true)]
		[Editable]
		public int Count { get; set; } = 10;

		[Serialize(Optional = true)]
		[Editable]
		public Range<float> Size { get; set; } = new(0.05f, 0.2f);

		protected abstract T CreateDecal(Rand rand, Vector2 loc, float radius);

		protected abstract void ApplyDecalPixel(in T decal, Fast2DArray<float> heightmap, int x, int y);

		/// <summary>
		/// Decals are applied one after another, each over the ones before it, so this runs on one
		/// thread either way.
		/// </summary>
		public override void ApplyTo(Fast2DArray<float> heightmap, uint seed, CancellationToken cancellationToken, bool multithreaded)
		{
			if (heightmap == null)
			{
				throw new ArgumentNullException(nameof(heightmap));
			}

			var rand = new FastRand(seed);
			for (int i = 0; i < Count; i++)
			{
				var loc = new Vector2(rand.Single() * heightmap.Width, rand.Single() * heightmap.Height);
				ApplyDecal(rand, heightmap, loc);
				if (cancellationToken.IsCancellationRequested)
				{
					return;
				}
			}
		}

		protected virtual void ApplyDecal(Rand rand, Fast2DArray<float> heightmap, Vector2 loc)
		{
			float radius = rand.Single(Size) * heightmap.Height;
			T decal = CreateDecal(rand, loc, radius);

			int minX = Mathx.Max((int)Mathx.Floor(loc.X - radius), 0);
			int maxX = Mathx.Min((int)Mathx.Floor(loc.X + radius), heightmap.Width - 1);
			int minY = Mathx.Max((int)Mathx.Floor(loc.Y - radius), 0);
			int maxY = Mathx.Min((int)Mathx.Floor(loc.Y + radius), heightmap.Height - 1);
			for (int y = minY; y <= maxY; y++)
			{
				for (int x = minX; x <= maxX; x++)
				{
					if (new Vector2(x + 0.5f, y + 0.5f).DistanceSquaredTo(loc) <= radius * radius)
					{
						ApplyDecalPixel(decal, heightmap, x, y);
					}
				}
			}
		}
	}
}
