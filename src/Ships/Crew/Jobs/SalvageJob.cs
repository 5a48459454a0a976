using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Garvetix.Ships.Crew.Jobs;

/// <summary>
/// A player's order to salvage a part, of any ship: crew of the ordering ship fly to the part and
/// take it apart with salvage damage, and weapons that salvage aim at it (it is their target).
/// The resources the part drops of the chosen types are collected into the ordering ship. A job
/// that is cancelled, or whose part is gone, is finished; the ship's resource manager removes it.
/// </summary>
[TrackMultipleReferences(ExcludeSerializers = new[] { typeof(BinarySerializer) })]
internal class SalvageJob : Job, ITarget, IGenericSerializable {
	public static readonly ID<PartComponentRules> FakeSalvageComponentID = new ID<PartComponentRules>("SalvageJob");
	public static readonly ID<PartComponentRules> FakeDeconstructComponentID = new ID<PartComponentRules>("DeconstructJob");

	/// <summary>
	/// Cells of a part each crew member takes apart; a part of 4 cells wants 1 crew member, one of
	/// 5 wants 2.
	/// </summary>
	private const int CELLS_PER_CREW = 4;

	private readonly bool _isDeconstruction;
	// Salvage damage not yet dealt, below one point.
	private float _pendingDamage;

	public Part SalvagePart { get; }

	/// <summary>
	/// The resource types to collect from what the part drops; null for none.
	/// </summary>
	public HashSet<ID<ResourceRules>>? AutoCollectResourceTypes { get; }

	public MPValue<bool> Enabled { get; set; }

	/// <summary>
	/// Whether the job is dropped together with the other automatic jobs of its ship.
	/// </summary>
	public MPValue<bool> AutoCancel { get; set; }

	/// <summary>
	/// When the local player gave the order; Time.MinValue until then.
	/// </summary>
	public Time PlayerTimeIssued { get; set; } = Time.MinValue;

	public override Part Part => SalvagePart;

	public override int DesiredCrew => IsNonActive || !SalvagePart.Rules.IsCrewSalvageable || GetFinished(false)
		? 0
		: (SalvagePart.PhysicalRect.Width * SalvagePart.PhysicalRect.Height + CELLS_PER_CREW - 1) / CELLS_PER_CREW;

	public override bool IsNonActive => !Enabled.Confirmed;

	public override NonContiguousCrewSearchMode AllowNonContiguousCrewSearch => NonContiguousCrewSearchMode.EnabledWithoutAirlock;

	/// <param name="isDeconstruction">The ship takes apart one of its own parts, under the
	/// deconstruction priority rather than the salvage one.</param>
	public SalvageJob(Part part, HashSet<ID<ResourceRules>>? autoCollectResourceTypes, bool autoCancel, bool isDeconstruction, MPValue<bool> enabled) {
		SalvagePart = part ?? throw new ArgumentNullException(nameof(part));
		AutoCollectResourceTypes = autoCollectResourceTypes;
		AutoCancel = new MPValue<bool>(autoCancel);
		_isDeconstruction = isDeconstruction;
		Enabled = enabled;
	}

	[GenericConstructor]
	protected SalvageJob(GenericSerialReader reader)
		: this(reader.ReadFromPath<Part>("Part"),
			reader.ReadOptionalFromPath<HashSet<ID<ResourceRules>>?>("AutoCollectResourceTypes", null),
			reader.ReadFromPath<bool>("AutoCancel"),
			reader.ReadOptionalFromPath("IsDeconstruction", false),
			new MPValue<bool>(reader.ReadOptionalFromPath("Enabled", true))) {
		ReadAssignedCrew(reader);
	}

