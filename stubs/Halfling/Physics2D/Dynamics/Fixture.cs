// Stand-in for the missing Halfling engine: fixtures (a shape on a body with collision categories), collision categories, body types and a body's fixture tree.
using Halfling.Physics2D.Collision;
using Halfling.Physics2D.Collision.Shapes;
using Halfling.Physics2D.Common;
using NVector2 = System.Numerics.Vector2;

namespace Halfling.Physics2D.Dynamics;

/// <summary>Collision categories: a fixture is in <see cref="Fixture.CollisionCategories"/> and meets those in <see cref="Fixture.CollidesWith"/>.</summary>
[Flags]
public enum Category
{
	None = 0,
	Cat1 = 1 << 0,
	Cat2 = 1 << 1,
	Cat3 = 1 << 2,
	Cat4 = 1 << 3,
	Cat5 = 1 << 4,
	Cat6 = 1 << 5,
	Cat7 = 1 << 6,
	Cat8 = 1 << 7,
	Cat9 = 1 << 8,
	Cat10 = 1 << 9,
	Cat11 = 1 << 10,
	Cat12 = 1 << 11,
	Cat13 = 1 << 12,
	Cat14 = 1 << 13,
	Cat15 = 1 << 14,
	Cat16 = 1 << 15,
	All = int.MaxValue,
}

public enum BodyType
{
	/// <summary>Never moves.</summary>
	Static = 0,
	/// <summary>Moves by its velocities only.</summary>
	Kinematic,
	/// <summary>Moves by its velocities, which forces, impulses and damping change.</summary>
	Dynamic,
}

/// <summary>Where two fixtures met in a step.</summary>
public sealed class Contact
{
	public Contact(Fixture fixtureA, Fixture fixtureB, NVector2 worldPoint, NVector2 normal)
	{
		FixtureA = fixtureA;
		FixtureB = fixtureB;
		WorldPoint = worldPoint;
		Normal = normal;
	}

	public Fixture FixtureA { get; }
	public Fixture FixtureB { get; }
	/// <summary>A point where the shapes overlap.</summary>
	public NVector2 WorldPoint { get; }
	/// <summary>From A toward B.</summary>
	public NVector2 Normal { get; }
	/// <summary>Set false by a handler to have the contact ignored.</summary>
	public bool Enabled { get; set; } = true;
}

/// <summary>Raised when two fixtures start to touch; returning false ignores the contact.</summary>
public delegate bool OnCollisionEventHandler(Fixture sender, Fixture other, Contact contact);

/// <summary>A shape attached to a body, in the body's coordinates.</summary>
public class Fixture
{
	private Category _categories = Category.Cat1;
	private Category _collidesWith = Category.All;

	public Fixture(Shape shape)
	{
		Shape = shape ?? throw new ArgumentNullException(nameof(shape));
	}

	public Shape Shape { get; }
	/// <summary>The body the fixture is on, or null.</summary>
	public Body? Body { get; internal set; }
	public object? UserData { get; set; }
	public float Restitution { get; set; }
	public float Friction { get; set; } = 0.2f;
	public bool IsSensor { get; set; }
	/// <summary>The fixture's id in its body's <see cref="Dynamics.Body.FixtureTree"/> (-1 when not on a body).</summary>
	public int ProxyId { get; internal set; } = -1;

	public Category CollisionCategories
	{
		get => _categories;
		set
		{
			_categories = value;
			Body?.FixtureTree.UpdateCategories(this);
		}
	}

	public Category CollidesWith
	{
		get => _collidesWith;
		set => _collidesWith = value;
	}

	public event OnCollisionEventHandler? OnCollision;

	internal bool RaiseCollision(Fixture other, Contact contact) => OnCollision == null || OnCollision(this, other, contact);

	/// <summary>True when the two fixtures' categories let them meet.</summary>
	public bool ShouldCollideWith(Fixture other) => (CollisionCategories & other.CollidesWith) != 0 && (other.CollisionCategories & CollidesWith) != 0;

	public Transform GetTransform() => Body?.GetTransform() ?? Transform.Identity;

