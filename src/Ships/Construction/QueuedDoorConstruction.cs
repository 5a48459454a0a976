using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Construction;

/// <summary>
/// A door the ship's crew are to build. Once parts stand on both of its sides and nothing else is
/// in its place, the door is placed under construction and crew bring its resources through its
/// sinks; the door's construction tracker finishes it when the last of them arrives.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[TrackMultipleReferences]
internal class QueuedDoorConstruction : ConstructionManager.IQueuedConstructionMembers
{
	private readonly Dictionary<ID<ResourceRules>, DoorConstructionSink> _sinks = new Dictionary<ID<ResourceRules>, DoorConstructionSink>();
	private readonly Dictionary<ID<ResourceRules>, int> _anticipatedResourceDeltas = new Dictionary<ID<ResourceRules>, int>();
	private bool _isRemoved;
	private bool _isCreatePending;

	public QueuedDoorConstruction(Ship ship, DoorInfo door, bool isRepair, bool allowPartialConstruction)
	{
		Ship = ship ?? throw new ArgumentNullException(nameof(ship));
		Door = door;
		IsRepair = isRepair;
		AllowPartialConstruction = allowPartialConstruction;
		Init();
	}

	/// <summary>Reads a saved construction; the ship being read is the custom object of the serial operation.</summary>
	[GenericConstructor]
	protected QueuedDoorConstruction(GenericSerialReader reader)
	{
		Ship = SerialState.CurrentOperation.GetCustomObject<Ship>();
		reader.ReflectiveRead(this);
		Init();
	}

	private void Init()
	{
		foreach (var (type, amount) in Door.Rules.Resources)
		{
			if (amount <= 0)
				continue;
			_anticipatedResourceDeltas.AddCount(type, -amount);
			if (!_sinks.ContainsKey(type))
				_sinks.Add(type, new DoorConstructionSink(this, type));
		}
	}

	public Ship Ship { get; }

	[Serialize]
	public DoorInfo Door { get; private set; }
	/// <summary>Whether this rebuilds a destroyed door.</summary>
	[Serialize]
	public bool IsRepair { get; private set; }
	[Serialize(Optional = true)]
	public bool AllowPartialConstruction { get; private set; }

	public bool IsReady { get; private set; }

	/// <summary>What building the door takes from the ship's resources (negative amounts).</summary>
	public IReadOnlyDictionary<ID<ResourceRules>, int> AnticipatedResourceDeltas => _anticipatedResourceDeltas;

	public IEnumerable<IResourceSink> ResourceSinks => _sinks.OrderBy(s => s.Key, ResourceIDComparer.Instance).Select(s => (IResourceSink)s.Value);

	/// <summary>The sink for the resource; a resource the door does not cost gets a sink that takes nothing.</summary>
	public DoorConstructionSink GetConstructionSink(ID<ResourceRules> resourceType)
	{
		if (!_sinks.TryGetValue(resourceType, out var sink))
			_sinks.Add(resourceType, sink = new DoorConstructionSink(this, resourceType));
		return sink;
	}

	/// <summary>The door while it stands on the ship under construction; null before and after.</summary>
	public Door? GetDoorUnderConstruction()
		=> Ship.Doors.GetExactDoor(Door) is { IsUnderConstruction: true } door ? door : null;

	public override string ToString() => $"{{Queued construction of {Door}}}";

	/// <summary>A door needs a part on each side, and no finished door in its place.</summary>
	private bool CanBuild()
	{
		var location = Door.Location;
		if (Ship.Parts[location.Cell, PartRectType.Physical] is null || Ship.Parts[location.OppositeCell, PartRectType.Physical] is null)
			return false;
		return Ship.Doors[location] is not { } existing || existing.IsUnderConstruction && Ship.Doors.GetExactDoor(Door) == existing;
	}

