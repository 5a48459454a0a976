/*
 * Runs a crew job that salvages a door. The first crew member to arrive at a finished door
 * replaces it in place with an under-construction copy, whose DoorConstructionTracker then hands
 * out the resources. Each arriving crew member takes one load, ResourcesRemoved is raised with
 * what that crew member now carries, and the crew member is unassigned. DesiredCrew estimates how
 * many such pickups remain.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Reflection;

namespace Garvetix.Ships.Crew.Jobs
{
	internal class DeconstructDoorJob : Job, IGenericSerializable, IGenericContentDeserializable
	{
		private bool _doorSideToggle;

		public Door Door { get; private set; }

		public override Part? Part => null;

		/// <summary>
		/// Raised with the resource type and quantity the crew member carries after taking from the
		/// door.
		/// </summary>
		public event Action<ID<ResourceRules>, int>? ResourcesRemoved;

		public override int DesiredCrew
		{
			get
			{
				if (Door.IsUnderConstruction)
				{
					DoorConstructionTracker constructionTracker = DoorConstructionTracker.GetConstructionTracker(Door);
					return constructionTracker.GetRemainingDeconstructionPickups();
				}
				// For a finished door, each resource needs ceil(amount / MaxPerNugget) pickups; 25
				// units with 10 per nugget gives (25 + 9) / 10 = 3.
				int pickups = 0;
				(ID<ResourceRules>, int)[] resources = Door.Rules.Resources;
				for (int i = 0; i < resources.Length; i++)
				{
					(ID<ResourceRules> resourceType, int amount) = resources[i];
					if (amount > 0)
					{
						ResourceRules resourceRules = resourceType.GetResourceRules();
						int resourcePickups = (amount + resourceRules.MaxPerNugget - 1) / resourceRules.MaxPerNugget;
						pickups += resourcePickups;
					}
				}
				return pickups;
			}
		}

		public override NonContiguousCrewSearchMode AllowNonContiguousCrewSearch => NonContiguousCrewSearchMode.EnabledWithoutAirlock;

		public DeconstructDoorJob(Door door)
		{
			// A null door is rejected at construction.
			if (door == null)
			{
				throw new ArgumentNullException("door");
			}
			Door = door;
		}

		/// <summary>
		/// Uses the same crew checks as construction, measuring distance from the door's world
		/// center.
		/// </summary>
		public override bool IsValidFor(CrewSoul crew)
		{
			if (crew.HomeShip != Ship)
			{
				if (!(crew.HomeShip != null) || !Sim.Mode.CanShipHelpWithConstruction(crew.HomeShip, Ship))
				{
					return false;
				}
			}
			if (crew.CarriedResource.Quantity > 0)
			{
				return false;
			}
			if (crew.HomeShip is Ship ship)
			{
				if (ship.Ftl.IsPreparingToJump)
				{
					return false;
				}
				Vector2 b = Door.DetWorldCenter;
				Circle boundingCircle = ship.DetWorldBoundingCircle;
				if (b.DistanceTo(in boundingCircle) > GameApp.Rules.Crew.LoseHomeShipWarningDistance)
				{
					return false;
				}
			}
			return true;
		}

		public override Destination GetDestination(CrewSoul crew)
		{
			return new Destination(Door.Ship, Door.LocalCenter, null);
		}

		public override void OnCrewArrived(CrewSoul crew, Time dt, out Destination newDest)
		{
			bool converted = false;
			if (!Door.IsUnderConstruction)
			{
				Ship ship = Door.Ship;
				// The old door is flagged and removed, then re-created at the same location with
				// the same rules and built-by-player flag. The right side reads the old door
				// before the Door property is replaced.
				Door.Flags |= DoorFlags.ConvertingToUnderConstruction;
				ship.Doors.RemoveDoor(Door);
				Door = ship.Doors.CreateDoor(Door.Rules, Door.Location, (Door.Flags & DoorFlags.BuiltByPlayer) != 0, underConstruction: true);
				converted = true;
			}
			DoorConstructionTracker constructionTracker = DoorConstructionTracker.GetConstructionTracker(Door);
			if (converted)
			{
				// Only a freshly converted door is set up for deconstruction; a door already under
				// construction keeps its tracker state.
				constructionTracker.InitForDeconstruction();
			}
			constructionTracker.TakeResources(crew, true);
			this.ResourcesRemoved?.Invoke(crew.CarriedResource.Type, crew.CarriedResource.Quantity);
			// Each arrival yields one pickup: the crew member is released and given no further
			// destination.
			UnassignCrew(crew);
			newDest = default(Destination);
		}

		public override bool GetSearchOrigin(out Destination? origin, out float distanceToOrigin, List<Ship> additionalSearchShips)
		{
			origin = new Destination(Door.Ship, Door.LocalCenter);
			distanceToOrigin = 0f;
			GetNearbyConstructionHelperShips(Door.Ship, additionalSearchShips);
			return true;
		}

		/// <summary>
		/// Mirrors the construct priority lookup, but with SalvageJob's deconstruct component ID
		/// and the ship's default deconstruct priority.
		/// </summary>
		public override int? GetBaseRolePriority(Role? role)
		{
			int baseSalvagePriority;
			if (Ship.Rules.AssociateDeconstructJobWithPart.HasValue)
			{
				PriorityKey priorityKey = new PriorityKey(Ship.Rules.AssociateDeconstructJobWithPart.Value, SalvageJob.FakeDeconstructComponentID);
				if (role == null || !role.Priorities.TryGetValue(priorityKey, out baseSalvagePriority))
				{
					baseSalvagePriority = Ship.Rules.DefaultDeconstructPriority;
				}
			}
			else
			{
				baseSalvagePriority = Ship.Rules.DefaultDeconstructPriority;
			}
			if (baseSalvagePriority <= 0)
			{
				return null;
			}
			return baseSalvagePriority;
		}

		public override string GetJobName(CrewSoul c)
		{
			return Localization.Strings.FormatText("Jobs/SalvageFmt", new object[1] { Door.Rules.NameKey.Text.EscapeForXml() });
		}

		protected override int GetTypeIntegrityHash()
		{
			return 6548351;
		}

		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
		{
			WriteAssignedCrew(writer);
		}

		void IGenericContentDeserializable.ReadContentFrom(GenericSerialReader reader, ProgressTracker? progressTracker, MemberInfo? member)
		{
			ReadAssignedCrew(reader);
		}

		protected override bool OverrideExclusiveAssignment()
		{
			return true;
		}
	}
}
