/*
 * Writes Perlin noise into the height map. Each cell's position is normalised by the map size,
 * sampled from the noise, reshaped by the edge effects and blended into the cell through
 * ApplyValue.
 */
using Halfling.Developer.Editing;
using Halfling.Generation;
using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Serialization;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garvetix.Generators.Textures
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Perlin")]
	[ReflectiveEditing(Explicit = true)]
	internal class PerlinHeightMapLayer : HeightMapLayer
	{
		[Serialize(ReadContentOnly = true)]
		[Editable]
		public PerlinNoise2D PerlinNoise { get; } = new() { GridSize = new(4, 4) };

		[Serialize(Optional = true, ReadContentOnly = true)]
		[Editable]
		public PerlinNoiseEdgeEffects EdgeEffects { get; } = new();

		public PerlinHeightMapLayer()
		{
		}

		public override void ApplyTo(Fast2DArray<float> heightmap, uint seed, CancellationToken cancellationToken, bool multithreaded)
		{
			if (heightmap is null)
			{
				throw new ArgumentNullException(nameof(heightmap));
			}

			if (multithreaded)
			{
				var po = new ParallelOptions()
				{
					CancellationToken = cancellationToken
				};

				// Rows run in parallel, and each iteration touches only the cells of its own row;
				// a cancelled token makes Parallel.For throw OperationCanceledException to the
				// caller.
				Parallel.For(0, heightmap.Height, po, y =>
				{
					float yf = (float)y / heightmap.Height;

					for (int x = 0; x < heightmap.Width; x++)
					{
						// For width 4, xf runs through 0, 0.25, 0.5 and 0.75, so 1 itself is never
						// sampled.
						float xf = (float)x / heightmap.Width;

						float value = PerlinNoise.GetValue(xf, yf, seed);
						EdgeEffects.ModifyValue(ref value, xf, yf);

						ApplyValue(value, heightmap, x, y);
					}
				});
			}
			else
			{
				for (int y = 0; y < heightmap.Height; y++)
				{
					float yf = (float)y / heightmap.Height;

					for (int x = 0; x < heightmap.Width; x++)
					{
						float xf = (float)x / heightmap.Width;

						float value = PerlinNoise.GetValue(xf, yf, seed);
						EdgeEffects.ModifyValue(ref value, xf, yf);

						ApplyValue(value, heightmap, x, y);
					}

					// Checked once per row, so rows already done stay blended when this returns.
					if (cancellationToken.IsCancellationRequested)
					{
						return;
					}
				}
			}
		}
	}
}