	private void EnqueueCreateDoor()
	{
		if (_isCreatePending || Ship.Sim is not { } sim)
			return;
		_isCreatePending = true;
		sim.EnqueueDeterministic(Ship.UniqueID, () =>
		{
			_isCreatePending = false;
			if (_isRemoved || !IsReady || GetDoorUnderConstruction() != null || Ship.Doors[Door.Location] != null)
				return;
			Ship.Doors.CreateDoor(Door.Rules, Door.Location, Ship.IsHumanPlayerShip, underConstruction: true);
		});
	}

	void ConstructionManager.IQueuedConstructionMembers.RefreshReady(bool? forceReady)
	{
		if (_isRemoved)
			return;
		IsReady = forceReady ?? CanBuild();
		if (IsReady && GetDoorUnderConstruction() == null)
			EnqueueCreateDoor();
	}

	void ConstructionManager.IQueuedConstructionMembers.OnRemoved()
	{
		_isRemoved = true;
		IsReady = false;
	}

	/// <summary>
	/// Takes one resource of the door's cost into the door under construction.
	/// </summary>
	internal sealed class DoorConstructionSink : IResourceSink
	{
		public DoorConstructionSink(QueuedDoorConstruction owner, ID<ResourceRules> resourceType)
		{
			Owner = owner;
			ResourceType = resourceType;
		}

		public QueuedDoorConstruction Owner { get; }
		public ID<ResourceRules> ResourceType { get; }

		public Ship Ship => Owner.Ship;
		public SimRoot Sim => Owner.Ship.Sim;
		/// <summary>The part on a side of the door that stands built, where crew bring the door's resources.</summary>
		public Part? Part => Owner.Ship.Parts[Owner.Door.Location.Cell, PartRectType.Normal] is { IsUnderConstruction: false } part ? part
			: Owner.Ship.Parts[Owner.Door.Location.OppositeCell, PartRectType.Normal];
		public IntRect? TileRect => new IntRect(Owner.Door.Location.Cell, IntVector2.One);
		public Vector2 Center => Owner.Door.Location.Center;
		public string? Name => Owner.Door.Rules.NameKey.Text;

		public bool IsConstructionSink => true;
		public bool AllowPartialConstruction => Owner.AllowPartialConstruction;
		public bool AllowExternalDelivery => true;
		public bool CanReceive => Owner.IsReady && GetRemainingCapacity(ResourceType, false) > 0;

		public int GetSortPriority(bool externalDelivery, MPValueType valueType) => ResourceManager.SORT_PRIORITY_CONSUMER;

		/// <summary>Resources go into the placed door, so nothing is taken before it stands.</summary>
		public int GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch)
		{
			if (resourceType != ResourceType || Owner.GetDoorUnderConstruction() is not { } door)
				return 0;
			return Mathx.Max(DoorConstructionTracker.GetConstructionTracker(door).GetRemainingResourcesNeeded(resourceType), 0);
		}

		public Destination GetDeliveryDestination(CrewSoul? crew, Destination? pickupDest)
			=> Part is { } part ? new Destination(part) : new Destination(Owner.Ship, Center);

		public int? GetBaseRolePriority(Role role, ID<ResourceRules> resourceType)
		{
			int priority;
			if (Ship.Rules.AssociateConstructJobWithPart is { } associatedPart)
			{
				if (role == null || !role.Priorities.TryGetValue(new PriorityKey(associatedPart, ConstructPartJob.FakeComponentID), out priority))
					priority = Ship.Rules.DefaultConstructPriority;
			}
			else
				priority = Ship.Rules.DefaultConstructPriority;
			return priority > 0 ? priority : null;
		}

		public int ReceiveResources(ID<ResourceRules> resourceType, int amount, bool sticky, bool playSound = true)
		{
			if (resourceType != ResourceType || Owner.GetDoorUnderConstruction() is not { } door)
				return 0;
			return DoorConstructionTracker.GetConstructionTracker(door).ReceiveResources(resourceType, amount, playSound);
		}

		public override string ToString() => $"{{{ResourceType} for {Owner}}}";
	}
}
