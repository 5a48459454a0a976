// Stand-in for the missing Halfling engine: World, the physics world that steps its bodies, reports fixtures that start to touch, and answers box queries and ray casts.
using Halfling.Physics2D.Collision;
using Halfling.Physics2D.Collision.Shapes;
using Halfling.Physics2D.Common;
using NVector2 = System.Numerics.Vector2;

namespace Halfling.Physics2D.Dynamics;

/// <summary>
/// The bodies of a simulation. <see cref="Step"/> moves them by their velocities and raises
/// OnCollision (fixture, then body) for pairs of fixtures that start to overlap and whose
/// categories meet. There is no collision response: bodies pass through each other.
/// Bodies added or removed during a step join or leave at <see cref="ProcessChanges"/>.
/// </summary>
public class World
{
	private readonly List<Body> _bodies = new();
	private readonly List<Body> _toAdd = new();
	private readonly List<Body> _toRemove = new();
	private HashSet<(Fixture, Fixture)> _touching = new();

	public World(NVector2 gravity)
	{
		Gravity = gravity;
	}

	public NVector2 Gravity { get; set; }
	public IReadOnlyList<Body> BodyList => _bodies;
	/// <summary>The thread that steps the world (kept for the game; not enforced).</summary>
	public Thread? PhysicsThread { get; set; }
	public bool IsLocked { get; private set; }
	public long StepCount { get; private set; }

	public Body CreateBody(NVector2 position = default, float rotation = 0f, BodyType bodyType = BodyType.Static)
	{
		var body = new Body(this, position, rotation, bodyType);
		Add(body);
		return body;
	}

	public Body CreateCircle(float radius, float density, NVector2 position = default, float rotation = 0f, BodyType bodyType = BodyType.Static)
	{
		Body body = CreateBody(position, rotation, bodyType);
		body.Add(new Fixture(new CircleShape(radius, density)));
		return body;
	}

	public Body CreateRectangle(float width, float height, float density, NVector2 position = default, float rotation = 0f, BodyType bodyType = BodyType.Static)
	{
		Body body = CreateBody(position, rotation, bodyType);
		float hw = width / 2f, hh = height / 2f;
		var corners = new Vertices { new(-hw, -hh), new(hw, -hh), new(hw, hh), new(-hw, hh) };
		body.Add(new Fixture(new PolygonShape(corners, density)));
		return body;
	}

	public void Add(Body body)
	{
		if (body == null)
			throw new ArgumentNullException(nameof(body));
		body.World = this;
		if (IsLocked)
			_toAdd.Add(body);
		else if (!_bodies.Contains(body))
			_bodies.Add(body);
	}

	public void Remove(Body body)
	{
		if (body == null)
			throw new ArgumentNullException(nameof(body));
		if (IsLocked)
			_toRemove.Add(body);
		else
			RemoveNow(body);
	}

	private void RemoveNow(Body body)
	{
		_toAdd.Remove(body);
		if (_bodies.Remove(body))
			_touching.RemoveWhere(p => p.Item1.Body == body || p.Item2.Body == body);
	}

	/// <summary>Applies the additions and removals asked for while the world was stepping.</summary>
	public void ProcessChanges()
	{
		foreach (Body b in _toAdd.ToArray())
			if (!_bodies.Contains(b))
				_bodies.Add(b);
		_toAdd.Clear();
		foreach (Body b in _toRemove.ToArray())
			RemoveNow(b);
		_toRemove.Clear();
	}

	internal void OnFixtureRemoving(Fixture fixture) => _touching.RemoveWhere(p => p.Item1 == fixture || p.Item2 == fixture);

	/// <summary>Moves the bodies by <paramref name="dt"/> seconds, then reports the fixtures that started to touch.</summary>
	public void Step(float dt)
	{
		ProcessChanges();
		IsLocked = true;
		try
		{
			foreach (Body b in _bodies)
				b.Integrate(dt, Gravity);
			FindContacts();
		}
		finally
		{
			IsLocked = false;
		}
		StepCount++;
		ProcessChanges();
	}

