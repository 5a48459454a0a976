using Garvetix.Data;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Random;
using System.Collections.Generic;

namespace Garvetix.Generators.Simulation;

internal abstract partial class SimObjectSpawner
{
	/// <summary>
	/// The value a dynamic mode reads from where the spawn happens: the distance from the parent to
	/// the grandparent or to the world centre, or the size of the area being spawned in (in square
	/// kilometres, or its radius in kilometres; world units are metres). None gives the default.
	/// </summary>
	protected static float GetDynamicValue(DynamicValueMode mode, List<SpawnedObject> parentTree, float areaRadius, float defaultValue = 0)
	{
		switch (mode)
		{
			case DynamicValueMode.None:
				return defaultValue;
			case DynamicValueMode.ParentToGrandparent:
				return parentTree[^1].Location.Center.DistanceTo(parentTree[^2].Location.Center);
			case DynamicValueMode.ParentToWorldCenter:
				return parentTree[^1].Location.Center.Length;
			case DynamicValueMode.AreaSquareKM:
				return float.Pi * (areaRadius / 1000f).Squared();
			case DynamicValueMode.AreaRadiusKM:
				return areaRadius / 1000f;
			default:
				throw new System.ArgumentOutOfRangeException(nameof(mode));
		}
	}

	/// <summary>
	/// A location to try for a spawn: at a distance from the root location picked in the Distance
	/// range (times the MultiplyDistance value, plus the extra distance), in a direction within the
	/// Angle arc. With SpawnsPerSlice, the arc is cut into one slice per that many spawns and each
	/// spawn keeps to its own slice, away from the slice's edges by SpawnSlicePadding (a fraction of
	/// the slice).
	/// </summary>
	protected virtual Vector2 GetCandidateLocation(
		SimRoot sim,
		int i,
		int totalCount,
		Rand rand,
		object spawnData,
		Vector2 rootLoc,
		float extraDist,
		Direction sliceOffset,
		List<SpawnedObject> parentTree,
		List<SpawnedObject> cousins,
		TempList<SpawnedObject> siblings,
		SpawnedObjectCollection spawnedObjects,
		float areaRadius
	)
	{
		float distance = rand.Single(Distance) * GetDynamicValue(MultiplyDistance, parentTree, areaRadius, 1) + extraDist;

		float t;
		if (SpawnsPerSlice > 0 && totalCount > 0)
		{
			int sliceCount = (totalCount + SpawnsPerSlice - 1) / SpawnsPerSlice;
			int slice = i / SpawnsPerSlice;
			float padding = Mathx.Clamp01(SpawnSlicePadding);
			t = (slice + rand.Single(padding, 1 - padding)) / sliceCount;
		}
		else
		{
			t = rand.Single();
		}
		Direction dir = Angle.NearEdge + sliceOffset + Angle.Width * t;
		return rootLoc + Vector2.FromAngle(dir, distance);
	}

	/// <summary>
	/// Whether a spawn's circle keeps its distances: from the siblings, the cousins and the objects
	/// of the listed tags, by the space between the circles, by the difference of their distances
	/// from the root location (their orbits), and by the angle between them as seen from the root.
	/// </summary>
	protected virtual bool CheckLocation(Circle circle, Vector2 rootLoc, object spawnData, TempList<SpawnedObject> siblings, List<SpawnedObject> cousins, SpawnedObjectCollection spawnedObjects)
	{
		foreach (var sibling in siblings)
		{
			if (!KeepsApart(sibling, MinDistanceFromSiblings, MinDistanceFromSiblingOrbits, MinAngleFromSiblings))
				return false;
		}
		foreach (var cousin in cousins)
		{
			if (!KeepsApart(cousin, MinDistanceFromCousins, MinDistanceFromCousinOrbits, MinAngleFromCousins))
				return false;
		}
		if (MinDistanceFromTags != null)
		{
			foreach (var (tag, dist) in MinDistanceFromTags)
			{
				if (spawnedObjects.TryGetValue(tag, out var tagged))
				{
					foreach (var so in tagged)
					{
						if (!KeepsApart(so, dist, float.NegativeInfinity, (Halfling.Geometry.Angle)float.NegativeInfinity))
							return false;
					}
				}
			}
		}
		if (MinDistanceFromTagOrbits != null)
		{
			foreach (var (tag, dist) in MinDistanceFromTagOrbits)
			{
				if (spawnedObjects.TryGetValue(tag, out var tagged))
				{
					foreach (var so in tagged)
					{
						if (!KeepsApart(so, float.NegativeInfinity, dist, (Halfling.Geometry.Angle)float.NegativeInfinity))
							return false;
					}
				}
			}
		}
		if (MinAngleFromTags != null)
		{
			foreach (var (tag, angle) in MinAngleFromTags)
			{
				if (spawnedObjects.TryGetValue(tag, out var tagged))
				{
					foreach (var so in tagged)
					{
						if (!KeepsApart(so, float.NegativeInfinity, float.NegativeInfinity, angle))
							return false;
					}
				}
			}
		}
		return true;

		bool KeepsApart(SpawnedObject other, float minDistance, float minOrbitDistance, Halfling.Geometry.Angle minAngle)
		{
			Circle otherCircle = other.Location;
			if (circle.Center.DistanceTo(otherCircle.Center) - circle.Radius - otherCircle.Radius < minDistance)
				return false;
			float orbit = circle.Center.DistanceTo(rootLoc);
			float otherOrbit = otherCircle.Center.DistanceTo(rootLoc);
			if (Mathx.Abs(orbit - otherOrbit) - circle.Radius - otherCircle.Radius < minOrbitDistance)
				return false;
			if ((float)minAngle > 0 && circle.Center != rootLoc && otherCircle.Center != rootLoc
				&& (float)rootLoc.DirectionTo(circle.Center).AngularDistanceTo(rootLoc.DirectionTo(otherCircle.Center)) < (float)minAngle)
				return false;
			return true;
		}
	}
}
