/*
 * Runs one part's crewing job: it holds the part's crew up to Rules.Crew, sends each crew member
 * to a destination point on the part, and binds arrived crew to crew locations. Crew flow through
 * assignment (OnCrewAssigned picks a destination index), GetDestination (where to walk),
 * OnCrewArrived (joins _arrivedCrew, may displace the lowest-priority arrival, claims a location)
 * and OnCrewUnassigned (frees it all again). OnUpdatedCrew tracks how long prerequisites have gone
 * unmet, and that time drives DesiredCrew and priorities. The destination index, location and
 * next-switch maps are all keyed by CrewSoul and must be cleared together on unassignment.
 */
using System.Collections.Immutable;
using Garvetix.Crew;
using Garvetix.Simulation;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Roles;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using static Garvetix.Localization.Strings;

namespace Garvetix.Ships.Crew.Jobs;

internal class PartCrewJob : Job
{
	private readonly PartCrew _partCrew;
	private readonly List<CrewSoul> _arrivedCrew = new List<CrewSoul>();
	private readonly Dictionary<CrewSoul, int> _crewDestinationIndexes = new Dictionary<CrewSoul, int>();
	private readonly List<CrewLocation> _unusedCrewLocations = new List<CrewLocation>();
	private readonly Dictionary<CrewSoul, CrewLocationWrapper> _usedCrewLocations = new Dictionary<CrewSoul, CrewLocationWrapper>();
	/// <summary>
	/// Null unless the rules set a SwitchLocationInterval; when present, it holds each arrived crew
	/// member's time to move to another destination.
	/// </summary>
	private readonly Dictionary<CrewSoul, Time>? _nextCrewDestTimes;
	/// <summary>
	/// Starts at negative infinity, so prerequisites count as met until the first unmet update
	/// turns it into positive infinity, which abandons the job at once rather than after the delay.
	/// </summary>
	private Time _timeWithoutPrerequisiteMet = Time.NegativeInfinity;
	private Time _timeWithoutHighPriorityPrerequisiteMet;
	private Time? _lastUpdateCrewTime;

	public event Action<Job, CrewSoul>? CrewLeft;

	public event EventHandler<EventArgs>? GainedMinCrew;

	public event EventHandler<EventArgs>? LostMinCrew;

	public override Part? Part => _partCrew.Part;

	public override int DesiredCrew => ArePrerequisitesMet ? _partCrew.Rules.Crew : 0;

	public override int MinAssignedCrew => DesiredCrew;

	public bool ArePrerequisitesMet => _timeWithoutPrerequisiteMet < _partCrew.Rules.PrerequisitesUnmetAbandonDelay;

	public bool AreHighPriorityPrerequisitesMet => _timeWithoutHighPriorityPrerequisiteMet < _partCrew.Rules.PrerequisitesUnmetAbandonDelay;

	public IReadOnlyList<CrewSoul> ArrivedCrew => _arrivedCrew;

	/// <summary>
	/// Allows searching beyond this ship, through an airlock, only when some crew source targeting
	/// this part sits on a part with no path to it.
	/// </summary>
	public override NonContiguousCrewSearchMode AllowNonContiguousCrewSearch
	{
		get
		{
			return CrewSource.GetPartTargeters(Part!).Any(cs => !cs.Part.HasPathTo(Part!, false))
				? NonContiguousCrewSearchMode.EnabledRequireAirlock
				: NonContiguousCrewSearchMode.Disabled;
		}
	}

	public PartCrewJob(PartCrew partCrew)
	{
		if (partCrew == null) throw new ArgumentNullException(nameof(partCrew));
		_partCrew = partCrew;
		if (partCrew.Rules.CrewLocations != null)
		{
			foreach (var locRef in partCrew.Rules.CrewLocations)
			{
				var crewLoc = partCrew.Part.GetComponent<CrewLocation>(locRef);
				_unusedCrewLocations.Add(crewLoc);
			}
		}

		if (partCrew.Rules.SwitchLocationInterval != null)
		{
			_nextCrewDestTimes = new Dictionary<CrewSoul, Time>();
		}
	}

	/// <summary>
	/// The first call only records the time; later calls add the elapsed time to the unmet counters
	/// or reset them to zero when the prerequisite holds.
	/// </summary>
	public override void OnUpdatedCrew()
	{
		var curTime = Sim.LogicalTime;
		if (_lastUpdateCrewTime != null)
		{
			var dt = curTime - _lastUpdateCrewTime.Value;
			if (_partCrew.IsPrerequisiteBeforeCrewingMet)
			{
				_timeWithoutPrerequisiteMet = 0f;
			}
			else if (_timeWithoutPrerequisiteMet >= Time.Zero)
			{
				_timeWithoutPrerequisiteMet += dt;
			}
			else
			{
				_timeWithoutPrerequisiteMet = Time.PositiveInfinity;
			}

			if (_partCrew.IsHighPriorityPrerequisiteMet)
			{
				_timeWithoutHighPriorityPrerequisiteMet = 0f;
			}
			else
			{
				_timeWithoutHighPriorityPrerequisiteMet += dt;
			}
		}

		_lastUpdateCrewTime = curTime;
	}

