using System;
using System.Reflection;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Resources;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;

namespace Garvetix.Resources;

/// <summary>
/// An amount of one resource floating in space, dropped by a destroyed part, ejected from an
/// airlock or spawned with the map. Crew and collecting weapons pick it up for a ship; once its
/// whole quantity is taken it leaves the simulation.
/// </summary>
/// <remarks>
/// A nugget moves by its own velocity, which dampens away, and comes to rest below
/// <see cref="NuggetRules.RestSpeed"/>; only moving (dynamic) nuggets are stepped. The deterministic
/// location changes in fixed steps; the drawn location is blended between the last two.
/// </remarks>
[TrackMultipleReferences(ExcludeSerializers = new[] { typeof(BinarySerializer) })]
internal class Nugget : SimObject, SimNuggetManager.INuggetMembers, IResourceSource, ITarget, IGenericSerializable
{
	#region Nested interfaces

	/// <summary>What a nugget tells the simulation's nugget manager.</summary>
	public interface ISimNuggetManagerMembers
	{
		void ConvertToStatic(Nugget nugget);
		void ConvertToDynamic(Nugget nugget);
		void OnQuantityChanged(Nugget nugget);
	}

	/// <summary>Marks the manager that puts nuggets far from any player into stasis.</summary>
	public interface ISimStasisManagerMembers
	{
	}

	#endregion

	#region Fields

	private Vector2 _detLocation;
	private Vector2 _prevDetLocation;
	private Direction _detRotation;
	private Direction _prevDetRotation;
	private int _index = -1;
	private int _batchIndex = -1;
	private IntVector2 _batchCell;
	private int p_quantity;

	#endregion

	#region Init

	public Nugget(ID<ResourceRules> resourceType, int quantity, Vector2 location, Direction rotation,
		NuggetFlags flags = NuggetFlags.None, Vector2 linearVelocity = default, Angle angularVelocity = default,
		ObjectID id = default)
		: base(id, "Nugget")
	{
		if (quantity <= 0)
			throw new ArgumentOutOfRangeException(nameof(quantity));
		ResourceType = resourceType;
		Quantity = quantity;
		Flags = flags;
		LinearVelocity = linearVelocity;
		AngularVelocity = angularVelocity;
		SetDetTransform(location, rotation);
	}

	[GenericConstructor]
	protected Nugget(GenericSerialReader reader)
		: base(reader.ReadFromPath<ObjectID>("ID"), "Nugget")
	{
		ResourceType = reader.ReadFromPath<ID<ResourceRules>>("ResourceType");
		// A resource that the loaded rules no longer have (a removed mod) loads as no nugget.
		if (!GameApp.Rules.TryGetResourceRules(ResourceType, out _))
			throw new DeserializeAsNullException();
		Quantity = reader.ReadFromPath<int>("Quantity");
		Flags = reader.ReadOptionalFromPath("Flags", NuggetFlags.None);
		LinearVelocity = reader.ReadOptionalFromPath("LinearVelocity", Vector2.Zero);
		AngularVelocity = reader.ReadOptionalFromPath("AngularVelocity", Angle.Zero);
		SetDetTransform(reader.ReadFromPath<Vector2>("Location"), reader.ReadFromPath<Direction>("Rotation"));
	}

	void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
	{
		writer.WriteToPath("ID", UniqueID);
		writer.WriteToPath("ResourceType", ResourceType);
		writer.WriteToPath("Quantity", Quantity);
		writer.WriteToPath("Flags", Flags);
		writer.WriteToPath("LinearVelocity", LinearVelocity);
		writer.WriteToPath("AngularVelocity", AngularVelocity);
		writer.WriteToPath("Location", _detLocation);
		writer.WriteToPath("Rotation", _detRotation);
	}

	#endregion

	#region Properties

	public NuggetRules Rules => GameApp.Rules.Nuggets;

	public ID<ResourceRules> ResourceType { get; }
	public ResourceRules ResourceTypeRules => ResourceType.GetResourceRules();
	/// <summary>
	/// The amount of the resource. Setting it redraws the nugget; a nugget set to nothing leaves
	/// the simulation.
	/// </summary>
	public int Quantity
	{
		get => p_quantity;
		set
		{
			value = Mathx.Max(value, 0);
			if (value == p_quantity)
				return;
			p_quantity = value;
			if (Sim is { } sim)
			{
				if (p_quantity == 0)
					sim.Nuggets.RemoveNugget(this);
				else
					((ISimNuggetManagerMembers)sim.Nuggets).OnQuantityChanged(this);
			}
		}
	}
	public NuggetFlags Flags { get; set; }

