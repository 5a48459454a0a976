using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Construction;
using Garvetix.Ships.Roles;
using Halfling;
using Halfling.Timing;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Crew.Jobs
{
	/// <summary>
	/// Crew work that repairs a damaged part of its ship, for a queued repair: crew go to the part
	/// and raise its health, as far as the resources its repair tracker has taken pay for
	/// (PartRepairTracker.MaxRepairHealth). Its priority is kept under FakeComponentID on the part
	/// that ShipRules.AssociateRepairJobWithPart names, as construction's is under
	/// ConstructPartJob.FakeComponentID.
	/// </summary>
	internal class RepairPartJob : Job
	{
		public static readonly ID<PartComponentRules> FakeComponentID = new ID<PartComponentRules>("RepairPartJob");

		private readonly Part _part;
		// Health restored by work but not yet given to the part, below one point.
		private float _pendingHealth;

		public RepairPartJob(Part part)
		{
			_part = part ?? throw new ArgumentNullException(nameof(part));
		}

		public override Part Part => _part;

		/// <summary>
		/// As for construction, one crew member per cell for the share of the part's health that
		/// the delivered resources let be restored, rounded up; zero when there is none.
		/// </summary>
		public override int DesiredCrew
		{
			get
			{
				if (!GetRepairableHealth(out int repairable))
					return 0;
				return (int)Mathx.Ceiling((float)repairable / _part.Rules.MaxHealth * _part.PhysicalRect.Area);
			}
		}

		public override NonContiguousCrewSearchMode AllowNonContiguousCrewSearch => NonContiguousCrewSearchMode.EnabledWithoutAirlock;

		/// <summary>
		/// As for construction: crew of another ship only when the game mode lets that ship help,
		/// and no crew carrying something, preparing to jump, or beyond the lost-ship warning
		/// distance of their home ship.
		/// </summary>
		public override bool IsValidFor(CrewSoul crew)
		{
			if (crew.HomeShip != Ship && (crew.HomeShip == null || !Sim.Mode.CanShipHelpWithConstruction(crew.HomeShip, Ship)))
				return false;
			if (crew.CarriedResource.Quantity > 0)
				return false;
			if (crew.HomeShip is Ship ship)
			{
				if (ship.Ftl.IsPreparingToJump)
					return false;
				var partCenter = Ship.DetTransformPointToWorld(_part.LocalPhysicalCenter);
				if (partCenter.DistanceTo(ship.DetWorldBoundingCircle) > GameApp.Rules.Crew.LoseHomeShipWarningDistance)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Crew aboard with a path to the part walk to it; others work on it from outside, as
		/// deliveries to a part fall back to an external point (ResourceTransferJob).
		/// </summary>
		public override Destination GetDestination(CrewSoul crew)
			=> crew.ShipCrew is { CurrentPart: { } part } shipCrew && part.HasPathTo(shipCrew.CurrentCell, _part)
				? new Destination(_part, _part.LocalPhysicalCenter)
				: new Destination(Ship, _part.LocalPhysicalCenter, null, crew.Rules.ConstructDistance);

		public override bool GetSearchOrigin(out Destination? origin, out float distanceToOrigin, List<Ship> additionalSearchShips)
		{
			origin = new Destination(Ship, _part.LocalPhysicalCenter);
			distanceToOrigin = 0f;
			GetNearbyConstructionHelperShips(Ship, additionalSearchShips);
			return true;
		}

		/// <summary>
		/// At the part, each crew member's work for dt restores its share of the part's health
		/// over the part's repair time (its own, or the ship's time per health), up to what the
		/// delivered resources pay for. Crew stay until there is nothing left to restore.
		/// </summary>
		public override void OnCrewArrived(CrewSoul crew, Time dt, out Destination newDest)
		{
			if (!GetRepairableHealth(out int repairable))
			{
				newDest = default;
				return;
			}
			var rules = _part.Rules;
			float duration = (float)(rules.RepairDuration ?? (Time)((float)Ship.Rules.DefaultRepairDurationPerHealth * rules.MaxHealth));
			_pendingHealth += duration > 0f ? (float)dt / duration * rules.MaxHealth : repairable;
			int health = Mathx.Min((int)_pendingHealth, repairable);
			_pendingHealth -= (int)_pendingHealth;
			if (health > 0)
				_part.Health += health;
			newDest = GetRepairableHealth(out _) ? GetDestination(crew) : default;
			crew.SpaceCrew?.RenewConstructionBeams(_part);
		}

		public override int? GetBaseRolePriority(Role? role)
		{
			int priority;
			if (Ship.Rules.AssociateRepairJobWithPart is { } associatedPart)
			{
				if (role == null || !role.Priorities.TryGetValue(new PriorityKey(associatedPart, FakeComponentID), out priority))
					priority = Ship.Rules.DefaultRepairPriority;
			}
			else
				priority = Ship.Rules.DefaultRepairPriority;
			// A priority of zero or less means crew never take this job.
			return priority > 0 ? priority : null;
		}

		public override string GetJobName(CrewSoul c)
			=> Strings.FormatText("Jobs/RepairFmt", _part.Rules.NameKey.Text.EscapeForXml());

		protected override int GetTypeIntegrityHash() => 7304561;

		/// <summary>
		/// Opts out of exclusive assignment, as construction does.
		/// </summary>
		protected override bool OverrideExclusiveAssignment() => true;

		/// <summary>
		/// The health that work may still restore: up to what the repair tracker's delivered
		/// resources pay for, while the part is on this job's ship.
		/// </summary>
		private bool GetRepairableHealth(out int repairable)
		{
			repairable = 0;
			if (_part.Ship != Ship || _part.IsDestroyed || PartRepairTracker.GetRepairTracker(_part) is not { } tracker)
				return false;
			repairable = tracker.MaxRepairHealth - _part.Health;
			return repairable > 0;
		}
	}
}
