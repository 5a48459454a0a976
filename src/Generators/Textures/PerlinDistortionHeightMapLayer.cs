/*
 * Warps the existing height map by sampling it at positions shifted by Perlin noise, with one
 * noise sample per axis. The bilinearly sampled height is blended back into each cell through
 * ApplyValue. Reads come from a clone taken first, so cells already rewritten never feed later
 * samples. Sample positions wrap around both edges. The default blend mode is Replace, so unless
 * it is changed the warped height replaces the cell.
 */
using Halfling;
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
	[SerialDerivedType(TypeName = "PerlinDistortion")]
	[ReflectiveEditing(Explicit = true)]
	internal class PerlinDistortionHeightMapLayer : HeightMapLayer
	{
		[Serialize(Optional = true)]
		[Editable]
		public float Distortion = 0.25f;

		[Serialize(ReadContentOnly = true)]
		[Editable]
		public PerlinNoise2D PerlinNoise { get; } = new() { GridSize = new(4, 4) };

		[Serialize(Optional = true, ReadContentOnly = true)]
		[Editable]
		public PerlinNoiseEdgeEffects EdgeEffects { get; } = new();

		public PerlinDistortionHeightMapLayer()
		{
			BlendMode = HeightMapLayerBlendMode.Replace;
		}

		public override void ApplyTo(Fast2DArray<float> heightmap, uint seed, CancellationToken cancellationToken, bool multithreaded)
		{
			if (heightmap is null)
			{
				throw new ArgumentNullException(nameof(heightmap));
			}

			Fast2DArray<float> copy = heightmap.Clone();

			if (multithreaded)
			{
				var po = new ParallelOptions()
				{
					CancellationToken = cancellationToken
				};

				// A cancelled token makes Parallel.For throw OperationCanceledException, which is
				// not caught here and reaches the caller.
				Parallel.For(0, heightmap.Height, po, y =>
				{
					float yf = (float)y / heightmap.Height;

					for (int x = 0; x < heightmap.Width; x++)
					{
						float xf = (float)x / heightmap.Width;

						float xValue = xf + Distortion * PerlinNoise.GetValue(xf, yf, seed);
						// The complemented seed makes the y offset come from a different noise
						// sample than the x offset at the same point.
						float yValue = yf + Distortion * PerlinNoise.GetValue(xf, yf, ~seed);

						EdgeEffects.ModifyValue(ref xValue, xf, yf);
						EdgeEffects.ModifyValue(ref yValue, xf, yf);

						// Scaling back to cells: with Width 10 and xValue 0.35, xx is 3.5, so
						// columns 3 and 4 are mixed half and half below.
						float xx = xValue * copy.Width;
						float yy = yValue * copy.Height;

						float xFloor = Mathx.Floor(xx);
						float yFloor = Mathx.Floor(yy);

						int xxx = Mathx.Wrap((int)xFloor, copy.Width);
						int yyy = Mathx.Wrap((int)yFloor, copy.Height);

						// The neighbour wraps to index 0 after the last column or row; for
						// example, width 8 and xxx 7 give aX 0.
						int aX = (xxx + 1) % copy.Width;
						int aY = (yyy + 1) % copy.Height;

						float value = Mathx.Lerp(
							Mathx.Lerp(copy[xxx, yyy], copy[aX, yyy], xx - xFloor),
							Mathx.Lerp(copy[xxx, aY], copy[aX, aY], xx - xFloor),
							yy - yFloor);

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

						float xValue = xf + Distortion * PerlinNoise.GetValue(xf, yf, seed);
						float yValue = yf + Distortion * PerlinNoise.GetValue(xf, yf, ~seed);

						EdgeEffects.ModifyValue(ref xValue, xf, yf);
						EdgeEffects.ModifyValue(ref yValue, xf, yf);

						float xx = xValue * copy.Width;
						float yy = yValue * copy.Height;

						float xFloor = Mathx.Floor(xx);
						float yFloor = Mathx.Floor(yy);

						int xxx = Mathx.Wrap((int)xFloor, copy.Width);
						int yyy = Mathx.Wrap((int)yFloor, copy.Height);

						int aX = (xxx + 1) % copy.Width;
						int aY = (yyy + 1) % copy.Height;

						float value = Mathx.Lerp(
							Mathx.Lerp(copy[xxx, yyy], copy[aX, yyy], xx - xFloor),
							Mathx.Lerp(copy[xxx, aY], copy[aX, aY], xx - xFloor),
							yy - yFloor);

						ApplyValue(value, heightmap, x, y);
					}

					// The sequential path checks cancellation once per row and returns, leaving
					// the rows done so far already blended.
					if (cancellationToken.IsCancellationRequested)
					{
						return;
					}
				}
			}
		}
	}
}
