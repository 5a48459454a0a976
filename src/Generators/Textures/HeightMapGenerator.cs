/*
 * Builds a height map of a given size by filling it with BaseValue and then letting each enabled
 * layer, in list order, blend its values into the same array. The cancellable overload returns
 * null once cancellation is seen during the fill, after the fill or after any layer. The other
 * overload passes a token that can never be cancelled. ToString supplies the label shown for the
 * generator.
 */
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garvetix.Generators.Textures
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	internal class HeightMapGenerator
	{
		[Serialize(Optional = true)]
		[Editable(MultiLine = false)]
		public string Name { get; set; } = "";

		[Serialize(Optional = true)]
		[Editable]
		public bool Enabled { get; set; } = true;

		[Serialize(ReadContentOnly = true)]
		[Editable(ElementsPolymorphic = true)]
		public List<HeightMapLayer> Layers { get; } = new List<HeightMapLayer>();

		[Serialize(Optional = true)]
		[Editable]
		public float BaseValue { get; set; }

		public Fast2DArray<float> Generate(IntVector2 size, uint seed, bool multiThreaded = true)
		{
			// With the default token no cancellation check fires, so the nullable result is
			// returned as non-null.
			Fast2DArray<float> ret = Generate(size, seed, default, multiThreaded);
			return ret;
		}

		public Fast2DArray<float>? Generate(IntVector2 size, uint seed, CancellationToken cancellationToken, bool multiThreaded = true)
		{
			Fast2DArray<float> ret = new Fast2DArray<float>(size.X, size.Y);

			// A BaseValue of 0 skips the fill and leaves the array as it was created.
			if (BaseValue != 0.0f)
			{
				if (multiThreaded)
				{
					var po = new ParallelOptions()
					{
						CancellationToken = cancellationToken
					};

					// With a cancelled token, Parallel.For throws OperationCanceledException,
					// which is turned into a null result here.
					try
					{
						Parallel.For(0, size.Y, po, y =>
						{
							for (int x = 0; x < size.X; x++)
							{
								ret[x, y] = BaseValue;
							}
						});
					}
					catch (OperationCanceledException)
					{
						return null;
					}
				}
				else
				{
					for (int y = 0; y < size.Y; y++)
					{
						for (int x = 0; x < size.X; x++)
						{
							ret[x, y] = BaseValue;
						}

						if (cancellationToken.IsCancellationRequested)
						{
							return null;
						}
					}
				}
			}

			if (cancellationToken.IsCancellationRequested)
			{
				return null;
			}

			// Order matters because each layer blends with the values left by the layers before
			// it; null entries and disabled layers are skipped but are still followed by a
			// cancellation check.
			for (int i = 0; i < Layers.Count; i++)
			{
				HeightMapLayer layer = Layers[i];
				if (layer != null && layer.Enabled)
				{
					layer.ApplyTo(ret, seed, cancellationToken, multiThreaded);
				}

				if (cancellationToken.IsCancellationRequested)
				{
					return null;
				}
			}

			return ret;
		}

		public override string ToString()
		{
			if (string.IsNullOrWhiteSpace(Name))
			{
				return GetType().Name;
			}
			else
			{
				return Name;
			}
		}
	}
}
