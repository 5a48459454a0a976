/*
 * Warps the texture by sampling a clone of it at positions shifted by Perlin noise, mixing the
 * four nearest clone pixels and writing the result back through ApplyColor with the clipping mask.
 * Wrap decides whether positions past an edge wrap around or stick to the nearest edge pixel. The
 * clone is disposed on every exit path, including early return and exceptions.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Generation;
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
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "PerlinDistortion")]
	[ReflectiveEditing(Explicit = true)]
	internal class PerlinDistortionTextureLayer : TextureLayer
	{
		[Serialize(Optional = true)]
		[Editable]
		public bool Wrap;

		[Serialize(Optional = true)]
		[Editable]
		public float Distortion = 0.25f;

		[Serialize(ReadContentOnly = true)]
		[Editable]
		public PerlinNoise2D PerlinNoise { get; } = new() { GridSize = new(4, 4) };

		[Serialize(Optional = true, ReadContentOnly = true)]
		[Editable]
		public PerlinNoiseEdgeEffects EdgeEffects { get; } = new();

		public PerlinDistortionTextureLayer()
		{
			BlendMode = TextureLayerBlendMode.Replace;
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

			// Reading from the clone keeps every sample on the original pixels even after
			// ApplyColor has rewritten earlier ones.
			TextureData copy = td.Clone();

			try
			{
				if (multiThreaded)
				{
					var po = new ParallelOptions()
					{
						CancellationToken = cancellationToken
					};

					// With a cancelled token, Parallel.For throws OperationCanceledException; the
					// finally block still disposes the clone before the exception reaches the
					// caller.
					Parallel.For(0, td.PixelSize.Y, po, y =>
					{
						float yf = (float)y / td.PixelSize.Y;

						for (int x = 0; x < td.PixelSize.X; x++)
						{
							float xf = (float)x / td.PixelSize.X;

							float xValue = xf + Distortion * PerlinNoise.GetValue(xf, yf, seed);
							// The complemented seed makes the y offset come from a different noise
							// sample than the x offset.
							float yValue = yf + Distortion * PerlinNoise.GetValue(xf, yf, ~seed);

							EdgeEffects.ModifyValue(ref xValue, xf, yf);
							EdgeEffects.ModifyValue(ref yValue, xf, yf);

							float xx = xValue * copy.PixelSize.X;
							float yy = yValue * copy.PixelSize.Y;

							float xFloor = Mathx.Floor(xx);
							float yFloor = Mathx.Floor(yy);

							int xxx, yyy, aX, aY;

							if (Wrap)
							{
								// Wrapping treats the texture as tiled: with width 8, xxx 7 gets
								// neighbour aX 0 from the first column.
								xxx = Mathx.Wrap((int)xFloor, copy.PixelSize.X);
								yyy = Mathx.Wrap((int)yFloor, copy.PixelSize.Y);

								aX = (xxx + 1) % copy.PixelSize.X;
								aY = (yyy + 1) % copy.PixelSize.Y;
							}
							else
							{
								// Clamping repeats the border: a sample at xFloor -3 uses column
								// 0, and at the last column both xxx and aX are width - 1, so
								// nothing is mixed across the edge.
								xxx = Mathx.Clamp((int)xFloor, 0, copy.PixelSize.X - 1);
								yyy = Mathx.Clamp((int)yFloor, 0, copy.PixelSize.Y - 1);

								aX = Mathx.Clamp(xxx + 1, 0, copy.PixelSize.X - 1);
								aY = Mathx.Clamp(yyy + 1, 0, copy.PixelSize.Y - 1);
							}

							// Bilinear mix: with xx 3.5 and yy 2.25, columns 3 and 4 are mixed
							// half and half in rows 2 and 3. Those two results are then mixed a
							// quarter of the way toward row 3.
							IntColor value = IntColor.Lerp(
								IntColor.Lerp(copy[xxx, yyy, 0], copy[aX, yyy, 0], xx - xFloor),
								IntColor.Lerp(copy[xxx, aY, 0], copy[aX, aY, 0], xx - xFloor),
								yy - yFloor);

							ApplyColor(value, td, clippingMask, x, y);
						}
					});
				}
				else
				{
					for (int y = 0; y < td.PixelSize.Y; y++)
					{
						float yf = (float)y / td.PixelSize.Y;

						for (int x = 0; x < td.PixelSize.X; x++)
						{
							float xf = (float)x / td.PixelSize.X;

							float xValue = xf + Distortion * PerlinNoise.GetValue(xf, yf, seed);
							float yValue = yf + Distortion * PerlinNoise.GetValue(xf, yf, ~seed);

							EdgeEffects.ModifyValue(ref xValue, xf, yf);
							EdgeEffects.ModifyValue(ref yValue, xf, yf);

							float xx = xValue * copy.PixelSize.X;
							float yy = yValue * copy.PixelSize.Y;

							float xFloor = Mathx.Floor(xx);
							float yFloor = Mathx.Floor(yy);

							int xxx, yyy, aX, aY;

							if (Wrap)
							{
								xxx = Mathx.Wrap((int)xFloor, copy.PixelSize.X);
								yyy = Mathx.Wrap((int)yFloor, copy.PixelSize.Y);

								aX = (xxx + 1) % copy.PixelSize.X;
								aY = (yyy + 1) % copy.PixelSize.Y;
							}
							else
							{
								xxx = Mathx.Clamp((int)xFloor, 0, copy.PixelSize.X - 1);
								yyy = Mathx.Clamp((int)yFloor, 0, copy.PixelSize.Y - 1);

								aX = Mathx.Clamp(xxx + 1, 0, copy.PixelSize.X - 1);
								aY = Mathx.Clamp(yyy + 1, 0, copy.PixelSize.Y - 1);
							}

							IntColor value = IntColor.Lerp(
								IntColor.Lerp(copy[xxx, yyy, 0], copy[aX, yyy, 0], xx - xFloor),
								IntColor.Lerp(copy[xxx, aY, 0], copy[aX, aY, 0], xx - xFloor),
								yy - yFloor);

							ApplyColor(value, td, clippingMask, x, y);
						}

						// Cancellation is checked once per row; returning here still runs the
						// finally block.
						if (cancellationToken.IsCancellationRequested)
						{
							return;
						}
					}
				}
			}
			finally
			{
				copy?.Dispose();
			}
		}
	}
}
