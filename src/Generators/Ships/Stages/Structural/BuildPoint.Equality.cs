/*
 * Build points are equal when both location and direction match.
 */
namespace Garvetix.Generators.Ships.Stages.Structural;

using System;

internal partial struct BuildPoint
{
	public readonly bool Equals(BuildPoint other)
	{
		// Points on one cell but different sides stay distinct.
		return this.Location == other.Location && this.Direction == other.Direction;
	}
}