	private void FindContacts()
	{
		// Sweep the bodies' boxes along X, then test fixture pairs of overlapping bodies.
		var boxes = new List<(Body Body, AABB Box, int Index)>(_bodies.Count);
		for (int i = 0; i < _bodies.Count; i++)
		{
			Body b = _bodies[i];
			if (b.Enabled && b.FixtureList.Count > 0)
				boxes.Add((b, BodyBox(b), i));
		}
		boxes.Sort((x, y) => x.Box.LowerBound.X != y.Box.LowerBound.X ? x.Box.LowerBound.X.CompareTo(y.Box.LowerBound.X) : x.Index.CompareTo(y.Index));
		var touching = new HashSet<(Fixture, Fixture)>();
		var begun = new List<Contact>();
		for (int i = 0; i < boxes.Count; i++)
		{
			for (int j = i + 1; j < boxes.Count && boxes[j].Box.LowerBound.X <= boxes[i].Box.UpperBound.X; j++)
			{
				Body a = boxes[i].Body, b = boxes[j].Body;
				if (a.BodyType == BodyType.Static && b.BodyType == BodyType.Static)
					continue;
				if (!boxes[i].Box.Overlaps(boxes[j].Box))
					continue;
				if (boxes[i].Index > boxes[j].Index)
					(a, b) = (b, a);
				foreach (Fixture fa in a.FixtureList)
				{
					foreach (Fixture fb in b.FixtureList)
					{
						if (!fa.ShouldCollideWith(fb) || !fa.GetAABB().Overlaps(fb.GetAABB()))
							continue;
						if (!Narrowphase.Overlap(fa, fb, out NVector2 point, out NVector2 normal))
							continue;
						touching.Add((fa, fb));
						if (!_touching.Contains((fa, fb)))
							begun.Add(new Contact(fa, fb, point, normal));
					}
				}
			}
		}
		_touching = touching;
		begun.Sort((x, y) => Compare(x, y));
		foreach (Contact c in begun)
		{
			Fixture fa = c.FixtureA, fb = c.FixtureB;
			if (fa.Body == null || fb.Body == null)
				continue;
			bool enabled = fa.RaiseCollision(fb, c) & fb.RaiseCollision(fa, c);
			enabled &= fa.Body.RaiseCollision(fa, fb, c) & fb.Body.RaiseCollision(fb, fa, c);
			c.Enabled &= enabled;
		}
	}

	private int Compare(Contact x, Contact y)
	{
		int ax = _bodies.IndexOf(x.FixtureA.Body!), ay = _bodies.IndexOf(y.FixtureA.Body!);
		if (ax != ay)
			return ax.CompareTo(ay);
		int bx = _bodies.IndexOf(x.FixtureB.Body!), by = _bodies.IndexOf(y.FixtureB.Body!);
		if (bx != by)
			return bx.CompareTo(by);
		int fx = x.FixtureA.ProxyId.CompareTo(y.FixtureA.ProxyId);
		return fx != 0 ? fx : x.FixtureB.ProxyId.CompareTo(y.FixtureB.ProxyId);
	}

	private static AABB BodyBox(Body body)
	{
		AABB box = body.FixtureList[0].GetAABB();
		for (int i = 1; i < body.FixtureList.Count; i++)
			box = AABB.Combine(box, body.FixtureList[i].GetAABB());
		return box;
	}

	/// <summary>Calls back for each fixture in <paramref name="categories"/> whose world box overlaps <paramref name="aabb"/>, until the callback returns false.</summary>
	public void QueryAABB(Func<Fixture, bool> callback, ref AABB aabb, Category categories = Category.All)
	{
		if (callback == null)
			throw new ArgumentNullException(nameof(callback));
		foreach (Body body in _bodies.ToArray())
		{
			if (!body.Enabled)
				continue;
			foreach (Fixture f in body.FixtureList.ToArray())
			{
				if ((f.CollisionCategories & categories) == 0 || !f.GetAABB().Overlaps(aabb))
					continue;
				if (!callback(f))
					return;
			}
		}
	}

	/// <summary>
	/// Casts a ray (a swept circle when <paramref name="radius"/> is above zero) from
	/// <paramref name="point1"/> to <paramref name="point2"/> against the fixtures in
	/// <paramref name="categories"/>. The callback gets each hit (fixture, point, normal, fraction)
	/// and returns -1 to ignore it, 0 to stop, the fraction to clip the ray there, or 1 to go on.
	/// </summary>
	public void RayCast(Func<Fixture, NVector2, NVector2, float, float> callback, NVector2 point1, NVector2 point2, Category categories = Category.All, float radius = 0f)
	{
		if (callback == null)
			throw new ArgumentNullException(nameof(callback));
		var input = new RayCastInput { Point1 = point1, Point2 = point2, MaxFraction = 1f, Radius = radius };
		foreach (Body body in _bodies.ToArray())
		{
			if (!body.Enabled)
				continue;
			foreach (Fixture f in body.FixtureList.ToArray())
			{
				if ((f.CollisionCategories & categories) == 0)
					continue;
				NVector2 end = input.Point1 + (input.Point2 - input.Point1) * input.MaxFraction;
				var rayBox = new AABB(NVector2.Min(input.Point1, end) - new NVector2(radius), NVector2.Max(input.Point1, end) + new NVector2(radius));
				if (!f.GetAABB().Overlaps(rayBox) || !f.RayCast(out RayCastOutput output, ref input, 0))
					continue;
				NVector2 point = input.Point1 + output.Fraction * (input.Point2 - input.Point1);
				float value = callback(f, point, output.Normal, output.Fraction);
				if (value == 0f)
					return;
				if (value > 0f && value < input.MaxFraction)
					input.MaxFraction = value;
			}
		}
	}

