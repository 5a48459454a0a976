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
/// A part the ship's crew are to build. Once it is ready (its underlying parts are built, nothing
/// that stays stands in its way, and it joins the ship), the part is placed under construction,
/// crew bring its resources through its sinks (one for each resource of its cost) and a
/// construction job has crew build it. The construction manager removes it when the built part
/// takes its place.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[TrackMultipleReferences]
internal class QueuedPartConstruction : ConstructionManager.IQueuedConstructionMembers
{
	#region Fields

	private readonly Dictionary<ID<ResourceRules>, PartConstructionSink> _sinks = new Dictionary<ID<ResourceRules>, PartConstructionSink>();
	private readonly Dictionary<ID<ResourceRules>, int> _anticipatedResourceDeltas = new Dictionary<ID<ResourceRules>, int>();
	private ConstructPartJob? _job;
	private bool _isRemoved;
	private bool _isCreatePending;

	#endregion

	#region Events

	/// <summary>Raised when something that will not go away comes to stand in the part's way.</summary>
	public event EventHandler<QueuedPartConstruction>? ConstructionBlocked;
	public event EventHandler<QueuedPartConstruction>? ConstructionUnblocked;

	#endregion

	#region Init

	public QueuedPartConstruction(Ship ship, PartInfo part, bool isUnderlying, bool isRepair, bool allowPartialConstruction)
	{
		Ship = ship ?? throw new ArgumentNullException(nameof(ship));
		Part = part;
		IsUnderlying = isUnderlying;
		IsRepair = isRepair;
		AllowPartialConstruction = allowPartialConstruction;
		Init();
	}

	/// <summary>Reads a saved construction; the ship being read is the custom object of the serial operation.</summary>
	[GenericConstructor]
	protected QueuedPartConstruction(GenericSerialReader reader)
	{
		Ship = SerialState.CurrentOperation.GetCustomObject<Ship>();
		reader.ReflectiveRead(this);
		Init();
	}

	private void Init()
	{
		// The part's cost, less what its underlying parts already paid, is what building it takes
		// from the ship.
		foreach (var (type, amount) in Part.Rules.ResourcesMinusUnderlying)
		{
			if (amount <= 0)
				continue;
			_anticipatedResourceDeltas.AddCount(type, -amount);
			_sinks.Add(type, new PartConstructionSink(this, type));
		}
	}

	#endregion

	#region Properties

	public Ship Ship { get; }

	[Serialize]
	public PartInfo Part { get; private set; }
	/// <summary>Whether this is a part laid under another queued part, rather than one the player asked for.</summary>
	[Serialize]
	public bool IsUnderlying { get; private set; }
	/// <summary>Whether this rebuilds a destroyed part.</summary>
	[Serialize]
	public bool IsRepair { get; private set; }
	/// <summary>Whether crew may start building before the whole cost is there.</summary>
	[Serialize(Optional = true)]
	public bool AllowPartialConstruction { get; private set; }

	public bool IsReady { get; private set; }
	public bool IsBlocked { get; private set; }

	/// <summary>What building the part takes from the ship's resources (negative amounts).</summary>
	public IReadOnlyDictionary<ID<ResourceRules>, int> AnticipatedResourceDeltas => _anticipatedResourceDeltas;

	/// <summary>The sinks that take the part's resources, in the resources' order.</summary>
	public IEnumerable<IResourceSink> ResourceSinks => _sinks.OrderBy(s => s.Key, ResourceIDComparer.Instance).Select(s => (IResourceSink)s.Value);

	#endregion

	#region Methods

	/// <summary>The sink for the resource; a resource the part does not cost gets a sink that takes nothing.</summary>
	public PartConstructionSink GetConstructionSink(ID<ResourceRules> resourceType)
	{
		if (!_sinks.TryGetValue(resourceType, out var sink))
			_sinks.Add(resourceType, sink = new PartConstructionSink(this, resourceType));
		return sink;
	}

	/// <summary>The tracker of the part while it stands on the ship under construction; null before and after.</summary>
	public PartConstructionTracker? GetTracker(out Part? part)
	{
		part = Ship.Parts.GetExactPart(Part, PartRectType.Normal);
		if (part is { IsUnderConstruction: true })
			return PartConstructionTracker.GetConstructionTracker(part);
		part = null;
		return null;
	}

	public override string ToString() => $"{{Queued construction of {Part}}}";

	/// <summary>
	/// Whether the part can be built now: its underlying parts are built, every part in its way is
	/// one that stays under it or one being taken down, and it touches the ship (or is the first
	/// part). blocked: a part that stays stands in its way.
	/// </summary>
	private bool CanBuild(out bool blocked)
	{
		blocked = false;
		var manager = Ship.ConstructionManager;
		bool ready = true;
		foreach (var cell in Part.Rect)
		{
			var existing = Ship.Parts[cell, PartRectType.Normal];
			if (existing is null || (existing.IsUnderConstruction && existing.IsUnderlyingOf(Part, true)))
				continue;
			if (existing.IsUnderlyingOf(Part, false))
				continue;
			ready = false;
			if (!manager.IsDeconstructionQueued(existing, true))
				blocked = true;
		}
		if (!ready)
			return false;

		if (!IsUnderlying)
		{
			foreach (var underlying in Part.GetUnderlyingConstructions())
			{
				var built = Ship.Parts.GetExactPart(underlying, PartRectType.Normal);
				if (built is null || built.IsUnderConstruction)
					return false;
			}
		}

		// A part must join the ship, unless it is the ship's first.
		bool hasOtherParts = Ship.Parts.Any(p => !p.Rect.IntersectsWith(Part.Rect));
		return !hasOtherParts || Ship.Parts.HasPartAdjacentTo(Part.PhysicalRect, PartRectType.Physical, AdjacencyFlags.Sides);
	}

