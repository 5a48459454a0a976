// Stand-in for the missing Halfling engine: Body, a rigid body with fixtures, mass from their shapes, velocities, damping, forces and impulses.
using Halfling.Physics2D.Collision.Shapes;
using Halfling.Physics2D.Common;
using NVector2 = System.Numerics.Vector2;

namespace Halfling.Physics2D.Dynamics;

/// <summary>
/// A rigid body. Each world step a dynamic body's velocities take its forces and damping, then
/// its center of mass moves by its linear velocity and it turns about that center by its angular
/// velocity. Mass, center and inertia come from its fixtures' shapes and densities.
/// </summary>
public class Body
{
	private NVector2 _position;
	private float _rotation;
	private NVector2 _force;
	private float _torque;
	private float _inertiaAboutCentroid;

	internal Body(World world, NVector2 position, float rotation, BodyType bodyType)
	{
		World = world;
		_position = position;
		_rotation = rotation;
		BodyType = bodyType;
	}

	public World World { get; internal set; }
	public BodyType BodyType { get; set; }
	public List<Fixture> FixtureList { get; } = new();
	public FixtureTree FixtureTree { get; } = new();
	public object? UserData { get; set; }

	/// <summary>The body's origin in the world.</summary>
	public NVector2 Position
	{
		get => _position;
		set => _position = value;
	}

	/// <summary>The body's rotation in radians.</summary>
	public float Rotation
	{
		get => _rotation;
		set => _rotation = value;
	}

	public NVector2 LinearVelocity { get; set; }
	/// <summary>The change of linear velocity per second over the last step.</summary>
	public NVector2 LinearAcceleration { get; private set; }
	/// <summary>Radians per second.</summary>
	public float AngularVelocity { get; set; }
	/// <summary>How fast the linear velocity falls toward <see cref="LinearDampingRelativeToVelocity"/>, per second.</summary>
	public float LinearDamping { get; set; }
	public float AngularDamping { get; set; }
	/// <summary>The velocity that linear damping pulls toward (zero by default).</summary>
	public NVector2 LinearDampingRelativeToVelocity { get; set; }
	public bool IsBullet { get; set; }
	public bool AutoResetMassData { get; set; } = true;
	public float CCDThresholdVelocity { get; set; }
	public bool UseWholeBodyBroadPhase { get; set; }
	public bool Enabled { get; set; } = true;

	public float Mass { get; private set; }
	/// <summary>Rotational inertia about the body's origin.</summary>
	public float Inertia { get; private set; }
	/// <summary>Rotational inertia about the center of mass.</summary>
	public float IntertiaAboutCentroid => _inertiaAboutCentroid;
	/// <summary>The center of mass in the body's coordinates.</summary>
	public NVector2 LocalCenter { get; private set; }
	public NVector2 WorldCenter => GetWorldPoint(LocalCenter);

	public event OnCollisionEventHandler? OnCollision;

	internal bool RaiseCollision(Fixture mine, Fixture other, Contact contact) => OnCollision == null || OnCollision(mine, other, contact);

	public Transform GetTransform() => new(_position, _rotation);

	public NVector2 GetWorldPoint(NVector2 localPoint) => GetTransform().Apply(localPoint);
	public NVector2 GetLocalPoint(NVector2 worldPoint) => GetTransform().ApplyInverse(worldPoint);
	public NVector2 GetWorldVector(NVector2 localVector) => GetTransform().Rotate(localVector);
	public NVector2 GetLocalVector(NVector2 worldVector) => GetTransform().RotateInverse(worldVector);

	/// <summary>The velocity of a world point moving with the body.</summary>
	public NVector2 GetLinearVelocityFromWorldPoint(NVector2 worldPoint)
	{
		NVector2 r = worldPoint - WorldCenter;
		return LinearVelocity + new NVector2(-AngularVelocity * r.Y, AngularVelocity * r.X);
	}

	public NVector2 GetLinearVelocityFromLocalPoint(NVector2 localPoint) => GetLinearVelocityFromWorldPoint(GetWorldPoint(localPoint));

	public void Add(Fixture fixture)
	{
		if (fixture == null)
			throw new ArgumentNullException(nameof(fixture));
		if (fixture.Body != null)
			throw new InvalidOperationException("The fixture is already on a body.");
		fixture.Body = this;
		FixtureList.Add(fixture);
		fixture.ProxyId = FixtureTree.Add(fixture);
		if (AutoResetMassData)
			ResetMassData();
	}