	/// <summary>Casts a world ray against the fixture's shape where its body is.</summary>
	public bool RayCast(out RayCastOutput output, ref RayCastInput input, int childIndex)
	{
		Transform xf = GetTransform();
		return Shape.RayCast(out output, ref input, ref xf, childIndex);
	}

	public bool TestPoint(NVector2 worldPoint)
	{
		Transform xf = GetTransform();
		return Shape.TestPoint(ref xf, ref worldPoint);
	}

	/// <summary>The world box around the fixture.</summary>
	public AABB GetAABB()
	{
		Transform xf = GetTransform();
		Shape.ComputeAABB(out AABB box, ref xf, 0);
		return box;
	}
}

/// <summary>A fixture in a body's tree, with the child index of its shape.</summary>
public readonly struct BodyFixtureProxy
{
	public BodyFixtureProxy(Fixture fixture, int childIndex)
	{
		Fixture = fixture;
		ChildIndex = childIndex;
	}

	public Fixture Fixture { get; }
	public int ChildIndex { get; }
}

/// <summary>A body's fixtures with their boxes in the body's own coordinates, by proxy id.</summary>
public sealed class FixtureTree
{
	private readonly SortedDictionary<int, (BodyFixtureProxy Proxy, AABB Box, Category Categories)> _proxies = new();
	private int _nextId;

	public int Count => _proxies.Count;

	internal int Add(Fixture fixture)
	{
		int id = _nextId++;
		_proxies.Add(id, (new BodyFixtureProxy(fixture, 0), LocalBox(fixture), fixture.CollisionCategories));
		return id;
	}

	internal void Remove(Fixture fixture) => _proxies.Remove(fixture.ProxyId);

	internal void UpdateCategories(Fixture fixture)
	{
		if (_proxies.TryGetValue(fixture.ProxyId, out var entry))
			_proxies[fixture.ProxyId] = (entry.Proxy, entry.Box, fixture.CollisionCategories);
	}

	private static AABB LocalBox(Fixture fixture)
	{
		Transform identity = Transform.Identity;
		fixture.Shape.ComputeAABB(out AABB box, ref identity, 0);
		return box;
	}

	public BodyFixtureProxy GetUserData(int proxyId) => _proxies[proxyId].Proxy;

	public AABB GetFatAABB(int proxyId) => _proxies[proxyId].Box;

	/// <summary>Calls back for every proxy until the callback returns false.</summary>
	public void Query(Func<AABB, Category, int, object?, bool> callback, object? userData)
	{
		foreach (var pair in _proxies.ToArray())
			if (!callback(pair.Value.Box, pair.Value.Categories, pair.Key, userData))
				return;
	}

	/// <summary>Calls back for every proxy whose box overlaps <paramref name="aabb"/> (local coordinates) until the callback returns false.</summary>
	public void Query(Func<AABB, Category, int, object?, bool> callback, ref AABB aabb, object? userData)
	{
		foreach (var pair in _proxies.ToArray())
			if (pair.Value.Box.Overlaps(aabb) && !callback(pair.Value.Box, pair.Value.Categories, pair.Key, userData))
				return;
	}

	/// <summary>
	/// Offers each proxy in <paramref name="categories"/> whose box the ray (local coordinates) crosses to the callback,
	/// which returns -1 to skip it, 0 to stop, or a fraction to shorten the ray to.
	/// </summary>
	public void RayCast(Func<RayCastInput, Category, int, object?, float> callback, ref RayCastInput input, Category categories, object? userData)
	{
		RayCastInput ray = input;
		foreach (var pair in _proxies.ToArray())
		{
			if ((pair.Value.Categories & categories) == 0)
				continue;
			NVector2 end = ray.Point1 + (ray.Point2 - ray.Point1) * ray.MaxFraction;
			var rayBox = new AABB(NVector2.Min(ray.Point1, end) - new NVector2(ray.Radius), NVector2.Max(ray.Point1, end) + new NVector2(ray.Radius));
			if (!pair.Value.Box.Overlaps(rayBox))
				continue;
			float value = callback(ray, pair.Value.Categories, pair.Key, userData);
			if (value == 0f)
				return;
			if (value > 0f && value < ray.MaxFraction)
				ray.MaxFraction = value;
		}
	}
}