	public Vector2 LinearVelocity { get; private set; }
	public Angle AngularVelocity { get; private set; }
	/// <summary>Whether the nugget is at rest, and so not stepped.</summary>
	public bool IsStatic => LinearVelocity == Vector2.Zero && AngularVelocity == Angle.Zero;

	/// <summary>The location the simulation computes with, the same on every machine.</summary>
	public Vector2 DetWorldLocation => _detLocation;
	public Direction DetWorldRotation => _detRotation;
	public Circle DetWorldSelectionCircle => new Circle(_detLocation, Rules.SelectionRadius);

	public bool IsWithinSightOfLocalPlayer => Game is { } game && IsWithinSightOfTeam(game.LocalPlayerState.Team);

	#endregion

	#region Methods

	/// <summary>
	/// Places the nugget and sets it moving, in step with the simulation (an ejection, a throw);
	/// a moving nugget is stepped again.
	/// </summary>
	public void FixedDet(Vector2 worldPos, Vector2 velocity)
	{
		bool wasStatic = IsStatic;
		SetDetTransform(worldPos, _detRotation);
		LinearVelocity = velocity;
		if (wasStatic && !IsStatic && Sim is { } sim)
			((ISimNuggetManagerMembers)sim.Nuggets).ConvertToDynamic(this);
	}

	/// <summary>
	/// Takes up to the amount from the nugget and returns what was taken; an emptied nugget leaves
	/// the simulation.
	/// </summary>
	public int SubtractResources(int amount)
	{
		int removed = Mathx.Min(Mathx.Max(amount, 0), Quantity);
		if (removed > 0)
			Quantity -= removed;
		return removed;
	}

	/// <summary>Sets up the nugget's sprite in the batch of nuggets drawn together.</summary>
	public void InitializeQuad(SimRoot sim, out CrewQuadCombined quad)
	{
		// The sprite grows with the quantity, up to twice its size for a full nugget.
		float fill = Mathx.Clamp01((float)Quantity / Mathx.Max(ResourceTypeRules.MaxPerNugget, 1));
		float half = Rules.SpriteSize * (1f + fill) / 4f;
		var center = WorldLocation;
		var rotation = WorldRotation;
		quad = default;
		SetVertex(ref quad.V1, center + new Vector2(-half, -half).RotateAroundOrigin(rotation.Radians), new Vector2(0, 0), rotation);
		SetVertex(ref quad.V2, center + new Vector2(half, -half).RotateAroundOrigin(rotation.Radians), new Vector2(1, 0), rotation);
		SetVertex(ref quad.V3, center + new Vector2(-half, half).RotateAroundOrigin(rotation.Radians), new Vector2(0, 1), rotation);
		SetVertex(ref quad.V4, center + new Vector2(half, half).RotateAroundOrigin(rotation.Radians), new Vector2(1, 1), rotation);

		static void SetVertex(ref CrewQuadCombined.Vertex vertex, Vector2 location, Vector2 uv, Direction rotation)
		{
			vertex.Location = location;
			vertex.Color = Color.White;
			vertex.AnimTextureUV = uv;
			var dir = Vector2.FromAngle(rotation.Radians);
			vertex.Tangent = new Vector4(dir.X, dir.Y, 1f, 1f);
		}
	}

	public bool IsWithinSightOfTeam(int team)
		=> Sim is { } sim && sim.Ships.TeamSightCirclesIntersectWith<Circle>(team, DetWorldSelectionCircle, true);

	public bool IsWithinRadarOfTeam(int team)
		=> Sim is { } sim && sim.Ships.TeamRadarCirclesIntersectWith<Circle>(team, DetWorldSelectionCircle, true);

	public override string ToString() => $"{{Nugget {Quantity} {ResourceType} at {_detLocation}}}";

	private void SetDetTransform(Vector2 location, Direction rotation)
	{
		_detLocation = _prevDetLocation = location;
		_detRotation = _prevDetRotation = rotation;
		Location = location;
		Rotation = rotation;
	}