	/// <summary>
	/// Crew stay put only if the job is not over-filled, they have arrived, the job holds its
	/// minimum, their role has a priority here, and their crew source is not targeting other parts
	/// instead.
	/// </summary>
	public override bool IsCrewSticky(CrewSoul crew)
	{
		bool IsAssignedToOther()
		{
			if (crew.CrewSource is { TargetedParts.Count: > 0 } cs && Part is not null)
			{
				return !cs.IsTargetingPart(Part);
			}

			return false;
		}

		return _arrivedCrew.Count <= _partCrew.Rules.Crew &&
			_arrivedCrew.Contains(crew) &&
			AssignedCrew.Count >= MinAssignedCrew &&
			GetBaseRolePriority(crew.Role) != null &&
			!IsAssignedToOther();
	}

	public override Destination GetDestination(CrewSoul crew)
	{
		if (crew == null) throw new ArgumentNullException(nameof(crew));
		if (!AssignedCrew.Contains(crew))
		{
			throw new InvalidOperationException("The specified crew is not assigned to this job.");
		}

		// Arrived crew normally get the default destination and stay; with switching enabled, once
		// their scheduled time passes (or none is scheduled) they release their location and walk
		// to a freshly chosen destination. The time is rescheduled on their next arrival.
		if (_arrivedCrew.Contains(crew))
		{
			if (_nextCrewDestTimes != null)
			{
				if (!_nextCrewDestTimes.TryGetValue(crew, out var nextCrewDestTime) || Sim.LogicalTime >= nextCrewDestTime)
				{
					if (_usedCrewLocations.Remove(crew, out var cl)) cl.Destroy(this);
					int destIndex = GetCrewDestinationIndex();
					_crewDestinationIndexes[crew] = destIndex;
					_nextCrewDestTimes.Remove(crew);
					return new Destination(_partCrew.Part, _partCrew.Part.TransformPointFromRules(_partCrew.Rules.CrewDestinations[destIndex]));
				}
			}

			return default;
		}
		else if (_crewDestinationIndexes.TryGetValue(crew, out int desiredDestinationIndex))
		{
			// The modulo keeps an index within the destination array. With 3 destinations, a
			// stored index of 4 leads to destination 1.
			int destinationIndex = desiredDestinationIndex % _partCrew.Rules.CrewDestinations!.Length;
			return new Destination(_partCrew.Part, _partCrew.Part.TransformPointFromRules(_partCrew.Rules.CrewDestinations[destinationIndex]));
		}
		else
		{
			// Without destination points, crew head for a random point inset by 0.01 from each
			// edge of the part's rectangle.
			var rect = _partCrew.Part.PhysicalRect;
			return new Destination(_partCrew.Part, new Vector2(Rand.Single(rect.Left + 0.01f, rect.Right - 0.01f), Rand.Single(rect.Top + 0.01f, rect.Bottom - 0.01f)));
		}
	}

	public override void OnCrewArrived(CrewSoul crew, Time dt, out Destination newDest)
	{
		if (crew == null) throw new ArgumentNullException(nameof(crew));

		if (!_arrivedCrew.Contains(crew))
		{
			_arrivedCrew.Add(crew);

			// Fires only when the count hits Rules.Crew exactly, so each filling of the job raises
			// the event once.
			if (_arrivedCrew.Count == _partCrew.Rules.Crew)
			{
				GainedMinCrew?.Invoke(this, EventArgs.Empty);
			}

			// Each pass must shrink _arrivedCrew, and OnCrewUnassigned does that when the
			// displaced crew member is unassigned. Ties prefer displacing someone who shares the
			// newcomer's destination index.
			while (_arrivedCrew.Count > _partCrew.Rules.Crew)
			{
				int nearestIndex = _crewDestinationIndexes.TryGetValue(crew, out var desiredDestinationIndex) ? desiredDestinationIndex : -1;
				var toDisplace = GetLowestPriorityArrivedCrew(nearestIndex);
				UnassignCrew(toDisplace);
			}
		}

		// The newcomer may have just been displaced by the loop above, so it takes a location only
		// if it still belongs to this job.
		if (crew.Job == this)
		{
			// The nearest unused location is chosen before the crew member's old location goes
			// back to the pool, so the old one is not a candidate.
			var crewLoc = crew.ShipCrew is { } sc ? GetBestCrewLocation(sc.Location) : null;
			if (crewLoc != null)
			{
				if (_usedCrewLocations.Remove(crew, out var cl)) cl.Destroy(this);
				_unusedCrewLocations.Remove(crewLoc);
				_usedCrewLocations.Add(crew, new CrewLocationWrapper(crew.ShipCrew!, crewLoc));
			}

			if (_nextCrewDestTimes != null)
			{
				if (Sim != null)
				{
					if (!_nextCrewDestTimes.ContainsKey(crew))
					{
						// A random delay within the interval staggers when arrived crew move on.
						_nextCrewDestTimes.Add(crew, Sim.LogicalTime + Rand.Time(_partCrew.Rules.SwitchLocationInterval!.Value));
					}
				}
			}
		}

		newDest = default;
	}

