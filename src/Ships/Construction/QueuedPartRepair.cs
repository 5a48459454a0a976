using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Construction;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Construction;

/// <summary>
/// A damaged part the ship's crew are to repair. While it is ready, the part's repair tracker takes
/// the repair's resources through the sinks (one for each resource of the part's cost) and a repair
/// job has crew raise the part's health as far as they pay for. The repair ends when the part is
/// back to full health.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[TrackMultipleReferences]
internal class QueuedPartRepair : ConstructionManager.IQueuedConstructionMembers
{
	private readonly Dictionary<ID<ResourceRules>, PartRepairSink> _sinks = new Dictionary<ID<ResourceRules>, PartRepairSink>();
	private readonly Dictionary<ID<ResourceRules>, int> _anticipatedResourceDeltas = new Dictionary<ID<ResourceRules>, int>();
	private RepairPartJob? _job;
	private bool _isRemoved;
	private bool _isCancelPending;

	public QueuedPartRepair(Part part, bool allowPartialRepair)
	{
		Part = part ?? throw new ArgumentNullException(nameof(part));
		Ship = part.Ship ?? throw new ArgumentException("The part is on no ship.", nameof(part));
		AllowPartialRepair = allowPartialRepair;
		Init();
	}

	/// <summary>Reads a saved repair; the ship being read is the custom object of the serial operation.</summary>
	[GenericConstructor]
	protected QueuedPartRepair(GenericSerialReader reader)
	{
		Ship = SerialState.CurrentOperation.GetCustomObject<Ship>();
		reader.ReflectiveRead(this);
		if (Part is null)
			throw new DeserializeAsNullException();
		Init();
	}

	private void Init()
	{
		// The repair's cost, as the mode prices the part's damage now.
		if (Ship.Sim is { } sim)
		{
			float damageFraction = Part.NonSalvageDamageFraction;
			foreach (var (type, buildCost) in Part.Rules.Resources)
			{
				int cost = sim.Mode.GetRepairCost(type.GetResourceRules(), buildCost, damageFraction, Part.IsBuiltByPlayer);
				if (cost > 0)
					_anticipatedResourceDeltas.AddCount(type, -cost);
			}
		}
		foreach (var (type, _) in Part.Rules.Resources)
			if (!_sinks.ContainsKey(type))
				_sinks.Add(type, new PartRepairSink(this, type));
		Part.HealthChanged += OnHealthChanged;
	}

	public Ship Ship { get; }

	[Serialize]
	public Part Part { get; private set; }
	/// <summary>Whether repair work may start before the whole repair cost is there.</summary>
	[Serialize(Optional = true)]
	public bool AllowPartialRepair { get; private set; }

	public bool IsReady { get; private set; }

	/// <summary>What the repair takes from the ship's resources (negative amounts).</summary>
	public IReadOnlyDictionary<ID<ResourceRules>, int> AnticipatedResourceDeltas => _anticipatedResourceDeltas;

	public IEnumerable<IResourceSink> ResourceSinks => _sinks.OrderBy(s => s.Key, ResourceIDComparer.Instance).Select(s => (IResourceSink)s.Value);

	/// <summary>The sink for the resource; a resource the repair does not need gets a sink that takes nothing.</summary>
	public PartRepairSink GetRepairSink(ID<ResourceRules> resourceType)
	{
		if (!_sinks.TryGetValue(resourceType, out var sink))
			_sinks.Add(resourceType, sink = new PartRepairSink(this, resourceType));
		return sink;
	}

	public override string ToString() => $"{{Queued repair of {Part}}}";

	/// <summary>A part back to full health needs no more repair; the queue drops it in step with the simulation.</summary>
	private void OnHealthChanged(Part part, int oldHealth, int newHealth)
	{
		if (_isRemoved || _isCancelPending || newHealth < part.Rules.MaxHealth || Ship.Sim is not { } sim)
			return;
		_isCancelPending = true;
		sim.EnqueueDeterministic(Ship.UniqueID, () =>
		{
			_isCancelPending = false;
			if (!_isRemoved && Ship.ConstructionManager.IsRepairQueued(Part))
				Ship.ConstructionManager.CancelRepairPart(Part);
		});
	}

