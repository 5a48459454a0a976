/*
 * Extension helpers for the four-way TravelDirection enum and grid cells: reversing a direction,
 * transforming it by a quarter-turn rotation with an optional horizontal mirror, and stepping one
 * cell in a direction. Opposite and AtDirection throw for any value other than the four
 * directions, including None, whereas RotateFlip passes None through unchanged.
 */
using Halfling.Geometry;
using System;

namespace Garvetix.Ships.Crew
{
    internal static class Extensions
    {
        /// <summary>
        /// Swaps Up with Down and Left with Right, so applying it twice returns the input.
        /// </summary>
        public static TravelDirection Opposite(this TravelDirection dir)
        {
            switch (dir)
            {
                case TravelDirection.Up: return TravelDirection.Down;
                case TravelDirection.Left: return TravelDirection.Right;
                case TravelDirection.Right: return TravelDirection.Left;
                case TravelDirection.Down: return TravelDirection.Up;
                default: throw new InvalidOperationException($"Unknown {nameof(TravelDirection)} '{dir}'.");
            }
        }

        /// <summary>
        /// Each step of rot turns the direction a quarter turn, with Up moving to Left, then Down,
        /// then Right. When flipX is set, the rotated result is then mirrored, swapping Left and
        /// Right while leaving Up and Down alone. For example, rot 1 with flipX turns Up into Left,
        /// then mirrors it to Right. Only rot values 0 to 3 are accepted; callers must normalise
        /// larger or negative turns first.
        /// </summary>
        public static TravelDirection RotateFlip(this TravelDirection dir, int rot, bool flipX)
        {
            switch (rot)
            {
                // No rotation, so the mirror is the only possible change.
                case 0:
                    switch (dir)
                    {
                        case TravelDirection.Up: return TravelDirection.Up;
                        case TravelDirection.Left: return flipX ? TravelDirection.Right : TravelDirection.Left;
                        case TravelDirection.Right: return flipX ? TravelDirection.Left : TravelDirection.Right;
                        case TravelDirection.Down: return TravelDirection.Down;
                        case TravelDirection.None: return TravelDirection.None;
                        default: throw new ArgumentOutOfRangeException(nameof(dir), dir, null);
                    }
                case 1:
                    switch (dir)
                    {
                        case TravelDirection.Up: return flipX ? TravelDirection.Right : TravelDirection.Left;
                        case TravelDirection.Left: return TravelDirection.Down;
                        case TravelDirection.Right: return TravelDirection.Up;
                        case TravelDirection.Down: return flipX ? TravelDirection.Left : TravelDirection.Right;
                        case TravelDirection.None: return TravelDirection.None;
                        default: throw new ArgumentOutOfRangeException(nameof(dir), dir, null);
                    }
                // A half turn reverses every direction, so with flipX Left and Right come back as
                // themselves.
                case 2:
                    switch (dir)
                    {
                        case TravelDirection.Up: return TravelDirection.Down;
                        case TravelDirection.Left: return flipX ? TravelDirection.Left : TravelDirection.Right;
                        case TravelDirection.Right: return flipX ? TravelDirection.Right : TravelDirection.Left;
                        case TravelDirection.Down: return TravelDirection.Up;
                        case TravelDirection.None: return TravelDirection.None;
                        default: throw new ArgumentOutOfRangeException(nameof(dir), dir, null);
                    }
                case 3:
                    switch (dir)
                    {
                        case TravelDirection.Up: return flipX ? TravelDirection.Left : TravelDirection.Right;
                        case TravelDirection.Left: return TravelDirection.Up;
                        case TravelDirection.Right: return TravelDirection.Down;
                        case TravelDirection.Down: return flipX ? TravelDirection.Right : TravelDirection.Left;
                        case TravelDirection.None: return TravelDirection.None;
                        default: throw new ArgumentOutOfRangeException(nameof(dir), dir, null);
                    }

                // Thrown for any rot outside 0 to 3, whatever dir is, including None.
                default: throw new Exception("Internal error.");
            }
        }

        /// <summary>
        /// Returns the orthogonal neighbour one unit away; Y grows downward, so Up from (3, 5)
        /// gives (3, 4).
        /// </summary>
        public static IntVector2 AtDirection(this IntVector2 cell, TravelDirection dir)
        {
            switch (dir)
            {
                case TravelDirection.Up: return new IntVector2(cell.X, cell.Y - 1);
                case TravelDirection.Left: return new IntVector2(cell.X - 1, cell.Y);
                case TravelDirection.Right: return new IntVector2(cell.X + 1, cell.Y);
                case TravelDirection.Down: return new IntVector2(cell.X, cell.Y + 1);
                default: throw new InvalidOperationException($"Unknown {nameof(TravelDirection)} '{dir}'.");
            }
        }
    }
}
