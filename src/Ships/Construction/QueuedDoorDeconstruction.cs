using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Doors;
using Halfling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Construction;

/// <summary>
/// A door the ship's crew are to take down. While it is ready, a deconstruction job has crew carry
/// its materials off; the door leaves the ship with the last of them, and the construction manager
/// then drops this entry.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[TrackMultipleReferences]
internal class QueuedDoorDeconstruction : ConstructionManager.IQueuedConstructionMembers
{
	private readonly Dictionary<ID<ResourceRules>, int> _anticipatedResourceDeltas = new Dictionary<ID<ResourceRules>, int>();
	private DeconstructDoorJob? _job;
	private bool _isRemoved;

	public QueuedDoorDeconstruction(Ship ship, Door door)
	{
		Ship = ship ?? throw new ArgumentNullException(nameof(ship));
		Door = door ?? throw new ArgumentNullException(nameof(door));
		Init();
	}

	/// <summary>Reads a saved deconstruction; the ship being read is the custom object of the serial operation.</summary>
	[GenericConstructor]
	protected QueuedDoorDeconstruction(GenericSerialReader reader)
	{
		Ship = SerialState.CurrentOperation.GetCustomObject<Ship>();
		reader.ReflectiveRead(this);
		if (Door is null)
			throw new DeserializeAsNullException();
		Init();
	}

	private void Init()
	{
		// What the door will give back: what it holds while under construction, else its cost.
		if (Door.IsUnderConstruction)
		{
			var tracker = DoorConstructionTracker.GetConstructionTracker(Door);
			foreach (var (type, _) in Door.Rules.Resources)
				_anticipatedResourceDeltas.AddCount(type, tracker.GetStoredResources(type));
		}
		else
		{
			foreach (var (type, amount) in Door.Rules.Resources)
				_anticipatedResourceDeltas.AddCount(type, amount);
		}
	}

	public Ship Ship { get; }

	[Serialize]
	public Door Door { get; private set; }

	public bool IsReady { get; private set; }

	/// <summary>What taking the door down gives back to the ship's resources (positive amounts).</summary>
	public IReadOnlyDictionary<ID<ResourceRules>, int> AnticipatedResourceDeltas => _anticipatedResourceDeltas;

	public override string ToString() => $"{{Queued deconstruction of {Door}}}";

	void ConstructionManager.IQueuedConstructionMembers.RefreshReady(bool? forceReady)
	{
		if (_isRemoved)
			return;
		// A door can come down whenever it is still on the ship.
		IsReady = forceReady ?? Door.Ship == Ship;
		SetJob(IsReady);
	}

	void ConstructionManager.IQueuedConstructionMembers.OnRemoved()
	{
		_isRemoved = true;
		IsReady = false;
		SetJob(false);
	}

	private void SetJob(bool hasJob)
	{
		if (hasJob == (_job != null))
			return;
		if (hasJob)
		{
			_job = new DeconstructDoorJob(Door);
			Ship.Jobs.AddJob(_job);
		}
		else
		{
			Ship.Jobs.RemoveJob(_job!, true);
			_job = null;
		}
	}
}