	public override bool GetSearchOrigin(
		out Destination? origin,
		out float distanceToOrigin,
		List<Ship>? additionalSearchShips
	)
	{
		origin = new Destination(_partCrew.Part);
		distanceToOrigin = 0f;
		return true;
	}

	public void WriteTo(GenericSerialWriter writer)
	{
		WriteAssignedCrew(writer);
		writer.WriteToPath("ArrivedCrew", _arrivedCrew);
		writer.WriteToPath("CrewDestinationIndexes", _crewDestinationIndexes);
		if (_nextCrewDestTimes != null)
		{
			writer.WriteToPath("NextCrewDestTimes", _nextCrewDestTimes);
		}
	}

	public void ReadFrom(GenericSerialReader reader)
	{
		ReadAssignedCrew(reader);
		if (reader.HasValueAt("ArrivedCrew"))
		{
			// Replaying OnCrewArrived rebuilds the location bindings and switch times; it runs
			// after ReadAssignedCrew so the crew.Job check passes.
			var arrivedCrew = reader.ReadFromPath<CrewSoul[]>("ArrivedCrew");
			foreach (var crew in arrivedCrew)
			{
				OnCrewArrived(crew, Time.Zero, out _);
			}
		}

		if (reader.HasValueAt("CrewDestinationIndexes"))
		{
			reader.ReadContentFromPath("CrewDestinationIndexes", _crewDestinationIndexes);
		}

		if (_nextCrewDestTimes != null && reader.HasValueAt("NextCrewDestTimes"))
		{
			reader.ReadContentFromPath("NextCrewDestTimes", _nextCrewDestTimes);
		}
	}

	public override string ToString()
	{
		return base.ToString() + " for " + _partCrew.Part;
	}


	public override string GetJobName(CrewSoul c)
	{
		return c.Destination.HasDestination
			? FormatText("Jobs/OperateTravelingFmt", Part!.Rules.NameKey.Text)
			: FormatText("Jobs/OperateArrivedFmt", Part!.Rules.NameKey.Text);
	}

	protected sealed override void OnCrewAssigned(CrewSoul crew)
	{
		// Only parts with destination points track indexes; GetDestination falls back to a random
		// point otherwise.
		if (!(_partCrew.Rules.CrewDestinations?.Length > 0)) return;
		if (Ship == null) return;

		_crewDestinationIndexes.Add(crew, GetCrewDestinationIndex());
	}

	/// <summary>
	/// Picks a destination whose highest-priority assigned crew member is lowest, with empty
	/// destinations counting as int.MinValue. Example: 3 destinations with top priorities [5, 2,
	/// empty] give index 2; with [5, 2, 7] they give index 1. Ties are broken at random.
	/// </summary>
	private int GetCrewDestinationIndex()
	{
		int result;
		using (var highestPriorityByDestination = TempList<int>.Alloc())
		{
			var destinationCount = _partCrew.Rules.CrewDestinations.Length;

			for (int i = 0; i < destinationCount; i++)
			{
				highestPriorityByDestination.Add(int.MinValue);
			}

			foreach (var (crew, destinationIndex) in _crewDestinationIndexes)
			{
				if (GetPriority(crew) is not { } priority) continue;

				int wrappedIndex = destinationIndex % destinationCount;
				int curHighest = highestPriorityByDestination[wrappedIndex];
				if (priority > curHighest)
				{
					highestPriorityByDestination[wrappedIndex] = priority;
				}
			}

			var leastBusyDestinationCount = int.MaxValue;
			foreach (var highestPriority in highestPriorityByDestination)
			{
				if (highestPriority < leastBusyDestinationCount)
				{
					leastBusyDestinationCount = highestPriority;
				}
			}

			using var leastBusyDestinationIndexes = TempList<int>.Alloc();
			for (int i = 0; i < highestPriorityByDestination.Count; i++)
			{
				if (highestPriorityByDestination[i] <= leastBusyDestinationCount)
				{
					leastBusyDestinationIndexes.Add(i);
				}
			}

			result = Rand.SelectElement(leastBusyDestinationIndexes);
		}

		return result;
	}

