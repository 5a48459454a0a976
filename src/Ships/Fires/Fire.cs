/*
 * A fire burning in one cell of a ship, which crew put out by delivering an extinguish resource to
 * it as a resource sink. Each delivered unit lowers Health, and once Health falls to zero or
 * below, removal through the ship's fire list is queued on the deterministic simulation queue. The
 * fire manager calls OnAdded to bind the ship, create the sprite quads and register the sink, and
 * OnRemoved to undo all of this in reverse. Ship, Sim and Part stay null until OnAdded runs.
 * Serialization writes the ship rules ID under its own path, then the reflective members.
 */
using System;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;
using Halfling.Pooling;

namespace Garvetix.Ships.Fires
{
	[ReflectiveSerialization(Explicit = true)]
	[TrackMultipleReferences(ExcludeSerializers = new[] { typeof(BinarySerializer) })]
	partial class Fire : FireManager.IFireMembers, IResourceSink, IGenericSerializable
	{
		// Not a serialized member, so WriteTo stores its ID and the reader constructor looks the
		// rules up again by that ID.
		private readonly ShipRules _shipRules;
		// Each quad stays null unless its sprite is set in the rules, and both are disposed and
		// cleared in OnRemoved.
		private ManagedAtlasQuad _quad, _indicatorQuad;

		public FireRules Rules => _shipRules.Fire;

		[Serialize]
		public IntVector2 Location { get; private set; }
		[Serialize]
		public int Health { get; private set; }

		[Serialize]
		public int SourcePlayer { get; private set; }

		public SimRoot Sim => Ship?.Sim;
		public Ship Ship { get; private set; }
		// The part under the fire's cell, or null while the fire is not on a ship.
		public Part Part => Ship?.Parts[Location, PartRectType.Normal];

		public Fire(ShipRules shipRules, IntVector2 loc, int health, int sourcePlayer)
		{
			if (shipRules == null) throw new ArgumentNullException(nameof(shipRules));
			_shipRules = shipRules;
			Location = loc;
			Health = health;
			SourcePlayer = sourcePlayer;
		}

		[GenericConstructor]
		protected Fire(GenericSerialReader reader)
		{
			// Reads the path name that WriteTo writes, so the two must stay in step.
			_shipRules = GameApp.Rules.GetShipRules(reader.ReadFromPath<ID<ShipRules>>("ShipRulesID"));
			reader.ReflectiveRead(this, false);
		}

		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
		{
			writer.WriteToPath("ShipRulesID", _shipRules.ID);
			writer.ReflectiveWrite(this);
		}

		#region IResourceSink

		ID<ResourceRules> IResourceSink.ResourceType => Rules.FireExtinguishResource;
		// Public mirror of the explicit AllowNonContiguousCrewSearch below.
		public bool AllowNonContiguousSourceSearch => ((IResourceSink)this).AllowNonContiguousCrewSearch;

		bool IResourceSink.AllowNonContiguousCrewSearch
		{
			get
			{
				var part = Part;
				// True only when a part is under the cell and the ship's optional construction
				// manager has a repair queued for it; a missing ship, manager or part gives false.
				if (part != null && Ship?.OptionalConstructionManager?.IsRepairQueued(part) == true)
					return true;
				return false;
			}
		}
		bool IResourceSink.AllowExternalDelivery => true;

		/// <summary>
		/// Crew bring the extinguisher to the middle of the burning cell.
		/// </summary>
		Destination IResourceSink.GetDeliveryDestination(CrewSoul? crew, Destination? pickupDest)
		{
			// Targets the cell's centre, so cell (3, 5) gives (3.5, 5.5); with no part under the
			// cell it returns default.
			return Part is { } part ? new Destination(part, new Vector2(Location.X + 0.5f, Location.Y + 0.5f)) : default;
		}

		int IResourceSink.GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch)
		{
			// Ignores the requested type and flag and always offers one nugget's maximum, so the
			// fire never reports itself full.
			var rRules = Rules.FireExtinguishResource.GetResourceRules();
			return rRules.MaxPerNugget;
		}