	/// <summary>
	/// Places the part under construction, clearing the underlying parts it goes over. It is done in
	/// step with the simulation, after the refresh that found the part ready.
	/// </summary>
	private void EnqueueCreatePart()
	{
		if (_isCreatePending || Ship.Sim is not { } sim)
			return;
		_isCreatePending = true;
		sim.EnqueueDeterministic(Ship.UniqueID, () =>
		{
			_isCreatePending = false;
			if (_isRemoved || !IsReady || GetTracker(out _) != null)
				return;
			if (ShipUpdateInfo.TestBlockage(Ship, Part.Rect, true))
				return;
			bool isBatching = Ship.ConstructionManager.TryBeginBatchUpdate();
			foreach (var cell in Part.PhysicalRect)
				if (Ship.Parts[cell, PartRectType.Normal] is { } underlying)
					Ship.Parts.RemovePart(underlying, PartsManager.CrewAction.Eject, destroyed: false, removeDoors: false);
			var part = Ship.Parts.CreatePart(Part.Rules, Part.Location, Part.Rotation, Part.FlipX,
				spawnedFromDestroyed: IsRepair, builtByPlayer: Ship.IsHumanPlayerShip, defaultToMinHealth: true, underConstruction: true);
			if (isBatching)
				Ship.ConstructionManager.EndBatchUpdate(part.Rect, part.GetProhibitedCells(), part.Rules.ProhibitedBy, part.Rules.IsUnderlying);
		});
	}

	private void SetJob(bool hasJob)
	{
		if (hasJob == (_job != null))
			return;
		if (hasJob)
		{
			_job = new ConstructPartJob(Part);
			Ship.Jobs.AddJob(_job);
		}
		else
		{
			Ship.Jobs.RemoveJob(_job!, true);
			_job = null;
		}
	}

	#endregion

	#region IQueuedConstructionMembers

	void ConstructionManager.IQueuedConstructionMembers.RefreshReady(bool? forceReady)
	{
		if (_isRemoved)
			return;
		bool blocked = false;
		bool ready = forceReady ?? CanBuild(out blocked);
		IsReady = ready;
		if (blocked != IsBlocked)
		{
			IsBlocked = blocked;
			if (blocked)
				ConstructionBlocked?.Invoke(this, this);
			else
				ConstructionUnblocked?.Invoke(this, this);
		}

		if (ready && GetTracker(out _) == null)
			EnqueueCreatePart();
		SetJob(ready);
	}

	void ConstructionManager.IQueuedConstructionMembers.OnRemoved()
	{
		_isRemoved = true;
		IsReady = false;
		SetJob(false);
	}

	#endregion

	/// <summary>
	/// Takes one resource of the part's cost into the part under construction.
	/// </summary>
	internal sealed class PartConstructionSink : IResourceSink
	{
		public PartConstructionSink(QueuedPartConstruction owner, ID<ResourceRules> resourceType)
		{
			Owner = owner;
			ResourceType = resourceType;
		}

		public QueuedPartConstruction Owner { get; }
		public ID<ResourceRules> ResourceType { get; }

		public Ship Ship => Owner.Ship;
		public SimRoot Sim => Owner.Ship.Sim;
		/// <summary>The part while it stands under construction, where crew bring its resources; null before.</summary>
		public Part? Part => Owner.GetTracker(out var part) != null ? part : null;
		public IntRect? TileRect => Owner.Part.PhysicalRect;
		public Vector2 Center => Owner.Part.LocalCenter;
		public string? Name => Owner.Part.Rules.NameKey.Text;

		public bool IsConstructionSink => true;
		public bool AllowPartialConstruction => Owner.AllowPartialConstruction;
		public bool AllowExternalDelivery => true;
		public bool CanReceive => Owner.IsReady && GetRemainingCapacity(ResourceType, false) > 0;

		public int GetSortPriority(bool externalDelivery, MPValueType valueType) => ResourceManager.SORT_PRIORITY_CONSUMER;

		public int GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch)
		{
			if (resourceType != ResourceType)
				return 0;
			// Resources go into the placed part, so nothing is taken before it stands.
			return Owner.GetTracker(out _)?.GetRemainingResourcesNeeded(resourceType) ?? 0;
		}

		public Destination GetDeliveryDestination(CrewSoul? crew, Destination? pickupDest)
			=> Part is { } part ? new Destination(part) : new Destination(Owner.Ship, Owner.Part.LocalCenter);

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
			if (resourceType != ResourceType)
				return 0;
			var tracker = Owner.GetTracker(out _);
			return tracker?.ReceiveResources(resourceType, amount, playSound) ?? 0;
		}

		public override string ToString() => $"{{{ResourceType} for {Owner}}}";
	}
}
