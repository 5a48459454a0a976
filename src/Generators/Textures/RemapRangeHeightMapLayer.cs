/*
 * Remaps every height through two ranges: a cell's position within InputRange becomes a fraction,
 * and that fraction is placed at the same position within OutputRange. Clamping on either side is
 * optional, and cells outside InputRange can be left untouched. ApplyTo walks the rows either in
 * parallel or one by one, while ApplyToRow does the per-cell work and passes each result to
 * ApplyValue.
 */
using Garvetix.Generators.Textures;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Performance;
using Halfling.Serialization;

namespace Garvetix.Generators.Textures
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "RemapRange")]
    [ReflectiveEditing(Explicit = true)]
    internal class RemapRangeHeightMapLayer : HeightMapLayer
    {
        public RemapRangeHeightMapLayer()
        {
            BlendMode = HeightMapLayerBlendMode.Replace;
        }

        [Serialize(Optional = true)]
        [Editable]
        public Range<float> InputRange = new(0f, 1f);

        [Serialize(Optional = true)]
        [Editable]
        public Range<float> OutputRange = new(0f, 1f);

        [Serialize(Optional = true)]
        [Editable]
        public bool ClampInputValue = false;

        [Serialize(Optional = true)]
        [Editable]
        public bool ClampOutputValue = false;

        [Serialize(Optional = true)]
        [Editable]
        public bool IgnoreOutsideInputRange = false;

        public override void ApplyTo(Fast2DArray<float> heightmap, uint seed, CancellationToken cancellationToken, bool multithreaded)
        {
            if (heightmap == null)
            {
                throw new ArgumentNullException(nameof(heightmap));
            }

            if (multithreaded)
            {
                Parallel.For(0, heightmap.Height, new ParallelOptions { CancellationToken = cancellationToken },
                    y => ApplyToRow(heightmap, y));
            }
            else
            {
                for (int y = 0; y < heightmap.Height; y++)
                {
                    ApplyToRow(heightmap, y);
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // Cancellation is checked after each finished row, so rows already done
                        // stay remapped and later rows keep their old heights.
                        return;
                    }
                }
            }
        }

        private void ApplyToRow(Fast2DArray<float> heightmap, int y)
        {
            for (int x = 0; x < heightmap.Width; x++)
            {
                float val = heightmap[x, y];
                if (IgnoreOutsideInputRange)
                {
                    if (val < InputRange.Min || val > InputRange.Max)
                    {
                        // Skipped cells never reach ApplyValue and keep their current height.
                        continue;
                    }
                }
                // Example with InputRange 0.2 to 0.6 and OutputRange 0 to 1: a height of 0.4 gives
                // 0.5 and ends as 0.5. A height of 0.8 gives 1.5 unclamped and ends as 1.5, or
                // gives 1 with ClampInputValue set and ends as 1.
                float interped = ClampInputValue ?
                    Mathx.InverseLerp(InputRange, val) :
                    Mathx.UnclampedInverseLerp(InputRange, val);
                val = ClampOutputValue ? Mathx.Lerp(OutputRange, interped) : Mathx.UnclampedLerp(OutputRange, interped);
                ApplyValue(val, heightmap, x, y);
            }
        }
    }
}