		int? IResourceSink.GetBaseRolePriority(Role role, ID<ResourceRules> resourceType)
		{
			int priority;
			// With a linked part, the role's priority is looked up under that part and the job's
			// fake component ID; a null role or a missing key falls back to the default priority.
			if (Rules.AssociateFireExtinguishJobWithPart is { } part)
			{
				var key = new PriorityKey(part, FireExtinguishJob.FakeComponentID);
				if (role == null || !role.Priorities.TryGetValue(key, out priority))
					priority = Rules.DefaultFireExtinguishPriority;
			}
			else
				priority = Rules.DefaultFireExtinguishPriority;
			// A priority of zero or less is reported as null instead of a number.
			if (priority <= 0)
				return null;
			return priority;
		}

		int IResourceSink.GetSortPriority(bool externalDelivery, MPValueType valueType)
		{
			// Only externalDelivery picks the value; valueType is not used.
			if (externalDelivery)
				return 14;
			else
				return 4;
		}
		int IResourceSink.ReceiveResources(ID<ResourceRules> resourceType, int amount, bool sticky, bool playSound)
		{
			// The whole amount is always consumed and returned, so Health can go negative: Health
			// 3 with amount 5 leaves -2, returns 5 and queues removal.
			Health -= amount;
			if (Health <= 0)
			{
				// Removal is deferred, keyed on the ship's unique ID. Every later delivery while
				// Health is at or below zero queues again, and the null-conditional skips removal
				// when the fire no longer has a ship.
				Sim.EnqueueDeterministic(Ship.UniqueID, this, self =>
				{
					Fire fire = (Fire)self;
					fire.Ship?.Fires.RemoveFire(fire);
				});
			}

			return amount;
		}

		ResourceTransferJob IResourceSink.CreateJob(IResourceSource source, MPValue<int> resourcesRequested, float dist)
		{
			return new FireExtinguishJob(source, this, resourcesRequested, dist);
		}

		#endregion

		/// <summary>
		/// The sprite's quad on the middle of the fire's cell, animated from now.
		/// </summary>
		private AtlasQuad MakeQuad(AtlasSprite sprite, IntVector2 cell, bool flipX)
		{
			// Centred in the cell, scaled by the ship's world scale, with its animation starting
			// at the root clock's time, or Time.Zero when there is no root.
			return AtlasQuad.Create(sprite, new Vector2(cell.X + 0.5f, cell.Y + 0.5f), Vector2.Zero, Direction.Zero, Ship.WorldUniformScale, flipX, 0, Halfling.Graphics.Color.White, 0f, Ship.Root?.Clock.Time ?? Halfling.Timing.Time.Zero, 0f, 1f);
		}

		/// <summary>
		/// Lets go the crew of every job bringing extinguisher to this fire, so they take other work.
		/// </summary>
		private void ReassignCrew()
		{
			// Copies the confirmed jobs into a pooled list that is returned when the method ends.
			using var jobs = TempList<ResourceTransferJob>.Alloc(ResourceTransferJob.GetTransferJobsFor(this, MPValueType.Confirmed));
			foreach (var job in jobs)
			{
				// Unassigns from the end until the list is empty, which relies on UnassignCrew
				// removing that member from AssignedCrew.
				while (job.AssignedCrew.Count > 0)
				{
					job.UnassignCrew(job.AssignedCrew[job.AssignedCrew.Count - 1]);
				}
			}
		}

		void FireManager.IFireMembers.OnAdded(Ship ship)
		{
			// Set before MakeQuad, which reads Ship.WorldUniformScale.
			Ship = ship;
			if (Rules.FireSprite is { } fireSprite)
				_quad = ship.Renderer.GetLayerQuads(Rules.FireSpriteLayer).CreateQuad(MakeQuad(fireSprite, Location, false), fireSprite.SubLayerIndex);
			if (Rules.IndicatorSprite is { } indSprite)
				_indicatorQuad = ship.Renderer.GetLayerQuads(Rules.IndicatorSpriteLayer).CreateQuad(MakeQuad(indSprite, Location, false), indSprite.SubLayerIndex);
			ship.Resources.RegisterSink(this);
		}

		void FireManager.IFireMembers.OnRemoved()
		{
			// Crew are released first, while the sink is still registered; Ship is cleared last
			// because the steps before it use it.
			ReassignCrew();
			Ship.Resources.UnregisterSink(this);
			_quad?.Dispose();
			_quad = null;
			_indicatorQuad?.Dispose();
			_indicatorQuad = null;
			Ship = null;
		}
	}
}
