/*
 * Serves as the base for crew jobs run by the job manager: each job tracks its assigned crew,
 * picks destinations and ranks itself for crew by priority. The manager binds a job to a ship
 * through the explicit IJobMembers calls. These set Ship before the OnAddedToShip hook runs and
 * clear it only after OnRemovingFromShip, so both hooks see the ship. Assigning and unassigning
 * update the local list and notify the crew through ICrewSoulMembers. Subclasses supply the
 * destination, base priority, name and a type hash that feeds the integrity hash.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Garvetix.Ships.Crew.Jobs;
internal abstract class Job : JobManager.IJobMembers {
	public const int TARGETED_PRIORITY_BONUS = 100;

	public Ship Ship { get; private set; }
	public SimRoot Sim => Ship?.Sim;
	public GameRoot Game => Sim?.Game;
	public Rand Rand => Ship.Rand;
	public abstract Part Part { get; }
	public abstract int DesiredCrew { get; }
	public IReadOnlyList<CrewSoul> AssignedCrew => _assignedCrew;
	public virtual bool StaticCrewAssignments => false;
	public virtual int MinAssignedCrew => 0;
	public virtual NonContiguousCrewSearchMode AllowNonContiguousCrewSearch => NonContiguousCrewSearchMode.Disabled;
	public virtual bool IsNonActive => false;
	public virtual bool IsLowPriority => false;

	private readonly List<CrewSoul> _assignedCrew = new List<CrewSoul>();
	/// <summary>
	/// Holds the queue index that the job manager reads and writes through IJobMembers.
	/// </summary>
	int JobManager.IJobMembers.LikelyQueueIndex { get => p_likelyQueueIndex; set => p_likelyQueueIndex = value; }
	private int p_likelyQueueIndex;

	/// <summary>
	/// Folds in the type hash, then the part's location (or int.MinValue when there is no part),
	/// then the crew count, so a change in any of these changes the hash input.
	/// </summary>
	public virtual void GetIntegrityHash(IntegrityHash iHash) {
		GetTypeIntegrityHash().GetIntegrityHash(iHash);
		if (Part != null) Part.Location.GetIntegrityHash(iHash);
		else int.MinValue.GetIntegrityHash(iHash);
		_assignedCrew.Count.GetIntegrityHash(iHash);
	}

	public virtual void OnUpdatedCrew() {
	}

	public virtual bool ExistsInSim(SimRoot sim, bool allowNullSim = false) {
		return Ship?.ExistsInSim(sim, allowNullSim) ?? false;
	}

	public virtual bool IsValidFor(CrewSoul crew) {
		if (Ship != crew.HomeShip) return false; // Sanity check

		// Crew carrying a resource fit only jobs whose GetDesiredResourceType matches it. They
		// never fit while they are on a manual ResourceTransferJob.
		if (crew.CarriedResource.Quantity > 0) {
			if (crew.CarriedResource.Type != GetDesiredResourceType()) return false;
			if (crew.Job is ResourceTransferJob resTransferJob && resTransferJob.IsManual) return false; // manual transfers should have priority
		}
		return true;
	}

	public virtual bool IsCrewSticky(CrewSoul crew) {
		return false;
	}

	public virtual void UpdateDestinationOf(CrewSoul crew, ref Destination destination) {
		if (crew == null) throw new ArgumentNullException(nameof(crew));
	}

	public virtual void OnCrewArrived(CrewSoul crew, Time dt, out Destination newDest) {
		if (crew == null) throw new ArgumentNullException(nameof(crew));
		newDest = GetDestination(crew);
	}

	public int? GetPriority(Role role) {
		// A null base priority means the role cannot do this job and is passed through. A targeted
		// part adds the bonus, so a base of 50 becomes 150.
		if (GetBaseRolePriority(role) is int priority) {
			if (Part != null) {
				bool targeted = CrewSource.IsPartTargeted(Part);
				if (targeted) return priority + TARGETED_PRIORITY_BONUS;
			}
			return priority;
		}
		return null;
	}

	public virtual int GetMaxPriorityBonus() {
		if (Part != null) {
			bool targeted = CrewSource.IsPartTargeted(Part);
			if (targeted) return TARGETED_PRIORITY_BONUS;
		}
		return 0;
	}

	public virtual int? GetPriority(CrewSoul c, bool maybeBeingReplaced = false) {
		if (GetBaseRolePriority(c.Role) is int priority) {
			var src = c.CrewSource;
			// When the crew's source has a target list, only the targeted part's job gets the
			// bonus. Other jobs are refused (null) unless OverrideExclusiveAssignment allows the
			// plain priority, so a base of 20 gives 120 on a targeted part and null elsewhere.
			if (src?.TargetedParts != null) {
				if (src.IsTargetingPart(Part)) return priority + TARGETED_PRIORITY_BONUS;
				if (OverrideExclusiveAssignment()) return priority;
				return null;
			}
			return priority;
		}
		return null;
	}

	public virtual float GetRemainingDistance(CrewSoul crew) {
		// A destination on the crew's own ship gives the remaining path length, on another ship
		// gives infinity, and crew not on any ship get float.MaxValue. A space point gives
		// infinity from aboard a ship and straight-line distance otherwise; no target gives 0.
		Destination dest = crew.Destination;
		if (dest.Ship is Ship ship) {
			if (crew.ShipCrew is ShipCrew shipCrew) {
				if (shipCrew.Ship == ship) {
					return shipCrew.RemainingPathLength;
				}
				return float.PositiveInfinity;
			}
			return float.MaxValue;
		}
		if (dest.SpacePoint is Vector2 space) {
			if (crew.IsOnShip) return float.PositiveInfinity;
			return crew.Form.DetWorldLocation.DistanceTo(in space);
		}
		return 0;
	}

	/// <summary>
	/// The list is updated before the crew is notified and before the OnCrewAssigned hook runs.
	/// </summary>
	public virtual void AssignCrew(CrewSoul crew) {
		_assignedCrew.Add(crew);
		((ICrewSoulMembers)crew).OnAssignedToJob(this);
		OnCrewAssigned(crew);
	}

	/// <summary>
	/// OnCrewUnassigned runs before the crew is notified. It runs even if the crew was not in the
	/// list.
	/// </summary>
	public virtual void UnassignCrew(CrewSoul crew) {
		var wasAssigned = _assignedCrew.Remove(crew);
		OnCrewUnassigned(crew);
		((ICrewSoulMembers)crew).OnUnassignedFromJob();
	}

	public virtual string GetDebugText(CrewSoul crew) {
		return $"{GetType().Name}\nPriority: {GetPriority(crew)?.ToString() ?? "NULL"}";
	}

	public override string ToString() {
		return $"{GetType().Name}: {AssignedCrew.Count} crew assigned";
	}

	public abstract Destination GetDestination(CrewSoul crew);
	public abstract bool GetSearchOrigin(out Destination? origin, out float distanceToOrigin, List<Ship> additionalSearchShips);
	public abstract int? GetBaseRolePriority(Role role);
	public abstract string GetJobName(CrewSoul c);

	protected Job() {
	}

	void JobManager.IJobMembers.OnAddedToShip(Ship ship) {
		this.Ship = ship;
		OnAddedToShip();
	}

	void JobManager.IJobMembers.OnRemovingFromShip() {
		OnRemovingFromShip();
		this.Ship = null;
	}

	void JobManager.IJobMembers.OnAddedToSim(SimRoot sim) {
		OnAddedToSim(sim);
	}

	void JobManager.IJobMembers.OnRemovingFromSim() {
		OnRemovingFromSim();
	}

	protected void WriteAssignedCrew(GenericSerialWriter writer) {
		if (writer == null) throw new ArgumentNullException(nameof(writer));
		writer.WriteToPath("AssignedCrew", this._assignedCrew);
	}

	/// <summary>
	/// Loading goes through AssignCrew, so each restored crew gets the same notification and hook
	/// as a live assignment. With no saved entry the list is left unchanged.
	/// </summary>
	protected void ReadAssignedCrew(GenericSerialReader reader) {
		if (reader == null) throw new ArgumentNullException(nameof(reader));
		if (reader.HasValueAt("AssignedCrew")) {
			var crew = reader.ReadFromPath<CrewSoul[]>("AssignedCrew");
			foreach (var soul in crew) this.AssignCrew(soul);
		}
	}

	protected abstract int GetTypeIntegrityHash();
	protected virtual ID<ResourceRules> GetDesiredResourceType() => default;
	protected virtual bool OverrideExclusiveAssignment() => false;
	protected virtual void OnAddedToShip() {
	}
	protected virtual void OnRemovingFromShip() {
	}
	protected virtual void OnAddedToSim(SimRoot sim) {
	}
	protected virtual void OnRemovingFromSim() {
	}
	protected virtual void OnCrewAssigned(CrewSoul crew) {
	}
	protected virtual void OnCrewUnassigned(CrewSoul crew) {
	}

	protected static void GetNearbyConstructionHelperShips(Ship nearShip, List<Ship> found) {
		// Searches the ship's bounding circle inflated by the crew's lose-home-ship warning
		// distance. It skips the ship itself, ships the mode does not allow to help, and ships
		// moving faster than their max construction speed; squared values are compared, which
		// avoids a square root.
		var searchArea = nearShip.DetWorldBoundingCircle.Inflate(nearShip.Crew.Rules.LoseHomeShipWarningDistance);
		var sim = nearShip.Sim;
		sim.Ships.DetFindIntersectingWith(searchArea, found, true, false, (s) => {
			return s != nearShip
				&& sim.Mode.CanShipHelpWithConstruction(s, nearShip)
				// Ships that are moving are probably busy moving.
				&& s.Physics.Body.LinearVelocity.LengthSquared() <= s.Rules.MaxConstructionShipSpeed.Squared();
		});
	}

	public interface ICrewSoulMembers {
		void OnAssignedToJob(Job job);
		void OnUnassignedFromJob();
	}
}