	void ConstructionManager.IQueuedConstructionMembers.RefreshReady(bool? forceReady)
	{
		if (_isRemoved)
			return;
		// Parts still being built are finished, not repaired.
		IsReady = forceReady ?? (Part.Ship == Ship && !Part.IsUnderConstruction && !Part.IsDestroyed);
		if (IsReady && PartRepairTracker.GetRepairTracker(Part) is null)
			PartRepairTracker.StartRepair(Part);
		SetJob(IsReady);
	}

	void ConstructionManager.IQueuedConstructionMembers.OnRemoved()
	{
		_isRemoved = true;
		IsReady = false;
		Part.HealthChanged -= OnHealthChanged;
		SetJob(false);
		PartRepairTracker.EndRepair(Part);
	}

	private void SetJob(bool hasJob)
	{
		if (hasJob == (_job != null))
			return;
		if (hasJob)
		{
			_job = new RepairPartJob(Part);
			Ship.Jobs.AddJob(_job);
		}
		else
		{
			Ship.Jobs.RemoveJob(_job!, true);
			_job = null;
		}
	}

	/// <summary>
	/// Takes one resource of the repair's cost into the part's repair tracker.
	/// </summary>
	internal sealed class PartRepairSink : IResourceSink
	{
		public PartRepairSink(QueuedPartRepair owner, ID<ResourceRules> resourceType)
		{
			Owner = owner;
			ResourceType = resourceType;
		}

		public QueuedPartRepair Owner { get; }
		public ID<ResourceRules> ResourceType { get; }

		public Ship Ship => Owner.Ship;
		public Part Part => Owner.Part;
		public SimRoot Sim => Owner.Ship.Sim;

		public bool IsConstructionSink => true;
		public bool AllowPartialConstruction => Owner.AllowPartialRepair;
		public bool AllowExternalDelivery => true;
		public bool CanReceive => Owner.IsReady && GetRemainingCapacity(ResourceType, false) > 0;

		public int GetSortPriority(bool externalDelivery, MPValueType valueType) => ResourceManager.SORT_PRIORITY_CONSUMER;

		public int GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch)
		{
			if (resourceType != ResourceType || !Owner.IsReady)
				return 0;
			return PartRepairTracker.GetRepairTracker(Owner.Part)?.GetRemainingResourcesNeeded(resourceType) ?? 0;
		}

		public Destination GetDeliveryDestination(CrewSoul? crew, Destination? pickupDest) => new Destination(Owner.Part);

		public int? GetBaseRolePriority(Role role, ID<ResourceRules> resourceType)
		{
			int priority;
			if (Ship.Rules.AssociateRepairJobWithPart is { } associatedPart)
			{
				if (role == null || !role.Priorities.TryGetValue(new PriorityKey(associatedPart, RepairPartJob.FakeComponentID), out priority))
					priority = Ship.Rules.DefaultRepairPriority;
			}
			else
				priority = Ship.Rules.DefaultRepairPriority;
			return priority > 0 ? priority : null;
		}

		public int ReceiveResources(ID<ResourceRules> resourceType, int amount, bool sticky, bool playSound = true)
		{
			if (resourceType != ResourceType || PartRepairTracker.GetRepairTracker(Owner.Part) is not { } tracker)
				return 0;
			int received = tracker.ReceiveResources(resourceType, amount);
			if (received > 0 && playSound)
				Owner.Part.PlayOneShotMediaEffects(resourceType.GetResourceRules().StackReceiveMediaEffects);
			return received;
		}

		public override string ToString() => $"{{{ResourceType} for {Owner}}}";
	}
}
