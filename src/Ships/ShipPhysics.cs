/*
 * Keeps a ship's physics body and its fixtures in step with the ship's parts, and answers part and
 * overlap queries against them. Part grid cells and custom circle or polygon colliders are first
 * queued in pending collections; ForceUpdateFixtures later destroys queued fixtures and, once a
 * body exists, processes the rest. It runs from FixedUpdate through this component and through a
 * proxy. Any method that queues work switches fixed updating on, and a flush switches it off
 * again. A spatial tree in body-local space mirrors every fixture's bounds, so point and shape
 * queries can avoid the physics engine. Damping is recomputed from the current speed before each
 * physics step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Colliders;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Geometry.Containers2D;
using Halfling.Physics2D.Collision.Shapes;
using Halfling.Physics2D.Common;
using Halfling.Physics2D.Dynamics;
using Halfling.Scene2D;
using Halfling.Scene2D.Physics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using static Garvetix.Simulation.CollisionCategories;
using Extensions = Garvetix.Game.Multiplayer.Extensions;
using MathRect = Halfling.Geometry.Rect;

namespace Garvetix.Ships;

internal partial class ShipPhysics : PermanentShipComponent
{
	/// <summary>
	/// Raised when a fixture leaves the body, either on a queued destroy or when a cell rectangle
	/// is torn down to be merged.
	/// </summary>
	public event EventHandler<Fixture> FixtureAdded;
	public event EventHandler<Fixture> FixtureRemoved;
	[Editable]
	public Body Body => PhysicsWrapper.Body;
	[Editable]
	public ShipRules Rules => Ship.Rules;
	[Editable]
	public ScenePhysicsWrapper PhysicsWrapper { get; }
	/// <summary>
	/// Zero when there is no body or it has no fixtures, so callers never read the mass of an empty
	/// body.
	/// </summary>
	public float DisplayMass => Body is { FixtureList.Count: > 0 }
		? Body.Mass
		: 0;
	
	//new additions to _fixturesByCell that have yet to be processed
	private readonly Dictionary<IntVector2, (float Density, Category CollisionCategories)> _newCells;
	
	//all custom colliders, mapped to their fixtures
	private readonly Dictionary<BaseCollider, CustomFixtureInfo> _customFixtures;
	//The set of custom fixtures for each part
	private readonly Dictionary<Part, List<Fixture>> _partCustomFixtures;
	/// <summary>
	/// Fixtures waiting to be detached and dropped from the tree on the next flush.
	/// </summary>
	private readonly List<FixtureInfo> _fixturesToDestroy;
	
	/// <summary>
	/// Upper limits on a neighbouring cell rectangle's width and height; a neighbour at or above
	/// the limit is never merged with.
	/// </summary>
	private const int MAX_FIXTURE_WIDTH = 10;
	private const int MAX_FIXTURE_HEIGHT = 10;
	
	/// <summary>
	/// Runs this component's FixedUpdate a second time, in bucket 9, so pending fixtures are
	/// flushed at two points in the fixed-update order.
	/// </summary>
	private readonly CustomFixedUpdateProxy _updateFixtures2Proxy;
	/// <summary>
	/// Set whenever fixtures are removed or re-queued, recording that the fixture set changed since
	/// it was last processed.
	/// </summary>
	private bool _updatedFixtures;
	/// <summary>
	/// Custom fixtures that are created and listed but not yet attached to the body.
	/// </summary>
	private readonly List<Fixture> _newCustomFixtures;
	
	//the set of all fixtures, for fast queries
	private readonly GeoTree<FixtureInfo, IBounded2DShape> _fixtureTree;

	public ShipPhysics(Ship ship)
		: base(ship)
	{
		_fixturesByCell = new Dictionary<IntVector2, CellsFixtureInfo>();
		_customFixtures = new Dictionary<BaseCollider, CustomFixtureInfo>();
		_partCustomFixtures = new Dictionary<Part, List<Fixture>>();
		_fixturesToDestroy = [];
		_fixtureTree = new GeoTree<FixtureInfo, IBounded2DShape>();
		_newCells = new Dictionary<IntVector2, (float Density, Category CollisionCategories)>();
		_newCustomFixtures = [];
		
		// This component's own flush runs in bucket -18; the proxy runs the same flush again in
		// bucket 9.
		FixedUpdateBucket = -18;
		
		_updateFixtures2Proxy = new CustomFixedUpdateProxy(
			9,
			FixedUpdate,
			ship);
		ship.Components.Add(_updateFixtures2Proxy);
		
		// The wrapper owns the body and builds it through CreateBody, with velocity limits taken
		// from the ship rules.
		PhysicsWrapper = new ScenePhysicsWrapper(CreateBody)
		{
			Interpolate = true,
			FixedUpdateBucket = 0,
			MaxAbsLinearVelocity = ship.Rules.MaxAbsLinearVelocity,
			MaxAbsAngularVelocity = ship.Rules.MaxAbsAngularVelocity,
		};
		ship.Components.Add(PhysicsWrapper);
		PhysicsWrapper.CreatedBody += OnCreatedBody;
		PhysicsWrapper.DestroyingBody += OnDestroyingBody;
		PhysicsWrapper.BeforeFixedUpdate += OnUpdateDamping;
		ship.Parts.PartAdded += OnPartAdded;
		ship.Parts.PartRemoved += OnPartRemoved;

		// Registered last, after the proxy and the wrapper have been added to the ship.
		ship.Components.Add(this);
	}
	
	/// <summary>
	/// The order of these calls fixes the resulting hash, so reordering or adding values changes
	/// it.
	/// </summary>
	public void GetIntegrityHash(IntegrityHash iHash)
	{
		FixedUpdatingEnabled.GetIntegrityHash(iHash);
		Extensions.GetIntegrityHash(Body.LocalCenter, iHash);
		Extensions.GetIntegrityHash(Body.WorldCenter, iHash);
		Body.Mass.GetIntegrityHash(iHash);
		Body.Inertia.GetIntegrityHash(iHash);
		Extensions.GetIntegrityHash(Body.Position, iHash);
		Body.Rotation.GetIntegrityHash(iHash);
		Extensions.GetIntegrityHash(Body.LinearVelocity, iHash);
		Body.AngularVelocity.GetIntegrityHash(iHash);
	}
	
	public bool IntersectsWithWorldShape<T>(T worldShape)
		where T : I2DShape, IShapeMethods<IBounded2DShape>
	{
		// The tree holds body-local bounds, so the world shape is moved into that space before
		// testing.
		T localShape = PhysicsWrapper.TransformShapeFromWorld(worldShape);
		return _fixtureTree.HasIntersectsWith(localShape);
	}
	
	//NOTE: This should ONLY be used for game-play mechanics!!!
	//Using this is not physics-engine friendly.
	public Part? GetPartUnderWorldPoint(Vector2 worldPoint)
	{
		// Two transforms are needed: ship coordinates go to the fixture's part lookup, while
		// wrapper-local coordinates index the fixture tree.
		Vector2 shipPoint = Ship.DetTransformPointFromWorld(worldPoint);
		Vector2 localPoint = PhysicsWrapper.TransformPointFromWorld(worldPoint);
		// Only the first tree entry that contains the point is used; with no hit the chain yields
		// null.
		Part? part = _fixtureTree.FindContains(localPoint)
			.Select(geo => geo.Object)
			.FirstOrDefault()
			?.GetContactPart(shipPoint, Ship);
		// A part that belongs to another ship, or to no ship, is reported as no part.
		return part != null && part.Ship == Ship
			? part
			: null;
	}

	public Part? GetContactPart(Fixture contactFixture, Vector2 worldContactPoint, out BaseCollider? hitCollider)
	{
		Vector2 shipContactPoint = Ship.DetTransformPointFromWorld(worldContactPoint);
		return GetLocalContactPart(contactFixture, shipContactPoint, out hitCollider);
	}

	public Part? GetLocalContactPart(Fixture contactFixture, Vector2 localContactPoint, out BaseCollider? hitCollider)
	{
		if (contactFixture == null)
		{
			throw new ArgumentNullException(nameof(contactFixture));
		}
		// Fixtures without a FixtureInfo, including removed custom colliders whose UserData was
		// cleared, give no part and no collider.
		if (contactFixture.UserData is not FixtureInfo fixtureInfo)
		{
			hitCollider = null;
			return null;
		}
		Part? part = fixtureInfo.GetContactPart(localContactPoint, Ship);
		if (part?.Ship == null)
		{
			hitCollider = null;
			return null;
		}
		// Only custom fixtures report a collider; cell fixtures give a part with a null collider.
		hitCollider = (fixtureInfo as CustomFixtureInfo)?.Collider;
		return part;
	}

	public void AddCustomCollider(BaseCollider collider, Circle shipCircle, float density, Category collisionCategories, Part part)
	{
		if (collider == null)
		{
			throw new ArgumentNullException(nameof(collider));
		}
		if (part == null)
		{
			throw new ArgumentNullException(nameof(part));
		}
		// The fixture is only built and queued here; it is attached to the body on a later flush.
		// Registering the same collider twice throws from Dictionary.Add.
		Circle shipCircle2 = new Circle(in shipCircle.Center, shipCircle.Radius);
		CircleShape physShape = new CircleShape(shipCircle2.Radius, density);
		physShape.Position = shipCircle2.Center;
		Fixture fixture = new Fixture(physShape);
		fixture.CollisionCategories = collisionCategories;
		fixture.Restitution = Rules.Restitution;
		CustomFixtureInfo customFixtureInfo = new CustomFixtureInfo(part, collider, fixture);
		fixture.UserData = customFixtureInfo;
		// The tree key is kept so the entry can be removed when the fixture is destroyed.
		customFixtureInfo.TreeKey = _fixtureTree.AddGetKey(customFixtureInfo, shipCircle2);
		_customFixtures.Add(collider, customFixtureInfo);
		_newCustomFixtures.Add(fixture);
		if (!_partCustomFixtures.TryGetValue(part, out var partFixtures))
		{
			partFixtures = new List<Fixture>();
			_partCustomFixtures.Add(part, partFixtures);
		}
		partFixtures.Add(fixture);
		SetFixedUpdatingEnabled(enabled: true);
	}

	public void AddCustomCollider(BaseCollider collider, Vertices vertices, float density, Category collisionCategories, Part part)
	{
		if (collider == null)
		{
			throw new ArgumentNullException(nameof(collider));
		}
		if (part == null)
		{
			throw new ArgumentNullException(nameof(part));
		}
		// Bounds start at the opposite extremes so the first vertex sets them. For example,
		// vertices (1,2), (4,-1) and (3,5) give the rectangle from (1,-1) to (4,5). With no
		// vertices the starting extremes are used unchanged.
		float minX = float.MaxValue;
		float maxX = float.MinValue;
		float minY = float.MaxValue;
		float maxY = float.MinValue;
		foreach (Vector2 vertex in vertices)
		{
			minX = Mathx.Min(vertex.X, minX);
			maxX = Mathx.Max(vertex.X, maxX);
			minY = Mathx.Min(vertex.Y, minY);
			maxY = Mathx.Max(vertex.Y, maxY);
		}
		PolygonShape physShape = new PolygonShape(vertices, density);
		Fixture fixture = new Fixture(physShape);
		fixture.CollisionCategories = collisionCategories;
		fixture.Restitution = Rules.Restitution;
		CustomFixtureInfo customFixtureInfo = new CustomFixtureInfo(part, collider, fixture);
		fixture.UserData = customFixtureInfo;
		// The axis-aligned box of the vertices serves as the tree bounds for the polygon.
		customFixtureInfo.TreeKey = _fixtureTree.AddGetKey(customFixtureInfo, MathRect.FromEdges(minX, minY, maxX, maxY));
		_customFixtures.Add(collider, customFixtureInfo);
		_newCustomFixtures.Add(fixture);
		if (!_partCustomFixtures.TryGetValue(part, out var partFixtures))
		{
			partFixtures = new List<Fixture>();
			_partCustomFixtures.Add(part, partFixtures);
		}
		partFixtures.Add(fixture);
		SetFixedUpdatingEnabled(enabled: true);
	}
	public void RemoveCustomCollider(BaseCollider collider)
	{
		if (collider == null)
		{
			throw new ArgumentNullException(nameof(collider));
		}
		// Throws KeyNotFoundException if the collider was never added.
		CustomFixtureInfo customFixtureInfo = _customFixtures[collider];
		// A fixture that has not been attached yet is dropped from the pending list so it is never
		// added to the body.
		_newCustomFixtures.Remove(customFixtureInfo.Fixture);
		// Clearing UserData makes contact lookups on this fixture return no part from now on.
		customFixtureInfo.Fixture.UserData = null;
		_customFixtures.Remove(collider);
		List<Fixture> list = _partCustomFixtures[customFixtureInfo.Part];
		list.Remove(customFixtureInfo.Fixture);
		// The part's entry is removed once its last custom fixture is gone, so GetCustomFixtures
		// then returns null.
		if (list.Count == 0)
		{
			_partCustomFixtures.Remove(customFixtureInfo.Part);
		}
		// The body and tree removal waits for the next flush.
		_fixturesToDestroy.Add(customFixtureInfo);
		_updatedFixtures = true;
		SetFixedUpdatingEnabled(enabled: true);
	}

	public Fixture GetCustomFixture(BaseCollider collider)
	{
		if (collider == null)
		{
			throw new ArgumentNullException(nameof(collider));
		}
		return _customFixtures[collider].Fixture;
	}

	public IReadOnlyList<Fixture> GetCustomFixtures(Part part)
	{
		if (part == null)
		{
			throw new ArgumentNullException(nameof(part));
		}
		// Returns null when the part has no custom fixtures; otherwise the live internal list is
		// returned.
		_partCustomFixtures.TryGetValue(part, out List<Fixture> value);
		return value;
	}
	
	public void ForceUpdateFixtures()
	{
		for (int i = 0; i < _fixturesToDestroy.Count; i++)
		{
			FixtureInfo fixtureInfo = _fixturesToDestroy[i];
			// The null check covers fixtures that were queued and then removed before they were
			// ever attached to a body.
			fixtureInfo.Fixture.Body?.Remove(fixtureInfo.Fixture);
			_fixtureTree.Remove(fixtureInfo.TreeKey);
			FixtureRemoved?.Invoke(this, fixtureInfo.Fixture);
			_updatedFixtures = true;
		}
		_fixturesToDestroy.Clear();
		if (Body is not null)
		{
			// Remaining pending work is processed only when a body exists, since fixtures can only
			// be attached to one.
			ProcessUpdatedParts();
		}
		// Disables both this component and the proxy until new work is queued.
		SetFixedUpdatingEnabled(enabled: false);
	}
	
	public void WriteTo(GenericSerialWriter writer)
	{
		if (writer is null)
		{
			throw new ArgumentNullException(nameof(writer));
		}
		// Paths must match those read in ReadFrom.
		writer.WriteToPath("Position", PhysicsWrapper.Location);
		writer.WriteToPath("Rotation", PhysicsWrapper.Rotation);
		writer.WriteToPath("LinearVelocity", PhysicsWrapper.LinearVelocity);
		writer.WriteToPath("AngularVelocity", PhysicsWrapper.AngularVelocity);
	}

	public void ReadFrom(GenericSerialReader reader)
	{
		if (reader is null)
		{
			throw new ArgumentNullException(nameof(reader));
		}
		// Position and rotation are applied through the ship, while velocities go straight to the
		// wrapper.
		Ship.Location = reader.ReadFromPath<Vector2>("Position");
		Ship.Rotation = reader.ReadFromPath<Direction>("Rotation");
		PhysicsWrapper.LinearVelocity = reader.ReadFromPath<Vector2>("LinearVelocity");
		PhysicsWrapper.AngularVelocity = reader.ReadFromPath<Angle>("AngularVelocity");
	}
	
	private void OnUpdateDamping(object sender, FixedUpdateEventArgs e)
	{
		// Damping scales as a power of speed with a floor. For example, speed 20, factor-per-speed
		// 10 and exponent 2 give a factor of 4; with base 0.5 that is 2, kept unless the minimum
		// is higher. With a positive exponent, a stopped ship gets the minimum.
		float speed = Body.LinearVelocity.Length();
		float dampingFactor = Mathx.Pow(
			speed / Rules.LinearDampingFactorPerSpeed,
			Rules.LinearDampingFactorPerSpeedExponent);
		Body.LinearDamping = Mathx.Max(Rules.BaseLinearDamping * dampingFactor, Rules.MinLinearDamping);
		{
			// Angular damping uses the same formula on the absolute angular velocity, so either
			// spin direction damps alike.
			float absAngularVel = Mathx.Abs(Body.AngularVelocity);
			float angularDampingFactor = Mathx.Pow(
				absAngularVel / Rules.AngularDampingFactorPerSpeed,
				Rules.AngularDampingFactorPerSpeedExponent);
			Body.AngularDamping = Mathx.Max(Rules.BaseAngularDamping * angularDampingFactor, Rules.MinAngularDamping);
		}
	}

	#region FixedUpdate
	protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		// Shared by this component and the proxy, so both flush the same pending work.
		ForceUpdateFixtures();
	}
	#endregion
	
	#region Body Creation
	private Body CreateBody(ScenePhysicsWrapper spw, Vector2 pos, Direction rot)
	{
		Body body = Sim.PhysicsWorld.CreateBody(pos, (float)rot, BodyType.Dynamic);
		//The idea is that UseWholeBodyBroadPhase causes the body to be treated like one big fixture instead of a bunch, improving its performance if it has a lot of fixtures
		body.UseWholeBodyBroadPhase = true;
		body.LinearDamping = Ship.Rules.MinLinearDamping;
		body.AngularDamping = Ship.Rules.MinAngularDamping;
		body.UserData = Ship;
		// Mass data is not reset automatically as fixtures change.
		body.AutoResetMassData = false;
		body.IsBullet = true;
		// Continuous collision starts at the simulation's threshold velocity scaled by the ship's
		// uniform scale.
		body.CCDThresholdVelocity = GameApp.Rules.Simulation.CCDThresholdVelocity * Ship.UniformScale;
		return body;
	}
	#endregion

	#region Event Handling
	/// <summary>
	/// Maps each cell covered by a rectangle fixture to its fixture info, so every cell of a
	/// rectangle points to the same entry.
	/// </summary>
	private readonly Dictionary<IntVector2, CellsFixtureInfo> _fixturesByCell;
	private void OnCreatedBody(object sender, EventArgs e)
	{
		// Velocities are saved before the fixtures are rebuilt and restored afterwards, so the new
		// body keeps the motion it was created with.
		Vector2 vel = Body.LinearVelocity;
		float angVel = Body.AngularVelocity;
		foreach (Part part in Ship.Parts)
		{
			// Every existing part is queued again, then flushed at once.
			OnPartAdded(part);
		}
		
		ForceUpdateFixtures();
		
		Body.LinearVelocity = vel;
		Body.AngularVelocity = angVel;
	}
	private void OnDestroyingBody(object sender, EventArgs e)
	{
		foreach (Part part in Ship.Parts)
		{
			OnPartRemoved(part);
		}
	}
	private void OnPartAdded(Part part)
	{
		// Only parts whose rules ask for a rectangle collider contribute cells, and only while a
		// body exists.
		if (Body is not null && part.Rules!.GenerateRectCollider)
		{
			foreach (IntVector2 cell in part.GetCells(part.Rules.RectColliderRectType))
			{
				AddCell(cell, part.Rules.Density, part.Rules.GetCollisionCategoriesFor(false));
			}
		}
	}
	private void OnPartRemoved(Part part)
	{
		if (Body is not null && part.Rules!.GenerateRectCollider)
		{
			foreach (IntVector2 cell in part.GetCells(part.Rules.RectColliderRectType))
			{
				RemoveCell(cell);
			}
		}
	}
	#endregion

	#region Shape Processing
	private void AddCell(IntVector2 cell, float density, Category collisionCategories)
	{
		// Dictionary.Add throws if the cell is already queued.
		_newCells.Add(cell, (density, collisionCategories));
		SetFixedUpdatingEnabled(enabled: true);
	}
	
	/// <summary>
	/// Looks for one neighbouring rectangle fixture that lines up with the new rectangle and
	/// matches its density and categories. Left and right are tried first, then above and below,
	/// and the first match wins. The neighbour is then removed and its cells are queued again, so
	/// the next pass can build one larger rectangle.
	/// </summary>
	private bool CombineWithExistingFixture(IntRect newFixture, float density, Category collisionCategories)
	{
		// Takes the fixture off the body and out of the tree and the cell map, then puts its cells
		// back in the pending set with their old density and categories.
		void _ReAddFixture(CellsFixtureInfo fixture)
		{
			Body.Remove(fixture.Fixture);
			_fixtureTree.Remove(fixture.TreeKey);
			FixtureRemoved?.Invoke(this, fixture.Fixture);
			foreach (IntVector2 cell in fixture.Rect)
			{
				_fixturesByCell.Remove(cell);
				_newCells.Add(cell, (fixture.Density, fixture.Fixture.CollisionCategories));
			}
			_updatedFixtures = true;
		}
		// The cell just left of the new rectangle's top-left corner. For a new rectangle at X=5,
		// Y=2, 1 wide and 3 high, a left neighbour covering X=2 to 4, with Y=2 and height 3,
		// qualifies.
		IntVector2 leftLoc = new IntVector2(newFixture.Left - 1, newFixture.Top);
		if (_fixturesByCell.TryGetValue(leftLoc, out CellsFixtureInfo left) &&
			left.Rect.Width < MAX_FIXTURE_WIDTH &&
			left.Density.Equals(density) &&
			left.Rect.Y == newFixture.Y &&
			left.Rect.Height == newFixture.Height &&
			left.Fixture.CollisionCategories == collisionCategories)
		{
			_ReAddFixture(left);
			return true;
		}
		// Right is the first column past the rectangle, so this is the cell just to its right.
		IntVector2 rightLoc = new IntVector2(newFixture.Right, newFixture.Top);
		if (_fixturesByCell.TryGetValue(rightLoc, out CellsFixtureInfo right) &&
			right.Rect.Width < MAX_FIXTURE_WIDTH &&
			right.Density.Equals(density) &&
			right.Rect.Y == newFixture.Y &&
			right.Rect.Height == newFixture.Height &&
			right.Fixture.CollisionCategories == collisionCategories)
		{
			_ReAddFixture(right);
			return true;
		}
		// Vertical merges need the same column and the same width instead of the same row and
		// height.
		IntVector2 aboveLoc = new IntVector2(newFixture.Left, newFixture.Top - 1);
		if (_fixturesByCell.TryGetValue(aboveLoc, out CellsFixtureInfo above) &&
			above.Rect.Height < MAX_FIXTURE_HEIGHT &&
			above.Density.Equals(density) &&
			above.Rect.X == newFixture.X &&
			above.Rect.Width == newFixture.Width &&
			above.Fixture.CollisionCategories == collisionCategories)
		{
			_ReAddFixture(above);
			return true;
		}
		// Bottom is the first row past the rectangle, so this is the cell just below it.
		IntVector2 belowLoc = new IntVector2(newFixture.Left, newFixture.Bottom);
		if (_fixturesByCell.TryGetValue(belowLoc, out CellsFixtureInfo below) &&
			below.Rect.Height < MAX_FIXTURE_HEIGHT &&
			below.Density.Equals(density) &&
			below.Rect.X == newFixture.X &&
			below.Rect.Width == newFixture.Width &&
			below.Fixture.CollisionCategories == collisionCategories)
		{
			_ReAddFixture(below);
			return true;
		}
		return false;
	}
	#endregion
	/// <summary>
	/// Keeps this component and the proxy switched on or off together.
	/// </summary>
	private void SetFixedUpdatingEnabled(bool enabled)
	{
		FixedUpdatingEnabled = enabled;
		_updateFixtures2Proxy.FixedUpdatingEnabled = enabled;
	}

	#region Types
	private abstract class FixtureInfo
	{
		public readonly Fixture Fixture;
		/// <summary>
		/// Key returned when the entry was added to the tree, used to remove it again.
		/// </summary>
		public int TreeKey;
		/// <summary>
		/// Maps a ship-space point on the fixture to the part it belongs to.
		/// </summary>
		public abstract Part GetContactPart(Vector2 shipPoint, Ship ship);
		
		protected FixtureInfo(Fixture fixture)
		{
			Fixture = fixture;
		}
	}

	private partial class CellsFixtureInfo : FixtureInfo
	{
		/// <summary>
		/// The grid cells this fixture covers; the rectangle and the density are compared when
		/// merging neighbours.
		/// </summary>
		public readonly IntRect Rect;
		public readonly float Density;
		public CellsFixtureInfo(IntRect rect, float density, Fixture fixture)
			: base(fixture)
		{
			Rect = rect;
			Density = density;
		}
	}

	private class CustomFixtureInfo : FixtureInfo
	{
		public readonly Part Part;
		public readonly BaseCollider Collider;
		
		public CustomFixtureInfo(Part part, BaseCollider collider, Fixture fixture)
			: base(fixture)
		{
			Part = part;
			Collider = collider;
		}

		/// <summary>
		/// A custom fixture belongs to a single part, so the point is ignored.
		/// </summary>
		public override Part GetContactPart(Vector2 shipPoint, Ship ship)
		{
			return Part;
		}
	}
	#endregion
}