	void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member) {
		writer.WriteToPath("Part", SalvagePart);
		if (AutoCollectResourceTypes != null) writer.WriteToPath("AutoCollectResourceTypes", AutoCollectResourceTypes);
		writer.WriteToPath("AutoCancel", AutoCancel.Confirmed);
		writer.WriteToPath("IsDeconstruction", _isDeconstruction);
		writer.WriteToPath("Enabled", Enabled.Confirmed);
		WriteAssignedCrew(writer);
	}

	/// <summary>
	/// Finished once the part has left its ship or been taken apart. The expensive check also
	/// counts a part whose ship has left this job's simulation as done.
	/// </summary>
	public bool GetFinished(bool isExpensiveCheck) {
		if (SalvagePart.Ship == null || SalvagePart.IsDestroyed) return true;
		if (isExpensiveCheck && Sim != null && !SalvagePart.ExistsInSim(Sim)) return true;
		return false;
	}

	/// <summary>
	/// Stops the order. An unconfirmed cancel only changes what the player sees; the confirmed one
	/// stops it for everyone and removes the job from its ship.
	/// </summary>
	public void Cancel(bool fromConfirmation) {
		if (fromConfirmation) {
			Enabled = new MPValue<bool>(false);
			Ship?.Resources.RemoveSalvageJob(this);
		} else {
			Enabled = new MPValue<bool>(false, Enabled.Confirmed);
		}
	}

	public override Destination GetDestination(CrewSoul crew) {
		if (SalvagePart.Ship is not { } partShip) return default;
		return new Destination(partShip, SalvagePart.LocalPhysicalCenter, null, crew.Rules.ConstructDistance);
	}

	public override bool GetSearchOrigin(out Destination? origin, out float distanceToOrigin, List<Ship> additionalSearchShips) {
		distanceToOrigin = 0;
		if (SalvagePart.Ship is null) {
			origin = null;
			return false;
		}
		// The crew search starts from the part itself (the job manager reads a ship origin's part).
		origin = new Destination(SalvagePart);
		return true;
	}

	/// <summary>
	/// At the part, each crew member deals salvage damage at the ship's construction speed: one
	/// point of health per DefaultConstructionDurationPerHealth.
	/// </summary>
	public override void OnCrewArrived(CrewSoul crew, Time dt, out Destination newDest) {
		if (GetFinished(false) || IsNonActive) {
			newDest = default;
			return;
		}
		float perHealth = Mathx.Max((float)Ship.Rules.DefaultConstructionDurationPerHealth, 1e-3f);
		_pendingDamage += (float)dt / perHealth;
		int damage = (int)_pendingDamage;
		_pendingDamage -= damage;
		if (damage > 0) {
			using (Sim.PushCurrentActionSourcePlayer(crew.PlayerIndex)) {
				SalvagePart.OnHit(damage, DamageType.Salvage, null, false);
			}
		}
		newDest = GetFinished(false) ? default : GetDestination(crew);
	}

	public override int? GetBaseRolePriority(Role role) {
		var rules = Ship.Rules;
		var associatedPart = _isDeconstruction ? rules.AssociateDeconstructJobWithPart : rules.AssociateSalvageJobWithPart;
		int priority = _isDeconstruction ? rules.DefaultDeconstructPriority : rules.DefaultSalvagePriority;
		if (associatedPart is { } part && role != null && role.Priorities.TryGetValue(new PriorityKey(part, _isDeconstruction ? FakeDeconstructComponentID : FakeSalvageComponentID), out int rolePriority)) {
			priority = rolePriority;
		}
		// A priority of zero or less keeps crew off the job.
		return priority > 0 ? priority : null;
	}

	public override string GetJobName(CrewSoul c) => Strings.FormatText("Jobs/SalvageFmt", SalvagePart.Rules.NameKey.Text.EscapeForXml());

	protected override int GetTypeIntegrityHash() => 559321;

	/// <summary>
	/// Whether any salvage job of any ship is on the part and, if given, matches the condition.
	/// </summary>
	public static bool HasSalvageJob(Part part, Predicate<SalvageJob>? condition = null, bool confirmedOnly = false) {
		if (part == null) throw new ArgumentNullException(nameof(part));
		if (part.Sim is not { } sim) return false;
		var valueType = confirmedOnly ? MPValueType.Confirmed : MPValueType.Displayed;
		for (int i = 0; i < sim.Ships.Count; i++) {
			var job = sim.Ships[i].Resources.GetSalvageJob(part, valueType);
			if (job != null && (condition == null || condition(job))) return true;
		}
		return false;
	}

	/// <summary>
	/// The part was taken apart: of the nuggets it dropped (those added to the simulation since
	/// oldNuggetCount), each salvage job on it sends its ship's crew to collect the types it
	/// chose.
	/// </summary>
	public static void OnPartSalvaged(SimRoot sim, Part part, Ship ship, int oldNuggetCount) {
		if (sim == null) throw new ArgumentNullException(nameof(sim));
		if (part == null) throw new ArgumentNullException(nameof(part));
		for (int s = 0; s < sim.Ships.Count; s++) {
			var job = sim.Ships[s].Resources.GetSalvageJob(part, MPValueType.Confirmed);
			if (job?.AutoCollectResourceTypes is not { Count: > 0 } types || job.Ship is not { } jobShip) continue;
			for (int i = oldNuggetCount; i < sim.Nuggets.Count; i++) {
				var nugget = sim.Nuggets[i];
				if (!types.Contains(nugget.ResourceType)) continue;
				var sink = jobShip.Resources.GetBestReceivingSink(nugget, nugget.Quantity, MPValueType.Confirmed, out int capacity);
				if (sink == null || capacity <= 0) continue;
				jobShip.Resources.ManualResourceTransfer(nugget, sink, Mathx.Min(nugget.Quantity, capacity), false, TradeType.None, 0, job.AutoCancel.Confirmed, true, jobShip.Jobs.AllocGlobalJobID());
			}
		}
	}

	#region ITarget

	Vector2 ITarget.DetWorldCenter => SalvagePart.DetWorldCenter;
	Vector2 ITarget.WorldCenter => ((ITarget)SalvagePart).WorldCenter;
	Direction ITarget.DetWorldRotation => ((ITarget)SalvagePart).DetWorldRotation;
	Direction ITarget.WorldRotation => ((ITarget)SalvagePart).WorldRotation;
	Vector2 ITarget.WorldVelocity => ((ITarget)SalvagePart).WorldVelocity;
	Angle ITarget.AngularVelocity => ((ITarget)SalvagePart).AngularVelocity;
	Vector2 ITarget.WorldAcceleration => ((ITarget)SalvagePart).WorldAcceleration;
	Angle ITarget.AngularAcceleration => ((ITarget)SalvagePart).AngularAcceleration;
	Vector2 ITarget.WorldCenterOfMass => ((ITarget)SalvagePart).WorldCenterOfMass;
	float ITarget.LinearDrag => ((ITarget)SalvagePart).LinearDrag;
	float ITarget.AngularDrag => ((ITarget)SalvagePart).AngularDrag;
	SimRoot ITarget.Sim => SalvagePart.Sim;
	Ship? ITarget.Ship => SalvagePart.Ship;

	bool ITarget.ExistsInSim(SimRoot sim, bool allowNullSim) => !GetFinished(false) && SalvagePart.ExistsInSim(sim, allowNullSim);

	/// <summary>
	/// The order itself makes the part a target, whoever owns it.
	/// </summary>
	bool ITarget.CanBeAttackedBy(Ship? ship, bool allowSelfTarget) => ship == Ship;

	bool ITarget.IsEnemiesWith(Ship? ship) => false;

	bool ITarget.IsWithinSightOfTeam(int team) => ((ITarget)SalvagePart).IsWithinSightOfTeam(team);

	bool ITarget.IsWithinRadarOfTeam(int team) => ((ITarget)SalvagePart).IsWithinRadarOfTeam(team);

	#endregion
}
