/*
 * A grid cell paired with a direction, which structure modules take as a starting point and
 * produce for later modules; equality, hashing and ordering all use both fields.
 */
namespace Garvetix.Generators.Ships.Stages.Structural;

using System;
using Halfling.Geometry;

internal partial struct BuildPoint : IEquatable<BuildPoint>, IComparable<BuildPoint>
{
	public IntVector2 Location;
	public BuildPointDirection Direction;

	public BuildPoint(IntVector2 loc, BuildPointDirection dir)
	{
		this.Location = loc;
		this.Direction = dir;
	}

	public BuildPoint(int x, int y, BuildPointDirection dir)
	{
		this.Location = new IntVector2(x, y);
		this.Direction = dir;
	}

	public override readonly bool Equals(object? obj)
	{
		if (obj is BuildPoint bp)
		{
			return this.Equals(bp);
		}
		return false;
	}

	public override readonly int GetHashCode()
	{
		// Folds both field hashes with the multiply-by-23 pattern, so points on the same cell that
		// differ only in direction usually get different hashes.
		int hash = 17;
		hash = hash * 23 + this.Location.GetHashCode();
		hash = hash * 23 + this.Direction.GetHashCode();
		return hash;
	}

	public readonly int CompareTo(BuildPoint bp)
	{
		// Orders by location first and breaks ties by direction, so two points on the same cell
		// sort by their direction values.
		int result = this.Location.CompareTo(in bp.Location);
		if (result == 0)
		{
			return this.Direction.CompareTo(bp.Direction);
		}
		return result;
	}

	public static bool operator ==(BuildPoint bp1, BuildPoint bp2)
	{
		return bp1.Equals(bp2);
	}

	public static bool operator !=(BuildPoint bp1, BuildPoint bp2)
	{
		return !bp1.Equals(bp2);
	}
}
