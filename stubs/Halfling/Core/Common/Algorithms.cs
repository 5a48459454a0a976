// Stand-in for the missing Halfling engine: Algorithms, the engine's general-purpose algorithms (namespace Halfling).
using Halfling.Geometry;
using Halfling.Random;

namespace Halfling;

public static class Algorithms
{
	/// <summary>The index of the first item equal to <paramref name="item"/>, or -1.</summary>
	public static int IndexOf<T>(IList<T> list, T item) => list.IndexOf(item);

	/// <summary>The index of the first item that matches, or -1.</summary>
	public static int FindIndex<T>(IList<T> list, Predicate<T> match)
	{
		for (int i = 0; i < list.Count; i++)
			if (match(list[i]))
				return i;
		return -1;
	}

	/// <summary>
	/// When a shot from <paramref name="shotLoc"/>, flying at <paramref name="shotSpeed"/> relative to
	/// <paramref name="frameOfReference"/> (the velocity it is fired from), can meet a target at
	/// <paramref name="targetLoc"/> moving at <paramref name="targetVelocity"/>: the earliest such time.
	/// False when the shot can never catch the target.
	/// </summary>
	public static bool TryComputeImpactTime(Vector2 targetLoc, Vector2 targetVelocity, Vector2 shotLoc, Vector2 frameOfReference, float shotSpeed, out float time)
	{
		Vector2 r = targetLoc - shotLoc;
		Vector2 v = targetVelocity - frameOfReference;
		// |r + v t| = shotSpeed t, a quadratic in t.
		float a = v.Dot(v) - shotSpeed * shotSpeed;
		float b = 2f * r.Dot(v);
		float c = r.Dot(r);
		time = float.NaN;
		if (MathF.Abs(a) < 1e-6f)
		{
			if (MathF.Abs(b) < 1e-6f)
				return false;
			float t = -c / b;
			if (t < 0f)
				return false;
			time = t;
			return true;
		}
		float disc = b * b - 4f * a * c;
		if (disc < 0f)
			return false;
		float sqrt = MathF.Sqrt(disc);
		float t1 = (-b - sqrt) / (2f * a);
		float t2 = (-b + sqrt) / (2f * a);
		float tMin = MathF.Min(t1, t2), tMax = MathF.Max(t1, t2);
		float best = tMin >= 0f ? tMin : tMax;
		if (best < 0f)
			return false;
		time = best;
		return true;
	}

	/// <summary>
	/// Pushes circles apart until none overlaps another, or a step limit is reached. Circles
	/// 0 to numMovable - 1 may move; the following numFixed circles stay where they are. Each step
	/// moves an overlapping movable circle out along the line from the other circle's center (a
	/// random direction when the centers coincide) by the overlap, half of it when both may move.
	/// </summary>
	public static void SeparateCircles(Rand rand, int numMovable, int numFixed, Func<int, Circle> getCircle, Action<int, Vector2> setCenter)
	{
		const int MAX_STEPS = 100;
		int total = numMovable + numFixed;
		for (int step = 0; step < MAX_STEPS; step++)
		{
			bool moved = false;
			for (int i = 0; i < numMovable; i++)
			{
				Circle circle = getCircle(i);
				for (int j = 0; j < total; j++)
				{
					if (j == i)
						continue;
					Circle other = getCircle(j);
					float overlap = circle.Radius + other.Radius - circle.Center.DistanceTo(other.Center);
					if (overlap <= 0f)
						continue;
					Vector2 away = circle.Center == other.Center ? rand.Direction().ToVector2() : (circle.Center - other.Center).Normalize();
					circle.Center += away * (j < numMovable ? overlap / 2f : overlap);
					setCenter(i, circle.Center);
					moved = true;
				}
			}
			if (!moved)
				return;
		}
	}

	/// <summary>
	/// Pushes circles apart as the overload above does, all of them movable. Circle i moves away
	/// from circle j along getSeparationDirection(i, j) (a random direction when that is zero),
	/// and overlaps of tolerance or less are left as they are.
	/// </summary>
	public static void SeparateCircles(Rand rand, int count, Func<int, Circle> getCircle, Action<int, Vector2> setCenter, Func<int, int, Vector2> getSeparationDirection, float tolerance)
	{
		const int MAX_STEPS = 100;
		for (int step = 0; step < MAX_STEPS; step++)
		{
			bool moved = false;
			for (int i = 0; i < count; i++)
			{
				Circle circle = getCircle(i);
				for (int j = 0; j < count; j++)
				{
					if (j == i)
						continue;
					Circle other = getCircle(j);
					float overlap = circle.Radius + other.Radius - circle.Center.DistanceTo(other.Center);
					if (overlap <= tolerance)
						continue;
					Vector2 away = getSeparationDirection(i, j);
					away = away.IsZero ? rand.Direction().ToVector2() : away.Normalize();
					circle.Center += away * (overlap / 2f);
					setCenter(i, circle.Center);
					moved = true;
				}
			}
			if (!moved)
				return;
		}
	}
}
