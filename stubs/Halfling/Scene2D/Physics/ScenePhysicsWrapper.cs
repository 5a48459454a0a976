// Stand-in for the missing Halfling engine: ScenePhysicsWrapper, the component that gives its node a physics body and keeps node and body in step.
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;
using Halfling.Timing;

namespace Halfling.Scene2D.Physics;

/// <summary>
/// Makes a body in the scene's physics world (through the callback given) while the component is
/// active, at its node's world location and rotation, and removes it when the component stops.
/// Each fixed step it caps the body's velocities and moves the node to where the body is; moving
/// the node otherwise moves the body. Velocities set before the body exists are given to it.
/// </summary>
public class ScenePhysicsWrapper : SceneComponent
{
	public delegate Body CreateBodyCallback(ScenePhysicsWrapper wrapper, Vector2 location, Direction rotation);

	private readonly CreateBodyCallback _createBody;
	private Vector2 _linearVelocity;
	private Angle _angularVelocity;
	private bool _syncingNode;

	public ScenePhysicsWrapper(CreateBodyCallback createBody)
	{
		_createBody = createBody ?? throw new ArgumentNullException(nameof(createBody));
		UpdatingEnabled = false;
		RenderingEnabled = false;
		InputEnabled = false;
		WorldTransformChanged += OnNodeMoved;
	}

	/// <summary>The body while the component is active in a scene with a physics world, else null.</summary>
	public Body? Body { get; private set; }
	public bool Interpolate { get; set; }
	public float MaxAbsLinearVelocity { get; set; } = float.PositiveInfinity;
	public float MaxAbsAngularVelocity { get; set; } = float.PositiveInfinity;

	public event EventHandler<EventArgs>? CreatedBody;
	public event EventHandler<EventArgs>? DestroyingBody;

	/// <summary>Where the body is (the node's world location before there is one); setting it moves both.</summary>
	public Vector2 Location
	{
		get => Body != null ? (Vector2)Body.Position : Node?.WorldLocation ?? Vector2.Zero;
		set
		{
			if (Body != null)
				Body.Position = value;
			if (Node != null)
				Node.WorldLocation = value;
		}
	}

	public Direction Rotation
	{
		get => Body != null ? new Direction(Body.Rotation) : Node?.WorldRotation ?? Direction.Zero;
		set
		{
			if (Body != null)
				Body.Rotation = value.Radians;
			if (Node != null)
				Node.WorldRotation = value;
		}
	}

	/// <summary>The body's location and rotation at the end of the previous fixed step.</summary>
	public Vector2 PreviousLocation { get; private set; }
	public Direction PreviousRotation { get; private set; }

	/// <summary>Takes another wrapper's interpolation setting and previous-step transform (for a body that continues another).</summary>
	public void CopyInterpolationFrom(ScenePhysicsWrapper other)
	{
		if (other == null)
			throw new ArgumentNullException(nameof(other));
		Interpolate = other.Interpolate;
		PreviousLocation = other.PreviousLocation;
		PreviousRotation = other.PreviousRotation;
	}

	public Vector2 LinearVelocity
	{
		get => Body != null ? (Vector2)Body.LinearVelocity : _linearVelocity;
		set
		{
			_linearVelocity = value;
			if (Body != null)
				Body.LinearVelocity = value;
		}
	}

	public Angle AngularVelocity
	{
		get => Body != null ? new Angle(Body.AngularVelocity) : _angularVelocity;
		set
		{
			_angularVelocity = value;
			if (Body != null)
				Body.AngularVelocity = value.Radians;
		}
	}

	/// <summary>A world point in the body's frame (its location and rotation).</summary>
	public Vector2 TransformPointFromWorld(Vector2 worldPoint) => (worldPoint - Location).RotateAroundOrigin(-Rotation.Radians);
	public Vector2 TransformPointToWorld(Vector2 localPoint) => localPoint.RotateAroundOrigin(Rotation.Radians) + Location;

	public T TransformShapeFromWorld<T>(T worldShape) where T : IShape => (T)worldShape.InverseTransform(Location, Rotation.Radians, 1f);
	public T TransformShapeToWorld<T>(T localShape) where T : IShape => (T)localShape.Transform(Location, Rotation.Radians, 1f);

	protected override void OnComponentActivated()
	{
		base.OnComponentActivated();
		if (Body == null && RootNode?.PhysicsWorld != null && Node != null)
		{
			Body = _createBody(this, Node.WorldLocation, Node.WorldRotation);
			Body.LinearVelocity = _linearVelocity;
			Body.AngularVelocity = _angularVelocity.Radians;
			CreatedBody?.Invoke(this, EventArgs.Empty);
		}
	}

	protected override void OnComponentDeactivated()
	{
		base.OnComponentDeactivated();
		if (Body == null)
			return;
		DestroyingBody?.Invoke(this, EventArgs.Empty);
		_linearVelocity = Body.LinearVelocity;
		_angularVelocity = new Angle(Body.AngularVelocity);
		Body.World?.Remove(Body);
		Body = null;
	}

	protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		if (Body == null || Node == null)
			return;
		Vector2 v = Body.LinearVelocity;
		float speed = v.Length;
		if (speed > MaxAbsLinearVelocity)
			Body.LinearVelocity = v * (MaxAbsLinearVelocity / speed);
		if (Math.Abs(Body.AngularVelocity) > MaxAbsAngularVelocity)
			Body.AngularVelocity = Math.Sign(Body.AngularVelocity) * MaxAbsAngularVelocity;
		PreviousLocation = Node.WorldLocation;
		PreviousRotation = Node.WorldRotation;
		_syncingNode = true;
		try
		{
			Node.WorldLocation = Body.Position;
			Node.WorldRotation = new Direction(Body.Rotation);
		}
		finally
		{
			_syncingNode = false;
		}
	}

	private void OnNodeMoved(object? sender, EventArgs e)
	{
		if (_syncingNode || Body == null || Node == null)
			return;
		Body.Position = Node.WorldLocation;
		Body.Rotation = Node.WorldRotation.Radians;
	}
}