	#endregion

	#region SimNuggetManager.INuggetMembers

	int SimNuggetManager.INuggetMembers.Index
	{
		get => _index;
		set => _index = value;
	}

	int SimNuggetManager.INuggetMembers.BatchIndex
	{
		get => _batchIndex;
		set => _batchIndex = value;
	}

	IntVector2 SimNuggetManager.INuggetMembers.BatchCell
	{
		get => _batchCell;
		set => _batchCell = value;
	}

	/// <summary>Shows the nugget between its last two fixed steps.</summary>
	void SimNuggetManager.INuggetMembers.UpdateDynamic(float t, float dt)
	{
		Location = Vector2.Lerp(_prevDetLocation, _detLocation, t);
		Rotation = Direction.Lerp(_prevDetRotation, _detRotation, t);
	}

	/// <summary>Moves the nugget one fixed step and slows it; a nugget slow enough comes to rest.</summary>
	void SimNuggetManager.INuggetMembers.FixedUpdateDynamic(float dt)
	{
		var rules = Rules;
		_prevDetLocation = _detLocation;
		_prevDetRotation = _detRotation;
		_detLocation += LinearVelocity * dt;
		_detRotation += (Direction)(AngularVelocity * dt);
		LinearVelocity *= Mathx.Max(1f - rules.LinearDamping * dt, 0f);
		AngularVelocity *= Mathx.Max(1f - rules.AngularDamping * dt, 0f);

		if (LinearVelocity.Length < rules.RestSpeed && Mathx.Abs(AngularVelocity.Radians) < rules.RestSpeed)
		{
			LinearVelocity = Vector2.Zero;
			AngularVelocity = Angle.Zero;
			if (Sim is { } sim)
				((ISimNuggetManagerMembers)sim.Nuggets).ConvertToStatic(this);
		}
	}

	#endregion

	#region IResourceSource

	int IResourceSource.Resources => Quantity;

	/// <summary>Loose resources go to any place that takes them.</summary>
	public int SortPriority => ResourceManager.SORT_PRIORITY_WRONG_TYPE;

	public Destination GetPickUpDestination() => new Destination(_detLocation);

	public Destination GetCrewSearchOrigin() => new Destination(_detLocation);

	/// <summary>Hands the crew member up to one nugget's worth, added to what it already carries of the resource.</summary>
	public int GiveResources(CrewSoul crew, float dt, int maxToGive = int.MaxValue)
	{
		if (crew == null)
			throw new ArgumentNullException(nameof(crew));
		int amount = Mathx.Min(Mathx.Min(maxToGive, Quantity), ResourceTypeRules.MaxPerNugget);
		if (amount <= 0)
			return 0;
		int carried = crew.CarriedResource.QuantityOfType(ResourceType);
		crew.CarriedResource = new CarriedResource(carried + amount, ResourceType);
		return SubtractResources(amount);
	}

	Vector2 IResourceSource.Center => _detLocation;
	Vector2 IResourceSource.WorldCenter => _detLocation;
	IntRect? IResourceSource.TileRect => null;
	bool IResourceSource.AllowExternalPickup => true;

	#endregion

	#region ITarget

	Vector2 ITarget.DetWorldCenter => _detLocation;
	Vector2 ITarget.WorldCenter => WorldLocation;
	Direction ITarget.DetWorldRotation => _detRotation;
	Vector2 ITarget.WorldVelocity => LinearVelocity;
	Vector2 ITarget.WorldAcceleration => Vector2.Zero;
	Angle ITarget.AngularAcceleration => Angle.Zero;
	Vector2 ITarget.WorldCenterOfMass => _detLocation;
	float ITarget.LinearDrag => Rules.LinearDamping;
	float ITarget.AngularDrag => Rules.AngularDamping;
	Ship? ITarget.Ship => null;

	public bool ExistsInSim(SimRoot sim, bool allowNullSim = false) => Sim == sim || (allowNullSim && Sim == null);

	/// <summary>Nuggets belong to no one, so anyone may shoot at them or collect them.</summary>
	bool ITarget.CanBeAttackedBy(Ship? ship, bool allowSelfTarget) => true;

	bool ITarget.IsEnemiesWith(Ship? ship) => false;

	#endregion
}
