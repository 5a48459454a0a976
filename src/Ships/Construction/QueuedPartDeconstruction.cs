using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Construction;
using Halfling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Construction;

/// <summary>
/// A part the ship's crew are to take down. While it is ready, crew salvage it and its resources
/// come back as nuggets that the ship collects; a part under construction that holds nothing yet is
/// simply removed. Parts marked as low-priority deconstructions (the frame the others stand on)
/// wait until every other part being taken down is gone.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[TrackMultipleReferences]
internal class QueuedPartDeconstruction : ConstructionManager.IQueuedConstructionMembers
{
	/// <summary>How far a queued deconstruction may go now.</summary>
	public enum ReadyState
	{
		/// <summary>It must wait.</summary>
		NotReady,
		/// <summary>Crew may salvage the part.</summary>
		Partial,
		/// <summary>The part may go entirely, at once.</summary>
		Full,
	}

	private static readonly ConditionalWeakTable<Ship, List<QueuedPartDeconstruction>> s_lowPriorityByShip = new();

	/// <summary>The low-priority deconstructions queued on the ship, whose readiness depends on the others.</summary>
	public static IReadOnlyList<QueuedPartDeconstruction> GetLowPriorityDeconstructions(Ship ship)
	{
		if (ship == null)
			throw new ArgumentNullException(nameof(ship));
		return s_lowPriorityByShip.GetValue(ship, _ => new List<QueuedPartDeconstruction>());
	}

	private readonly Dictionary<ID<ResourceRules>, int> _anticipatedResourceDeltas = new Dictionary<ID<ResourceRules>, int>();
	private bool _startedSalvage;
	private bool _isRemoved;
	private bool _isRemovePending;

	public QueuedPartDeconstruction(Part part)
	{
		Part = part ?? throw new ArgumentNullException(nameof(part));
		Ship = part.Ship ?? throw new ArgumentException("The part is on no ship.", nameof(part));
		Init();
	}

	/// <summary>Reads a saved deconstruction; the ship being read is the custom object of the serial operation.</summary>
	[GenericConstructor]
	protected QueuedPartDeconstruction(GenericSerialReader reader)
	{
		Ship = SerialState.CurrentOperation.GetCustomObject<Ship>();
		reader.ReflectiveRead(this);
		if (Part is null)
			throw new DeserializeAsNullException();
		Init();
	}

	private void Init()
	{
		// What taking the part down is expected to give back.
		if (Ship.Sim is { } sim)
			foreach (var (type, _) in Part.Rules.Resources)
			{
				int drop = sim.Nuggets.GetExpectedResourceDrop(type, Part, includeUnderlying: false);
				if (drop > 0)
					_anticipatedResourceDeltas.AddCount(type, drop);
			}
		if (Part.Rules.IsLowPriorityDeconstruction)
			s_lowPriorityByShip.GetValue(Ship, _ => new List<QueuedPartDeconstruction>()).Add(this);
	}

	public Ship Ship { get; }

	[Serialize]
	public Part Part { get; private set; }

	public ReadyState IsReady { get; private set; }

	/// <summary>What taking the part down gives back to the ship's resources (positive amounts).</summary>
	public IReadOnlyDictionary<ID<ResourceRules>, int> AnticipatedResourceDeltas => _anticipatedResourceDeltas;

	public override string ToString() => $"{{Queued deconstruction of {Part}}}";

	private ReadyState GetReadyState()
	{
		if (Part.Ship != Ship)
			return ReadyState.NotReady;
		// Low-priority parts go last: only when no other part is waiting to come down.
		if (Part.Rules.IsLowPriorityDeconstruction
			&& Ship.ConstructionManager.QueuedPartDeconstructions.Any(qpd => !qpd.Part.Rules.IsLowPriorityDeconstruction))
			return ReadyState.NotReady;
		// A part still being built that holds nothing gives nothing back, so it may simply go.
		if (Part.IsUnderConstruction
			&& Part.Rules.Resources.All(r => PartConstructionTracker.GetConstructionTracker(Part).GetStoredResources(r.type) == 0))
			return ReadyState.Full;
		return ReadyState.Partial;
	}

	private void Apply()
	{
		switch (IsReady)
		{
			case ReadyState.NotReady:
				StopSalvage();
				break;
			case ReadyState.Partial:
				if (!_startedSalvage)
				{
					var autoCollect = new HashSet<ID<ResourceRules>>(Part.Rules.Resources.Select(r => r.type));
					Ship.Resources.SalvagePart(Part, autoCollect, autoCancel: false, confirmed: true);
					_startedSalvage = true;
				}
				break;
			case ReadyState.Full:
				StopSalvage();
				if (!_isRemovePending && Ship.Sim is { } sim)
				{
					_isRemovePending = true;
					sim.EnqueueDeterministic(Ship.UniqueID, () =>
					{
						_isRemovePending = false;
						if (!_isRemoved && IsReady == ReadyState.Full && Part.Ship == Ship)
							Ship.Parts.RemovePart(Part, PartsManager.CrewAction.Eject, destroyed: false, removeDoors: false);
					});
				}
				break;
		}
	}

	private void StopSalvage()
	{
		if (!_startedSalvage)
			return;
		_startedSalvage = false;
		if (Part.Ship == Ship && Ship.Resources.GetSalvageJob(Part, MPValueType.Confirmed) is { } job)
			Ship.Resources.RemoveSalvageJob(job);
	}

	void ConstructionManager.IQueuedConstructionMembers.RefreshReady(bool? forceReady)
	{
		if (_isRemoved)
			return;
		IsReady = forceReady == false ? ReadyState.NotReady : GetReadyState();
		Apply();
	}

	void ConstructionManager.IQueuedConstructionMembers.OnRemoved()
	{
		_isRemoved = true;
		IsReady = ReadyState.NotReady;
		StopSalvage();
		if (s_lowPriorityByShip.TryGetValue(Ship, out var list))
			list.Remove(this);
	}
}