	/// <summary>Overlap tests between two fixtures' shapes in the world.</summary>
	private static class Narrowphase
	{
		public static bool Overlap(Fixture a, Fixture b, out NVector2 point, out NVector2 normal)
		{
			Transform ta = a.GetTransform(), tb = b.GetTransform();
			switch (a.Shape, b.Shape)
			{
				case (CircleShape ca, CircleShape cb):
					return Circles(ta.Apply(ca.Position), ca.Radius, tb.Apply(cb.Position), cb.Radius, out point, out normal);
				case (CircleShape ca, PolygonShape pb):
					return CirclePolygon(ta.Apply(ca.Position), ca.Radius, ToWorld(pb, tb), out point, out normal);
				case (PolygonShape pa, CircleShape cb):
					bool hit2 = CirclePolygon(tb.Apply(cb.Position), cb.Radius, ToWorld(pa, ta), out point, out normal);
					normal = -normal;
					return hit2;
				case (PolygonShape pa, PolygonShape pb):
					return Polygons(ToWorld(pa, ta), ToWorld(pb, tb), out point, out normal);
				default:
					point = normal = NVector2.Zero;
					return false;
			}
		}

		private static NVector2[] ToWorld(PolygonShape p, Transform t)
		{
			var result = new NVector2[p.Vertices.Count];
			for (int i = 0; i < result.Length; i++)
				result[i] = t.Apply(p.Vertices[i]);
			return result;
		}

		private static bool Circles(NVector2 c1, float r1, NVector2 c2, float r2, out NVector2 point, out NVector2 normal)
		{
			NVector2 d = c2 - c1;
			float dist = d.Length();
			normal = dist > 0f ? d / dist : new NVector2(1f, 0f);
			point = c1 + normal * Math.Min(r1, dist);
			return dist <= r1 + r2;
		}

		private static bool CirclePolygon(NVector2 c, float r, NVector2[] poly, out NVector2 point, out NVector2 normal)
		{
			// From the circle toward the polygon.
			if (Contains(poly, c))
			{
				point = c;
				normal = NVector2.Zero;
				return true;
			}
			NVector2 closest = poly[0];
			float best = float.MaxValue;
			for (int i = 0; i < poly.Length; i++)
			{
				NVector2 p = ClosestOnSegment(poly[i], poly[(i + 1) % poly.Length], c);
				float d = NVector2.DistanceSquared(p, c);
				if (d < best)
				{
					best = d;
					closest = p;
				}
			}
			point = closest;
			NVector2 n = closest - c;
			normal = n.LengthSquared() > 0f ? NVector2.Normalize(n) : NVector2.Zero;
			return best <= r * r;
		}

		private static bool Polygons(NVector2[] a, NVector2[] b, out NVector2 point, out NVector2 normal)
		{
			point = normal = NVector2.Zero;
			if (Separated(a, b) || Separated(b, a))
				return false;
			NVector2 sum = NVector2.Zero;
			int n = 0;
			foreach (NVector2 v in a)
				if (Contains(b, v))
				{
					sum += v;
					n++;
				}
			foreach (NVector2 v in b)
				if (Contains(a, v))
				{
					sum += v;
					n++;
				}
			point = n > 0 ? sum / n : (Centroid(a) + Centroid(b)) / 2f;
			NVector2 d = Centroid(b) - Centroid(a);
			normal = d.LengthSquared() > 0f ? NVector2.Normalize(d) : NVector2.Zero;
			return true;
		}

		private static NVector2 Centroid(NVector2[] p)
		{
			NVector2 s = NVector2.Zero;
			foreach (NVector2 v in p)
				s += v;
			return s / p.Length;
		}

		private static bool Separated(NVector2[] a, NVector2[] b)
		{
			for (int i = 0; i < a.Length; i++)
			{
				NVector2 e = a[(i + 1) % a.Length] - a[i];
				var axis = new NVector2(-e.Y, e.X);
				float minA = float.MaxValue, maxA = float.MinValue, minB = float.MaxValue, maxB = float.MinValue;
				foreach (NVector2 v in a)
				{
					float d = NVector2.Dot(v, axis);
					minA = Math.Min(minA, d);
					maxA = Math.Max(maxA, d);
				}
				foreach (NVector2 v in b)
				{
					float d = NVector2.Dot(v, axis);
					minB = Math.Min(minB, d);
					maxB = Math.Max(maxB, d);
				}
				if (maxA < minB || maxB < minA)
					return true;
			}
			return false;
		}

		private static bool Contains(NVector2[] poly, NVector2 p)
		{
			// Inside when on the same side of every edge (either winding).
			int sign = 0;
			for (int i = 0; i < poly.Length; i++)
			{
				NVector2 a = poly[i], b = poly[(i + 1) % poly.Length];
				float cross = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
				int s = cross > 0f ? 1 : cross < 0f ? -1 : 0;
				if (s == 0)
					continue;
				if (sign == 0)
					sign = s;
				else if (s != sign)
					return false;
			}
			return true;
		}

		private static NVector2 ClosestOnSegment(NVector2 a, NVector2 b, NVector2 p)
		{
			NVector2 ab = b - a;
			float len = ab.LengthSquared();
			if (len <= 0f)
				return a;
			float t = Math.Max(0f, Math.Min(1f, NVector2.Dot(p - a, ab) / len));
			return a + ab * t;
		}
	}
}