	public void Remove(Fixture fixture)
	{
		if (fixture == null)
			throw new ArgumentNullException(nameof(fixture));
		if (fixture.Body != this)
			throw new InvalidOperationException("The fixture is not on this body.");
		World?.OnFixtureRemoving(fixture);
		FixtureTree.Remove(fixture);
		FixtureList.Remove(fixture);
		fixture.Body = null;
		fixture.ProxyId = -1;
		if (AutoResetMassData)
			ResetMassData();
	}

	/// <summary>Recomputes mass, center of mass and inertia from the fixtures.</summary>
	public void ResetMassData()
	{
		float mass = 0f, inertia = 0f;
		NVector2 center = NVector2.Zero;
		foreach (Fixture f in FixtureList)
		{
			if (f.Shape.Density == 0f)
				continue;
			MassData md = f.Shape.ComputeMass();
			mass += md.Mass;
			center += md.Mass * md.Centroid;
			inertia += md.Inertia;
		}
		NVector2 oldWorldCenter = WorldCenter;
		if (mass > 0f)
		{
			center /= mass;
			_inertiaAboutCentroid = Math.Max(0f, inertia - mass * NVector2.Dot(center, center));
		}
		else
		{
			_inertiaAboutCentroid = 0f;
		}
		Mass = mass;
		Inertia = inertia;
		LocalCenter = center;
		// A moved center of mass changes the velocity of the new center on a spinning body.
		NVector2 r = WorldCenter - oldWorldCenter;
		LinearVelocity += new NVector2(-AngularVelocity * r.Y, AngularVelocity * r.X);
	}

	public void SetCollisionCategories(Category categories)
	{
		foreach (Fixture f in FixtureList)
			f.CollisionCategories = categories;
	}

	public void SetCollidesWith(Category categories)
	{
		foreach (Fixture f in FixtureList)
			f.CollidesWith = categories;
	}

	public void SetRestitution(float restitution)
	{
		foreach (Fixture f in FixtureList)
			f.Restitution = restitution;
	}

	/// <summary>A force (mass × units / s²) at the center of mass until the next step.</summary>
	public void ApplyForce(NVector2 force) => _force += force;

	/// <summary>A force at a world point until the next step (it also turns the body).</summary>
	public void ApplyForce(NVector2 force, NVector2 worldPoint)
	{
		_force += force;
		NVector2 r = worldPoint - WorldCenter;
		_torque += r.X * force.Y - r.Y * force.X;
	}

	public void ApplyTorque(float torque) => _torque += torque;

	/// <summary>Changes the velocity at once by impulse / mass.</summary>
	public void ApplyLinearImpulse(NVector2 impulse)
	{
		if (BodyType != BodyType.Dynamic || Mass <= 0f)
			return;
		LinearVelocity += impulse / Mass;
	}

	public void ApplyLinearImpulse(NVector2 impulse, NVector2 worldPoint)
	{
		if (BodyType != BodyType.Dynamic || Mass <= 0f)
			return;
		LinearVelocity += impulse / Mass;
		if (_inertiaAboutCentroid > 0f)
		{
			NVector2 r = worldPoint - WorldCenter;
			AngularVelocity += (r.X * impulse.Y - r.Y * impulse.X) / _inertiaAboutCentroid;
		}
	}

	public void ApplyAngularImpulse(float impulse)
	{
		if (BodyType == BodyType.Dynamic && _inertiaAboutCentroid > 0f)
			AngularVelocity += impulse / _inertiaAboutCentroid;
	}

	/// <summary>One step: forces, gravity and damping into velocities (dynamic bodies), then velocities into position and rotation.</summary>
	internal void Integrate(float dt, NVector2 gravity)
	{
		NVector2 velocityBefore = LinearVelocity;
		if (BodyType == BodyType.Static || !Enabled)
		{
			LinearAcceleration = NVector2.Zero;
			_force = NVector2.Zero;
			_torque = 0f;
			return;
		}
		if (BodyType == BodyType.Dynamic)
		{
			NVector2 v = LinearVelocity;
			float w = AngularVelocity;
			if (Mass > 0f)
				v += dt * (gravity + _force / Mass);
			if (_inertiaAboutCentroid > 0f)
				w += dt * _torque / _inertiaAboutCentroid;
			NVector2 relative = LinearDampingRelativeToVelocity;
			v = relative + (v - relative) * (1f / (1f + dt * LinearDamping));
			w *= 1f / (1f + dt * AngularDamping);
			LinearVelocity = v;
			AngularVelocity = w;
		}
		LinearAcceleration = dt > 0f ? (LinearVelocity - velocityBefore) / dt : NVector2.Zero;
		NVector2 center = WorldCenter + dt * LinearVelocity;
		_rotation += dt * AngularVelocity;
		_position = center - GetTransform().Rotate(LocalCenter);
		_force = NVector2.Zero;
		_torque = 0f;
	}
}
