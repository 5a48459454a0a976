/*
 * Helpers for generator stages: ToMultiple wraps commands into one Multiple command, and SafeRange
 * draws a random int without failing on an empty or inverted range.
 */
using System.Collections;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Random;

namespace Garvetix.Generators.Ships;

static class Extensions
{
    public static GeneratorCommand.Multiple ToMultiple<T>(this IEnumerable<T> commands, bool executeAsOne = false)
        where T : GeneratorCommand
    {
        return new(commands, executeAsOne);
    }
    public static int SafeRange(this Rand rand, int min, int max)
    {
        ArgumentNullException.ThrowIfNull(rand);

        // If max is not above min, no draw happens and max is returned; for example, min 7 and max
        // 3 gives 3.
        if (max > min)
        {
            return rand.Int32(min, max);
        }
        else
        {
            return max;
        }
    }
}