	protected sealed override void OnCrewUnassigned(CrewSoul crew)
	{
		_crewDestinationIndexes.Remove(crew);
		if (_arrivedCrew.Remove(crew))
		{
			if (_usedCrewLocations.TryGetValue(crew, out var clw))
			{
				_usedCrewLocations.Remove(crew);
				clw.Destroy(this);
			}

			CrewLeft?.Invoke(this, crew);

			// Fires only when the count drops from Rules.Crew to one below it, mirroring
			// GainedMinCrew.
			if (_arrivedCrew.Count == _partCrew.Rules.Crew - 1)
			{
				LostMinCrew?.Invoke(this, EventArgs.Empty);
			}
		}

		_nextCrewDestTimes?.Remove(crew);
	}

	private CrewLocation? GetBestCrewLocation(Vector2 loc)
	{
		float dist = float.MaxValue;
		CrewLocation? closest = null;
		foreach (var crewLoc in _unusedCrewLocations)
		{
			float d = crewLoc.ShipLocation.DistanceSquaredTo(ref loc);
			if (d < dist)
			{
				dist = d;
				closest = crewLoc;
			}
		}
		return closest;
	}

	/// <summary>
	/// A crew member with no priority is returned at once. Otherwise the lowest priority wins, and
	/// among equals a later one that matches preferDestIndex replaces an earlier one. The result is
	/// non-null only while _arrivedCrew is non-empty.
	/// </summary>
	private CrewSoul GetLowestPriorityArrivedCrew(int preferDestIndex)
	{
		CrewSoul? lowestPriorityCrew = null;
		int lowestPriority = int.MaxValue;
		foreach (var crew in _arrivedCrew)
		{
			if (GetPriority(crew) is { } priority)
			{
				if (priority < lowestPriority || priority == lowestPriority && _crewDestinationIndexes.TryGetValue(crew, out var priorCrewDest) && priorCrewDest == preferDestIndex)
				{
					lowestPriorityCrew = crew;
					lowestPriority = priority;
				}
			}
			else
			{
				return crew;
			}
		}
		return lowestPriorityCrew!;
	}

	/// <summary>
	/// Roles without an entry under PriorityKey fall back to DefaultPriority. Zero or negative
	/// priorities, or unmet prerequisites, give null. If only the high-priority prerequisite is
	/// unmet, 10000 is subtracted, so 50 becomes -9950 and ranks below any normal priority.
	/// </summary>
	public override int? GetBaseRolePriority(Role? role)
	{
		if (role == null || !role.Priorities.TryGetValue(_partCrew.Rules.PriorityKey, out int priority))
		{
			priority = _partCrew.Rules.DefaultPriority;
		}
		return priority > 0 && ArePrerequisitesMet
			? AreHighPriorityPrerequisitesMet ? priority : priority - 10000
			: null;
	}

	protected override int GetTypeIntegrityHash()
	{
		return 543256;
	}

	/// <summary>
	/// While bound, it makes the crew appear at the crew location and follow that location's moves
	/// through its events. Destroy undoes the overrides, unsubscribes, and returns the location to
	/// the job's unused pool.
	/// </summary>
	private class CrewLocationWrapper
	{
		private readonly ShipCrew _crew;
		private readonly CrewLocation _crewLoc;

		public CrewLocationWrapper(ShipCrew crew, CrewLocation crewLoc)
		{
			_crew = crew;
			_crewLoc = crewLoc;
			_crew.OverrideApparentLocation = _crewLoc.ShipLocation;
			_crewLoc.LocationChanged += OnLocationChanged;
			if (_crewLoc.Rules.EnforceRotation)
			{
				// The location's rotation is offset by ninety degrees before being mapped into
				// ship space.
				_crew.OverrideApparentRotation = _crewLoc.Part.TransformDirectionFromRules(_crewLoc.RulesRotation - Angle.Ninety);
				_crewLoc.RotationChanged += OnRotationChanged;
			}
		}

		public void Destroy(PartCrewJob pcj)
		{
			_crew.OverrideApparentLocation = null;
			_crewLoc.LocationChanged -= OnLocationChanged;
			if (_crewLoc.Rules.EnforceRotation)
			{
				_crew.OverrideApparentRotation = null;
				_crewLoc.RotationChanged -= OnRotationChanged;
			}
			pcj._unusedCrewLocations.Add(_crewLoc);
		}

		private void OnLocationChanged(object? sender, EventArgs e)
		{
			_crew.OverrideApparentLocation = _crewLoc.ShipLocation;
		}

		private void OnRotationChanged(object? sender, EventArgs e)
		{
			_crew.OverrideApparentRotation = _crewLoc.Part.TransformDirectionFromRules(_crewLoc.RulesRotation - Angle.Ninety);
		}
	}
}
