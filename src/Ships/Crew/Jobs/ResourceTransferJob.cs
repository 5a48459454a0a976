using Garvetix.Crew;
using Garvetix.Game;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using System.Runtime.CompilerServices;
using Garvetix.Ships.Parts;
using Halfling.Serialization.Generic;
using Garvetix.Data;
using System.Collections.Concurrent;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Roles;
using Garvetix.Ships.Resources;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Crew.Jobs
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using Game.Multiplayer;
	
	[SerialDerivedType]
	[SerialBaseType(Explicit = true)]
	class ResourceTransferJob : Job, IGenericSerializable, ResourceManager.IResourceTransferJobMembers
	{
		// A job designed for a crew member to pick up X amount of type A
		// resource from one resource source, and drop the expected quantity
		// off at another sink, which accepts type A resources.


		// Careful not to add new non-readonly fields and not to update them in
		// operations like Cancel(). There are many other states stored in
		// upstream and downstream components that get out of sync quickly if
		// the job is reset or altered by state updates.


		#region Fields and Properties

		Ship? _sourceShip;
		Ship _sinkShip;
		MPValue<int> p_resourcesRequested;
		int p_resourceInHand;
		int p_resourcesInRoute;
		int p_anticipatedDelivery;
		int p_anticipatedPickUp;
		readonly HashSet<Ship> _associatedShips = new HashSet<Ship>();
		readonly HashSet<CrewSoul> _headedToSink = new HashSet<CrewSoul>();
		readonly HashSet<CrewSoul> _waitingAtSource = new HashSet<CrewSoul>();

		public static readonly ID<PartComponentRules> FakeCollectJobComponentID =
			new ID<PartComponentRules>("ResourceTransferJob.Collect");
		
		public static readonly ID<PartComponentRules> FakeEjectJobComponentID =
			new ID<PartComponentRules>("ResourceTransferJob.Eject");


		// Keep a mapping of Ship objects to the transfer jobs that need those
		// ships
		private static readonly ConditionalWeakTable<Ship, ConcurrentDictionary<ResourceTransferJob, byte>>
			s_shipTransferJobs =
				new ConditionalWeakTable<Ship, ConcurrentDictionary<ResourceTransferJob, byte>>();

		// Keep a mapping of Source objects to the transfer jobs that use them.
		private static readonly ConditionalWeakTable<IResourceSource, ConcurrentDictionary<ResourceTransferJob, byte>>
			s_sourceTransferJobs =
				new ConditionalWeakTable<IResourceSource, ConcurrentDictionary<ResourceTransferJob, byte>>();

		// Keep a mapping of Sink objects to the transfer jobs that use them.
        private static readonly ConditionalWeakTable<IResourceSink, ConcurrentDictionary<ResourceTransferJob, byte>>
            s_sinkTransferJobs =
                new ConditionalWeakTable<IResourceSink, ConcurrentDictionary<ResourceTransferJob, byte>>();

		// For soft deterministic Time issue ordering. Does not depend on a
		// particular clock.
		public Time PlayerTimeIssued { get; set; } = Time.MinValue;

		public CommandID? ManualID { get; private set; }

		CommandID? ResourceManager.IResourceTransferJobMembers.ManualID
        {
	        get => ManualID;
	        set => ManualID = value;
        }
        
		public IResourceSource? Source { get; }
		
		public IResourceSink Sink { get; }

		public override Part? Part
		{
			get
			{
				return Sink.Part;
			}
		}


		public MPValue<int> ResourcesRequested
		{
			get => p_resourcesRequested;
			set
			{
				// Negative requests are clamped to zero so that deltas sent to the resource
				// manager never push its totals below what this job contributed.
				value.Displayed = Mathx.Max(value.Displayed, 0);
				value.Confirmed = Mathx.Max(value.Confirmed, 0);

				var delta = new MPValue<int>(
					value.Displayed - p_resourcesRequested.Displayed,
					value.Confirmed - p_resourcesRequested.Confirmed);
				
				// Only real changes are forwarded. The manager keeps running totals per sink and
				// source, so every update must be a delta against the previous value, never an
				// absolute.
				if (delta != default)
				{
					var oldValue = p_resourcesRequested;
					p_resourcesRequested = value;
					
					if (Sim != null)
					{
						((IResourceManagerMembers?)Ship?.Resources)?.UpdateRequestedDelivery(
							Sink, ResourceType, delta, IsManual, _sinkShip);
						
						if (Source != null)
						{
							// The pickup still owed is the request less what crew already hold.
							// Forwarding only the change in that figure keeps the source's
							// requested-pickup total consistent with ResourcesInHand.
							MPValue<int> oldPickUp = CalculatePickUp(
								oldValue, ResourcesInHand);
							
							MPValue<int> newPickUp = CalculatePickUp(
								p_resourcesRequested, ResourcesInHand);

							var pickUpDelta =
								new MPValue<int>(
									newPickUp.Displayed - oldPickUp.Displayed,
									newPickUp.Confirmed - oldPickUp.Confirmed);

							((IResourceManagerMembers?)Ship?.Resources)?.UpdateRequestedPickUp(
								Source, ResourceType, pickUpDelta, IsManual,
								_sourceShip);
						}
					}
					// Money and anticipated figures follow only the confirmed value, so
					// displayed-only predictions never charge or pay the player.
					if (delta.Confirmed != 0)
					{
						RefreshAnticipated();
						
                        if (Game != null)
                        {
	                        switch (TradeType)
	                        {
		                        case TradeType.Buy:
		                        {
									// Refund the player their money
									var playerState = Game.GetPlayerState(
										Ship!.Metadata.PlayerIndex);
	
			                        // delta is negative when the request shrinks, so this adds
			                        // money back; a positive delta charges the player for the
			                        // extra amount up front.
			                        playerState.AddMoney(-(delta.Confirmed * PricePerResource));
		                        } break;
		                        
		                        case TradeType.Sell:
		                        {
									// Reverse the trade if the player cancels
									// their sell before anything is delivered
									var playerState = Game.GetPlayerState(
										Ship!.Metadata.PlayerIndex);
	
			                        // Sells are not paid until delivery; only the anticipated
			                        // balance moves here, and it is paid out in DeliverResources.
			                        playerState.AnticipatedMoneyDelta +=
				                        (delta.Confirmed * PricePerResource);
		                        } break;
		                        
		                        case TradeType.SellBack:
		                        {
			                        // Reverse the trade if the player cancels
									// their sell-back
									var playerState = Game.GetPlayerState(
										Ship!.Metadata.PlayerIndex);
	
			                        playerState.AnticipatedMoneyDelta +=
				                        (delta.Confirmed * PricePerResource);
		                        } break;
	                        }	
                        }
					}
				}
			}
		}
		
		
		public int ResourcesInHand
		{
			get => p_resourceInHand;
			private set
			{
				// In-hand changes shift the pickup still owed at the source. Recomputing through
				// CalculatePickUp keeps its floor at zero, so a crew holding more than requested
				// never produces a negative pickup.
				if (value != p_resourceInHand)
				{
					int oldResourcesInHand = p_resourceInHand;
					p_resourceInHand = value;

					if (Source != null)
					{
						MPValue<int> oldDelta = 
							CalculatePickUp(ResourcesRequested, oldResourcesInHand);
						
						MPValue<int> newDelta =
							CalculatePickUp(ResourcesRequested, value);

						var delta = new MPValue<int>(
							newDelta.Displayed - oldDelta.Displayed,
							newDelta.Confirmed - oldDelta.Confirmed);
						
						if (Sim != null)
							((IResourceManagerMembers?)Ship?.Resources)?.UpdateRequestedPickUp(
								Source, ResourceType, delta, IsManual,
								_sourceShip);
					}
				}
			}
		}

		
		public int ResourcesInRoute
		{
			get => p_resourcesInRoute;
			private set => p_resourcesInRoute = value;
		}


		public override int DesiredCrew
		{
			get
			{
				if (!Sink.CanReceive)
				{
					// can't store resources, stop giving bots jobs
					return 0;
				}

				if (!IsSourceValid())
				{
					return _headedToSink.Count;
				}

                // Crew still needed at the source: the confirmed request not yet on the road,
                // rounded up to a multiple of the source's minimum pickup, less what assigned crew
                // already hold but have not set off with. Example: requested 25, 10 in route, 12
                // in hand, min pickup 5 gives ceil(15 to 5) = 15, minus 2, so 13.
                int resourcesNeeded = (
	                Mathx.MultipleCeiling(
		                ResourcesRequested.Confirmed - ResourcesInRoute,
		                Source?.MinPickUp ?? 1)
	                - (ResourcesInHand - ResourcesInRoute));

				// A finite source can only supply what is not already claimed by other jobs. Our
				// own anticipated pickup is added back because the manager's total includes it.
				if (Source is { IsGeneratingResources: false })
				{
					int resourcesAvailable = Source.Resources
					                         -
					                         Ship!.Resources!.
						                         GetAnticipatedPickUp(
							                         Source,
							                         MPValueType
								                         .Confirmed)
					                         +
					                         AnticipatedPickUp;

					if (IsManual)
					{
						// Manual jobs may count the full confirmed request as available, beyond
						// what this job has already claimed at the source.
						resourcesAvailable += this.ResourcesRequested.Confirmed
						                      - AnticipatedPickUp;
					}

					resourcesNeeded = Mathx.Min(
						resourcesNeeded, resourcesAvailable);
				}
					
				var maxPickUp = Source?.MaxPickUp ?? 0;
				// Ceiling division by max pickup; example 13 needed with max pickup 5 gives
				// (13+4)/5 = 3 crew. A negative need is clamped to zero crew. A null source gives
				// a divisor of zero, so this line must stay behind the IsSourceValid check above.
				int crewToPickUp = Mathx.Max((resourcesNeeded + maxPickUp - 1) / maxPickUp, 0);

				// We always need enough crew to guarantee the contract is
				// finished, and we want enough crew to pick up what is
				// requested all at once, if we can
				
				return _headedToSink.Count + crewToPickUp;
			}
		}


		public bool IsSticky { get; set; }


		public TradeType TradeType { get; }


		public int PricePerResource { get; }


		public MPValue<bool> AutoCancel { get; set; }
		

		public ID<ResourceRules> ResourceType { get; }
		
		public ResourceRules ResourceTypeRules { get => ResourceType.GetResourceRules(); }
		
		public float Distance { get; set; }

		
		public int AnticipatedDelivery
		{
			get { return p_anticipatedDelivery; }
			private set
			{
				// Manager totals are updated by difference, so setting the same value twice is
				// harmless but setting this field directly would desync them.
				int delta = value - p_anticipatedDelivery;
				p_anticipatedDelivery = value;
				if (delta != 0 && Sim != null)
					((IResourceManagerMembers?)Ship?.Resources)?.UpdateAnticipatedDelivery(
						Sink, ResourceType, delta, IsManual, _sinkShip);
			}
		}

		
		public int AnticipatedPickUp
		{
			get { return p_anticipatedPickUp; }
			private set
			{
				int delta = value - p_anticipatedPickUp;
				p_anticipatedPickUp = value;
				
				if (delta != 0 && Source != null && Sim != null)
					((IResourceManagerMembers?)Ship?.Resources)?.UpdateAnticipatedPickUp(
						Source, ResourceType, delta, IsManual,
						_sourceShip);
			}
		}


		public override NonContiguousCrewSearchMode AllowNonContiguousCrewSearch
		{
			get
			{
				if (Source == null)
					// Nothing will be going on the crew search anyway
					return NonContiguousCrewSearchMode.Disabled;

				if (IsManual || Sink.AllowNonContiguousCrewSearch)
					return AllowNonContiguousSearchWithLevelOfEffort();
					
				var sourcePart = Source.Part;
						
				if (sourcePart != null)
				{
					if (
						CrewSource.GetPartTargeters(sourcePart)
						          .Any((cs) =>
							            !cs.Part.HasPathTo(sourcePart, false)
						               )
					)
						// If this part is targeted by a crew spawner /
						// dispenser that has no path to it, always
						// activate non-contiguous movement to avoid
						// orphaning the part.

						return AllowNonContiguousSearchWithLevelOfEffort();
						
					var sinkPart = Sink.Part;
						
					if (sinkPart != null)
					{
						if (
							CrewSource.GetPartTargeters(sinkPart)
							          .Any((cs) =>
								            !cs.Part.HasPathTo(sinkPart, false)
							               )
						)
							// Same as above but for the Sink/Destination
							return AllowNonContiguousSearchWithLevelOfEffort();
					}
				}

				return NonContiguousCrewSearchMode.Disabled;
			}
		}


		[MemberNotNullWhen(true, nameof(ManualID))]
		public bool IsManual => ManualID.HasValue;


		public override bool StaticCrewAssignments
		{
			get => Source is CrewSoul;
		}


		public override bool IsNonActive
		{
			get
			{
				return ResourcesRequested.Confirmed <= 0;
			}
		}

		
		public override bool IsLowPriority
		{
			get
			{
				// Automated collection jobs should always take priority over
				// player collect commands initiated from the same downstream
				// sink
				return IsManual && Source is Nugget;
			}
		}
		
		
		NonContiguousCrewSearchMode
			AllowNonContiguousSearchWithLevelOfEffort() =>
				(Source!.AllowExternalPickup &&
				 (Sink.AllowExternalDelivery ||
				  !Source!.IsSinkReachable(Sink, false, false)))
					? NonContiguousCrewSearchMode.EnabledWithoutAirlock
					: NonContiguousCrewSearchMode.EnabledRequireAirlock;

		#endregion


		public ResourceTransferJob
		(
			IResourceSource? source,
			IResourceSink sink,
			ID<ResourceRules> resourceType,
			MPValue<int> resourcesRequested,
			float dist,
			CommandID? manualID = null,
			bool isSticky = false,
			TradeType tradeType = TradeType.None,
			int pricePerResource = 0,
			bool autoCancel = false
		)
		{
			if (sink is null) throw new ArgumentNullException(nameof(sink));

			// The sink and source ships are cached because the manager is keyed by them;
			// OnUpdatedCrew compares against these cached values to move the totals when a part
			// changes ships.
			_sinkShip = sink.Ship!;
			_sourceShip = source?.Ship;
			
			ManualID = manualID;
			Source = source;
			Sink = sink;
            ResourceType = resourceType;
            // This goes through the setter, but Sim is still null here, so no manager update or
            // charge happens. OnAddedToSim applies the totals and the Buy charge once the job is
            // in a sim.
            ResourcesRequested = resourcesRequested;
            Distance = dist;
            IsSticky = isSticky;
            TradeType = tradeType;
            PricePerResource = pricePerResource;
            AutoCancel = new MPValue<bool>(autoCancel);

			if (source?.Ship is not null)
				_associatedShips.Add(source.Ship);
			if (sink.Ship is not null)
				_associatedShips.Add(sink.Ship);
		}


		[GenericConstructor]
		protected ResourceTransferJob(GenericSerialReader reader)
		: this(
			reader.ReadFromPath<IResourceSource>("Source"),
			reader.ReadFromPath<IResourceSink>("Sink"),
			reader.ReadFromPath<ID<ResourceRules>>("ResourceType"),
			new MPValue<int>(reader.ReadFromPath<int>("ResourcesRequested")),
			reader.ReadFromPath<float>("Distance"),
			reader.ReadFromPath<CommandID?>("ManualID"),
			reader.ReadOptionalFromPath<bool>("IsSticky", false),
			reader.ReadOptionalFromPath<TradeType>("TradeType", TradeType.None),
			reader.ReadOptionalFromPath<int>("PricePerResource", 0),
			reader.ReadOptionalFromPath<bool>("AutoCancel", false)
		)
		{
			// Reassigning crew after loading runs OnCrewAssigned, which adds their carried amount
			// back onto ResourcesRequested. That is why WriteTo saves the request minus the amount
			// in hand.
			ReadAssignedCrew(reader);
		}


		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			ManualID.GetValueOrDefault().GetIntegrityHash(iHash);
			base.GetIntegrityHash(iHash);
		}


		// Track ship changes

		public override void OnUpdatedCrew()
		{
			Ship? sinkShip = Sink.Ship;
			Ship? sourceShip = Source?.Ship;
			
			if (sinkShip != _sinkShip || sourceShip != _sourceShip)
			{
				// The old contributions are removed against the old ships before switching, then
				// added back against the new ones. Doing both under one ship pair would leave
				// stale totals behind.
				UpdateDeltas(-1);
				_sinkShip = sinkShip!;
				_sourceShip = sourceShip;
				UpdateDeltas(1);
			}
		}


		public override bool IsValidFor(CrewSoul crew)
		{
			if (crew.Sim != Sim)
				return false;

			if (IsManual)
			{
				if (Ship == null || Sink == null)
					// Jobs assigned to a ship that is later destroyed
					return false;
				
				// Crew that have never been on a ship and carry nothing have nowhere to deliver
				// to.
				if (crew.HomeShip == null && crew.CarriedResource.Quantity ==  0)
				{
					// This crew has never been on a ship and would have no
					// where to deliver stuff
					return false;
				}
				if (crew.CarriedResource.Quantity > 0 && crew.Job != this)
				{
					// We don't want external crew to steal resources on
					// deliveries
					return false;
				}

				var homeShip = crew.HomeShip;
				if (homeShip is not null)
				{
					if (homeShip != Ship && 
						!Ship.IsAlliesWith(crew.PlayerIndex))
					{
						// Default to not allowing external
						// scavenger/nugget collectors to deliver to the AI
						// player's ships
						if (homeShip != Sink.Ship &&
						    !Sink.AllowExternalDelivery)
							return false;
				
						// Default to not allowing external
						// scavenger/nugget collectors to use pickups on the
						// AI player's ships
						if (Source != null &&
						    homeShip != Source.Ship &&
						    !Source.AllowExternalPickup)
							return false;
					}

					if (homeShip.Ftl.IsPreparingToJump)
					{
						if (Sink.IsConstructionSink)
							return false;

						if (Source is Nugget)
							return false;
					}
				}

				// Crew outside a ship are accepted only if the sink is a shop delivering inside
				// their own ship, or if an airlock next to them lets them get in.
				if (crew.ShipCrew is { } sc &&
				    // always allow delivery to ship shops
				    Sink.InternalDeliveryShip != sc.Ship &&
				     // but crew outside can't get inside without an airlock
				    !Airlock.HasContiguousWith(sc.CurrentPart,
				                               sc.CurrentCell))
				{
					// Don't have crew walk around outside of a ship unnecessarily
					return false;
				}
			}
			else
			{
				if (!base.IsValidFor(crew))
					return false;
			}

			var currentJob = crew.Job;
			if (currentJob == this)
			{
				// Our own crew stay valid while they carry this resource toward the sink. The
				// source only matters for crew still heading out to pick up.
				if (_headedToSink.Contains(crew))
					return crew.CarriedResource
						       .QuantityOfType(ResourceType) > 0;

				return IsSourceValid();
			}
			else if (currentJob != null)
			{
				// Crew already carrying cargo for another transfer are not pulled away when that
				// cargo feeds this sink or is part of a targeted supply chain, unless this sink is
				// targeted by that source.
				if (crew.CarriedResource.Quantity > 0 &&
				    currentJob is ResourceTransferJob rtj)
                {
	                IResourceSource? downStreamSource = rtj.Source;
	                
	                if (downStreamSource != null)
	                {
		                if (
			                downStreamSource == this.Sink ||
			                (downStreamSource.HasTargets(ResourceType) ||
			                 this.Sink.IsTargeted()) &&
			                !this.Sink.IsTargetedBy(downStreamSource)
		                )
			                // Filling cargo is usually a sunk cost, don't
			                // have crew to vacuum up too much stuff and
			                // cause jams in the pipeline for a mostly unused
			                // expansion to deliveries
			                return false;
	                }
                }

				// Crew working for a part that supplies this resource downstream are never poached
				// by this job.
				Part? currentPart = currentJob.Part;
				return !(currentPart?.Rules.IsDownstreamResourceSupplierForType(
					         ResourceType) ?? false);
			}

			return true;
		}


		// IN: Crew, assuming they are free
		// OUT: Destination to travel to, if any
		public override Destination GetDestination(CrewSoul crew)
		{
			if (crew == null) throw new ArgumentNullException(nameof(crew));

			if (_headedToSink.Contains(crew))
			{
				var destination = Sink
					.GetDeliveryDestination(crew, null);

				if (Sink.AllowExternalDelivery)
				{
					ConvertToExternalDestinationFallback(
						ref destination, crew, forced: false,
						Sink.OverrideExternalDeliveryLocation);
				}

				return destination;
			}
			else
			{
				Destination destination = Source!.GetPickUpDestination();

				if (Source.AllowExternalPickup) {
					ConvertToExternalDestinationFallback(
						ref destination,
						crew,
						// source can only function from Inside the ship for
						// construction material use
						forced: Sink.InternalDeliveryShip != crew.CurrentShip,
						Source.OverrideExternalPickupLocation
					);
				}

				return destination;
			}
		}


		public override void OnCrewArrived(CrewSoul crew, Time dt,
		                                   out Destination newDest)
		{
			if (crew == null) throw new ArgumentNullException(nameof(crew));

			if (_headedToSink.Contains(crew))
			{
				// Some sinks must take delivery on the main thread. The delivery is queued
				// deterministically by crew id, and the crew wait with no destination until it
				// runs.
				if (Sink.RequireMainThreadDelivery)
				{
					Sim.EnqueueDeterministic(crew.UniqueID, () =>
					{
						DeliverResources(crew, out var dest);
						crew.Destination = dest;
					});
					newDest = default;
					return;
				}
				DeliverResources(crew, out newDest);
			}
			else
			{
				PickupResources(crew, out newDest);
			}
		}


		public override bool GetSearchOrigin
		(
			[NotNullWhen(returnValue: true)] out Destination? origin,
			out float distanceToOrigin,
			List<Ship> additionalSearchShips
		)
		{
			if (IsSourceValid())
			{
				origin = Source!.GetCrewSearchOrigin();
				distanceToOrigin = Distance;

				if (Source.TileRect is { } v)
				{
					// Cost to spend "stepping" around on edges of cell
					distanceToOrigin += (v.Width + v.Height);
				}

				Ship? destinationShip;

				// Search ships include the sink's ship only when it belongs to the same player or
				// the job is a trade, so crew are not pulled from unrelated ships.
				if ((Source.Ship?.IsSamePlayerAs(Sink.Ship) ?? false) ||
				    TradeType != TradeType.None)
				{
					destinationShip = Sink.Ship;
				}
				else
				{
					destinationShip = null;
				}

				if (IsManual)
				{
					if (origin.Value.Part != null &&
					    Source.AllowExternalPickup &&
					    !Source.IsSinkReachable(Sink, false, false)
					)
					{
						// Manual jobs can substitute the ship with a search
						// rectangle around that ship if the source can't be
						// reached via contiguous scan
						var sourceDest = origin.Value;
						ConvertDestinationToExternal(
							ref sourceDest, null);
						origin = sourceDest;

						// Manual jobs can outsmart the problem if the source
						// part is not reachable from the sink, by treating
						// the sink as a search origin from the external part
						
						if (destinationShip == Ship)
							destinationShip = Source.Ship;
					}
				}
				
				if (Sink.IsConstructionSink)
					GetNearbyConstructionHelperShips(Sink.Ship!,
					                                 additionalSearchShips);
				else if (destinationShip is not null &&
				         !additionalSearchShips.Contains(destinationShip))
					additionalSearchShips.Add(destinationShip);

				return true;
			}

			origin = null;
			distanceToOrigin = 0;
			return false;
		}


		public override int? GetPriority(CrewSoul c,
		                                bool maybeBeingReplaced = false)
		{
			bool carryingForThisJob = c.Job == this &&
			                          c.CarriedResource.QuantityOfType(ResourceType) > 0;

			// Crew already carrying for this job get the top priority in the listed cases, so
			// other jobs do not strip their cargo mid-route.
			if (carryingForThisJob)
			{
				// Give crew carrying this resource a priority bonus to
				// finish

				// Manual jobs are an exception to the rule, where the
				// same player might be trying to push us pieces when
				// we're already carrying them all.
				if (IsManual)
					return int.MaxValue;
				
				// An exception for the other job side regarding the hit to
				// momentum caused by auto switching between sources
				// within a few seconds of each other
				if (_waitingAtSource.Contains(c))
					return int.MaxValue;

				if (Source != null)
					if (Sink.IsTargetedBy(Source))
						// Another job will need our cargo. It may become
						// invalid if our source finishes up its deliveries.
						return int.MaxValue;
			}
			
			if (GetBaseRolePriority(c.Role) is { } priority)
			{
				// If we are about to replace this job/crew's previous resource
				// with the same resource type, let's not take this opportunity
				// to sacrifice priority (or, more importantly, peacefully do
				// something else instead)
				if (carryingForThisJob && maybeBeingReplaced)
					return priority + 100;
				
				var crewSource = c.CrewSource;
				// Crew from a source that targets parts do this job only if it involves one of its
				// targeted parts, or if exclusive assignment is overridden; in that case they get
				// no bonus.
				if (crewSource?.TargetedParts != null)
				{
					// Give a priority bonus if the crew has this job's part
					// targeted with them
					Part? sinkPart = Sink.Part;
					if (sinkPart != null && crewSource.IsTargetingPart(sinkPart))
						return priority + 100;
					Part? sourcePart = Source?.Part;
					if (sourcePart != null &&
					    crewSource.IsTargetingPart(sourcePart))
						return priority + 100;

					if (OverrideExclusiveAssignment())
						return priority; // no priority bonus

					return null; // window dressing crew cannot do this job
				}

				return priority;
			}

			return null;
		}


		public override int? GetBaseRolePriority(Role? role)
		{
			if (Source is Nugget nugget &&
			    // Deliveries should always take priority in a pinch (the
			    // nugget might just pick up a wad of cash and leave without
			    // delivering)
			    !Sink.IsConstructionSink)
			{
				// Nuggets moving faster than the crew's collect speed limit are left alone until
				// they slow down.
				if (nugget.LinearVelocity.LengthSquared >
				    GameApp.Rules.Crew.MaxNuggetCollectSpeed.Squared())
				{
					return null;
				}
				
				// Segment nugget collect priorities against ordinary jobs
				int priority;
				if (Ship!.Rules.AssociateCollectNuggetJobWithPart.HasValue)
				{
					var nuggetAssociation =
						new PriorityKey(
							                     Ship.Rules.AssociateCollectNuggetJobWithPart.Value,
							                     FakeCollectJobComponentID);
											   
					if (role is not null && role.Priorities.TryGetValue(
						    nuggetAssociation, out priority)
					    )
					{
						// Use the role based priority
					}
					else
					{
						priority = Ship.Rules.DefaultCollectNuggetPriority;
					}
				}
				else
				{
					priority = Ship.Rules.DefaultCollectNuggetPriority;
				}
				// Zero or negative priority means the role does not collect nuggets.
				if (priority <= 0)
					return null;

				return priority;
			}

			return Sink.GetBaseRolePriority(role, ResourceType);
		}


		public override int GetMaxPriorityBonus()
		{
			var sinkPart = Sink.Part;
			if (sinkPart != null &&
			    CrewSource.IsPartTargeted(sinkPart))
				return 100;

			var sourcePart = Source?.Part;
			if (sourcePart != null &&
			    CrewSource.IsPartTargeted(sourcePart))
			{
				return 100;
			}

			return 0;
		}
		
		
		public override float GetRemainingDistance(CrewSoul crew)
		{
			float dist = base.GetRemainingDistance(crew);
			if (dist < float.MaxValue)
			{
				if (!_headedToSink.Contains(crew))
				{
					dist += Distance;
				}
			}
			return dist;
		}

		public override string GetDebugText(CrewSoul crew)
		{
			string text = base.GetDebugText(crew);
			text += $"\nSource: {Source?.Part?.Rules.ID}\nSink: {Sink.Part?.Rules.ID}\nResource Type: {ResourceType}";
			return text;
		}


		public override string ToString()
		{
			string s = base.ToString()!;
			s +=
				$" -- {Source?.Part} to {Sink.Part} ({ResourcesRequested.Confirmed} of {ResourceType})";
			return s;
		}


		public override string? GetJobName(CrewSoul c)
		{
			string? sinkName = Sink.Name;
			if (sinkName == null)
				return "";

			if (_headedToSink.Contains(c))
				return Strings.FormatText("Jobs/ResourceDeliverFmt",
				                               ResourceTypeRules.NameKey.Text,
				                               sinkName);
			return Strings.FormatText("Jobs/ResourceGetFmt",
			                               ResourceTypeRules.NameKey.Text,
			                               sinkName);
		}


		public int Cancel
		(
			int amount = int.MaxValue
		)
		{
			return Cancel(amount, true, out _);
		}
		
		
		public int Cancel
		(
			int amount,
			bool returnPrePurchased,
			out int instantRefund
		)
		{
			MPValue<int> newQuantity = default;

			// Negative amounts throw, and zero is a no-op that refunds nothing. The amount is then
			// capped at the confirmed request.
			if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
			if (amount <= 0)
			{
				instantRefund = 0;
				return 0;
			}
			
			amount = Mathx.Min(amount, ResourcesRequested.Confirmed);
			
			newQuantity.Confirmed = ResourcesRequested.Confirmed - amount;
			newQuantity.Displayed = newQuantity.Confirmed;

			TempList<CrewSoul>
				? carryingCrew = null;

			int carryingQuantity = 0;

			if (AssignedCrew.Count > 0)
			{
				using var crewList = TempList<CrewSoul>.Alloc(
					AssignedCrew);

				// Deallocate crew who are carrying less resources
				// preferentially while canceling
				crewList.Sort((c1, c2) =>
				              {
					              int quantity1 = c1.CarriedResource
						              .QuantityOfType(ResourceType);
					              int quantity2 = c2.CarriedResource
						              .QuantityOfType(ResourceType);
					              return quantity1.CompareTo(quantity2);
				              });
				
				// Crew holding the least are released first, until the remaining anticipated
				// delivery fits the new request. The loop stops before releasing a crew whose load
				// would take the delivery below the new request. Sorting guarantees the loop never
				// runs on an empty list while anticipated delivery exceeds the request.
				while (AnticipatedDelivery > newQuantity.Confirmed)
				{
					CrewSoul crew = crewList[0];

					int carried = crew.CarriedResource
					                  .QuantityOfType(ResourceType);
					
					if (AnticipatedDelivery - carried <
					    newQuantity.Confirmed)
					{
						// Never unassign crew with too much stuff
						break;
					}

					// For Buy, goods already carried are refunded per unit before unassigning,
					// because the request drop below excludes them from the instant refund.
					if (TradeType == TradeType.Buy)
					{
						// Refund players for crew we know have unpaid
						// resources, before unassigning crew
						Game?.GetPlayerState(Ship!.Metadata.PlayerIndex)
						    .AddMoney(
						         -(carried * PricePerResource));
					}

					UnassignCrew(crew);
					crewList.RemoveAt(0);
					carryingQuantity += carried;

					// Released crew carrying cargo from a source ship are set aside, so their load
					// can be rerouted once the request is lowered.
					if (carried > 0 && Source?.Ship != null)
					{
						if (carryingCrew == null)
							carryingCrew = TempList<CrewSoul>.Alloc();
						carryingCrew.Add(crew);
					}
				}
			}
			
			// The request is lowered after crew are released. Unassigning also subtracts carried
			// amounts from the request, so doing it the other way round would count them twice.
			ResourcesRequested = newQuantity;

			// The instant refund covers only units nobody was carrying. Example: cancel 10 with 4
			// carried at price 3 refunds 6*3 = 18.
			instantRefund = Mathx.Max(
				amount - carryingQuantity, 0) * PricePerResource;

			if (returnPrePurchased && TradeType == TradeType.PrePurchased)
			{
				Source?.Ship?.Resources.AddPrePurchaseResources(
					Ship!, ResourceType, 
					Mathx.Max(amount - carryingQuantity, 0), PricePerResource);
			}
			
			if (carryingCrew != null)
			{
				foreach (var crew in carryingCrew)
				{
					int carried = crew.CarriedResource
					                  .QuantityOfType(ResourceType);
					
					IResourceSink? newSink =
						Source!.Ship!.Resources!.GetBestReceivingSink(
							crew, carried, MPValueType.Confirmed,
							out int maxReceivable);

					if (newSink != null)
					{
						// NOTE: the new job created by this call is
						// technically an unconfirmed job, but if a player
						// is cancelling this job the new job probably
						// doesn't need to be player set anyhow
						
						var newTradeType = TradeType switch
						{
							TradeType.None => TradeType.None,
							TradeType.Buy => TradeType.SellBack,
							TradeType.BuyBack => TradeType.BuyBack,
							TradeType.Sell => TradeType.BuyBack,
							TradeType.SellBack => TradeType.SellBack,
							TradeType.NpcTrade => TradeType.NpcTrade,
							TradeType.PrePurchased => returnPrePurchased
								? TradeType.PrePurchasedReturn
								: TradeType.SellBack,
							TradeType.PrePurchasedReturn => TradeType.PrePurchasedReturn,
							_ => throw new ArgumentOutOfRangeException()
						};
						
						Ship!.Resources!.CarriedResourceTransfer(
							crew, newSink,
							Mathx.Min(carried, maxReceivable),
							newTradeType,
							PricePerResource);
					}
				}
				// carryingCrew is pooled and has to be disposed here, because it was allocated
				// conditionally inside the loop.
				carryingCrew.Dispose();
			}

			return amount;
		}


		public IEnumerable<CrewSoul> GetCrewHeadedToSink()
		{
			return _headedToSink;
		}

		
		public bool GetFinished(MPValueType valueType,
		                                          bool checkSourceValid = false)
		{
			MPValue<int> newRequest = ResourcesRequested;
			if (newRequest.GetValue(valueType) <= 0)
			{
				// No resources requested for this value type
				return true;
			}

			if (Sink.Sim == null)
			{
				// Destroyed ship
				return true;
			}
			
			// Manual jobs have some nuance cases when destinations are
			// temporarily or permanently unable to accept certain resource
			// types
			// And there are two resource types on hazmat tanks, as well.
			if (IsManual)
			{
				var receivableType = Sink.GetManualReceivableResourceType(valueType);

				if (receivableType != default(ID<ResourceRules>) &&
				    receivableType != ResourceType)
				{
					return true;
				}
				
			}
			else
			{
				var type = Sink.GetResourceType(valueType);
				if (type != default
				    && type != ResourceType
				   )
				{
					// Only one supplier per ship for each resource type (this
					// would throw errors on crew needs estimation for areas
					// with multiple resource needs). Or self sufficiency can
					// be established and the resource is no longer needed
					return true;
				}
			}

			// Cargo already on its way still has to land, even if the source has gone invalid.
			if (_headedToSink.Count > 0)
			{
				// There are resources twixt job to sink
				return false;
			}

			if (checkSourceValid && !IsSourceValid())
			{
				// Source is destroyed, or is no longer a valid source
				return true;
			}

			return false;
		}
		
		
		public virtual void WriteTo
		(
			GenericSerialWriter writer,
			ProgressTracker? progressTracker,
			System.Reflection.MemberInfo? member
		)
		{
			writer.WriteToPath("Source", Source);
			writer.WriteToPath("Sink", Sink);
			writer.WriteToPath("ResourceType", ResourceType);
			// In-hand amounts are excluded because reloading assigned crew adds their carried
			// amounts back onto the request.
			writer.WriteToPath("ResourcesRequested",
			                   ResourcesRequested.Confirmed - ResourcesInHand);
			writer.WriteToPath("Distance", Distance);
			writer.WriteToPath("ManualID", ManualID);
			writer.WriteToPath("IsSticky", IsSticky);
			writer.WriteToPath("TradeType", TradeType);
			writer.WriteToPath("PricePerResource", PricePerResource);
			writer.WriteToPath("AutoCancel", AutoCancel);
			
			WriteAssignedCrew(writer);
		}

		#region Statics
		
		public static IEnumerable<ResourceTransferJob> GetTransferJobsFor(
			Ship ship, MPValueType valueType)
		{
			if (ship is null) throw new ArgumentNullException(nameof(ship));

            if (s_shipTransferJobs.TryGetValue(ship, out var jobs))
            {
                foreach (var j in jobs.Keys)
                {
                    if (j.ResourcesRequested.GetValue(valueType) > 0)
                    {
                        // Jobs whose Ship, source ship and sink ship all differ from the lookup
                        // ship are skipped. The registry is keyed by associated ships cached at
                        // construction, and parts can move since then.
                        if (j.Ship != ship &&
                            j.Source?.Ship != ship &&
                            j.Sink.Ship != ship)
                            continue;
                        yield return j;
                    }
                }
            }

		}

        public static bool HasManualTransferJobsFor(Ship ship,
                                                    MPValueType valueType,
                                                    Predicate<ResourceTransferJob>?
	                                                    condition = null)
        {
            if (ship is null) throw new ArgumentNullException(nameof(ship));

            if (s_shipTransferJobs.TryGetValue(ship, out var jobs))
            {
                foreach (var j in jobs.Keys)
                {
                    if (j.ResourcesRequested.GetValue(valueType) > 0 && j.IsManual)
                    {
	                    if (condition is not null && !condition(j))
		                    continue;

	                    if (j.Ship != ship &&
	                        j.Source?.Ship != ship &&
	                        j.Sink.Ship != ship)
		                    continue;
	                    return true;
                    }
                }
            }

            return false;
		}
		
		public static IEnumerable<ResourceTransferJob>
			GetTransferJobsFor(IResourceSource source,
			                   MPValueType valueType) 
		{
			if (source is null) throw new ArgumentNullException(nameof(source));

			if (s_sourceTransferJobs.TryGetValue(source, out var jobs))
			{
				return jobs.Keys.Where(
					(j) => j.ResourcesRequested.GetValue(valueType) > 0);
			}

			return Enumerable.Empty<ResourceTransferJob>();
		}


		public static IEnumerable<ResourceTransferJob>
			GetTransferJobsFor(IResourceSink sink,
			                   MPValueType valueType)
		{
			if (sink is null) throw new ArgumentNullException(nameof(sink));

			if (s_sinkTransferJobs.TryGetValue(sink, out var jobs))
			{
				return jobs.Keys.Where(
					(j) => j.ResourcesRequested.GetValue(valueType) > 0);
			}

			return Enumerable.Empty<ResourceTransferJob>();
		}
		
		#endregion


		[MemberNotNullWhen(true, nameof(Source))]
		bool IsSourceValid()
		{
			if (Source is null)
				return false;

			// A crew acting as source that is busy with another job cannot feed this one. This
			// stops jobs from chaining resources through a busy crew.
			if (Source is CrewSoul { Job: var sourceCrewJob })
			{
				if (sourceCrewJob != this)
				{
					// When the crew source already has a job assigned, don't
					// let other jobs use that crew to pipeline resources
					// between them
					return false;
				}
			}

			// Authority check: Players can't request galaxy map resources for free
			if (Ship != null && Source.Ship is not null)
            {
	            if (IsManual)
	            {
		            switch (TradeType)
		            {
			            case TradeType.None:
			            {
				            // Manual untraded requests need command rights over the source ship.
				            // Trades ask the mode, with buyer and seller swapped by direction.
				            if (!Source.Ship.Commands.IsCommandableBy(Ship.Metadata.PlayerIndex))
					            return false;
			            }
			            break;
			            case TradeType.Buy:
			            case TradeType.BuyBack:
			            case TradeType.NpcTrade:
			            case TradeType.PrePurchased:
			            {
				            if (!Sim!.Mode.AllowResourceTrade(Sink.Ship!, Source.Ship))
					            return false;
			            }
			            break;
			            case TradeType.Sell:
			            case TradeType.SellBack:
			            case TradeType.PrePurchasedReturn:
			            {
				            if (!Sim!.Mode.AllowResourceTrade(Source.Ship, Sink.Ship!))
					            return false;
			            }
			            break;
			            default:
				            throw new ArgumentOutOfRangeException();
		            }
	            }
	            else if (Source.Ship != Ship)
	            {
		            return false;
	            }
            }

            if (Source.ResourceType != ResourceType)
	            return false;
            
			if (IsManual)
			{
				// Manual jobs can't be activated through standby upstream
				// components while those components don't have reasonable
				// power
				if (!Source.IsValidManualResourceSource)
					return false;
			}
			else
			{
				if (!Source.IsValidResourceSource)
					return false;

				// Note that non-manual job sources don't need checked for
				// power, because they are also Sinks whose priority is checked
				if (!Sink.CheckPriority(Source, false,
				                        IsNonActive
					                        ? MPValueType.Displayed
					                        : MPValueType.Confirmed))
					return false;
			}

			if (Ship != null && Ship != Source.Ship &&
			    !Source.IsWithinSightOfTeam(Ship.Metadata.Team) &&
			    // Allow all crew to use remote sensors to push bodies into
			    // cargo from afar
			    !Sink.IsConstructionSink)
			{
				return false;
			}


			if (!Source.IsSinkReachable(Sink, IsManual, true))
				return false;

			return true;
		}


		protected sealed override void OnCrewAssigned(CrewSoul crew)
		{
			// Crew already carrying this resource raise both in-hand and requested by the same
			// amount, so the outstanding request stays unchanged. A crew that is itself the source
			// does not inflate the request.
			int delta = crew.CarriedResource.QuantityOfType(ResourceType);
			ResourcesInHand += delta;

			// Assume CrewSoul sources are moving cargo not actively "taken"
			if (crew != Source)
			{
				ResourcesRequested = new MPValue<int>(
					ResourcesRequested.Displayed + delta,
					ResourcesRequested.Confirmed + delta);
			}

			if (delta > 0)
			{
				// A small nugget load while the nugget still has more stays at the source, so crew
				// can pile up more before being counted as headed to the sink.
				if (Source is not Nugget nugget ||
				    nugget.Quantity <= 0 ||
				    delta >= ResourceTypeRules.MaxPerNugget) // Don't count pile up of nuggets as headed to sink
				{
					_headedToSink.Add(crew);
					ResourcesInRoute += delta;
				}
			}

			RefreshAnticipated();
		}


		protected sealed override void OnCrewUnassigned(CrewSoul crew)
		{
			int delta = crew.CarriedResource.QuantityOfType(ResourceType);
			ResourcesInHand -= delta;

			// Crew are either headed to the sink or waiting at the source, never both. Only the
			// waiting set is registered with the manager.
			if (_headedToSink.Remove(crew))
			{
				ResourcesInRoute -= delta;
			}
			else if (_waitingAtSource.Remove(crew))
			{
				((IResourceManagerMembers?)Ship?.Resources)?.RemoveWaitingCrew(Source!,
				                                   crew);
			}

			// Assume CrewSoul sources are moving cargo not actively "taken"
			if (crew != Source)
			{
				ResourcesRequested = new MPValue<int>(
					ResourcesRequested.Displayed - delta,
					ResourcesRequested.Confirmed - delta);
			}

			RefreshAnticipated();
			
			OnCrewUnassigned2(crew);
		}
		
		
		protected virtual void OnCrewUnassigned2(CrewSoul crew)
		{
		}

		
		protected virtual void PickupResources(CrewSoul crew,
		                                       out Destination newDest)
		{
			bool isInfiniteSource = Source!.IsGeneratingResources;

			int carried = crew.CarriedResource.QuantityOfType(ResourceType);
			
			int desiredAmount = 
				Mathx.Min(
					Source.MaxPickUp, AnticipatedPickUp + carried);

			// Infinite sources make crew wait for a full load, while finite ones accept any single
			// unit.
			int minimumAmount = 
				isInfiniteSource ?
					desiredAmount :
					1;
			
			int priority = GetPriority(crew) ?? int.MinValue;
			if (((IResourceManagerMembers)Ship!.Resources!).CanGiveResourcesToWaitingCrew(
				    Source, priority, minimumAmount))
			{
                int pickedUp = Source.GiveResources(
	                crew,
					1f / GameApp.Rules.Crew.CrewUpdatesPerSecond,
					desiredAmount - carried);
				
                carried += pickedUp;
                AnticipatedPickUp -= pickedUp;
                
                ResourcesInHand += pickedUp;
                
                if (TradeType is
	                TradeType.Buy or
	                TradeType.Sell or 
	                TradeType.PrePurchased or
	                TradeType.PrePurchasedReturn)
                {
					Sim!.Mode.OnResourceTradePickup(
						TradeType, ResourceType,
						pickedUp, crew,
						Source.Ship!, Sink.Ship!);
	                Game?.EventHub.OnResourceTradePickup(
		                TradeType, ResourceType,
		                pickedUp, crew,
		                Source.Ship!, Sink.Ship!);
                }
			}

			// Crew leave once they have the minimum, or any load from a finite source. Otherwise
			// they wait at an infinite source or are released.
			if (carried >= minimumAmount || (carried > 0 && !Source.IsGeneratingResources))
			{
				if (_waitingAtSource.Remove(crew))
				{
					((IResourceManagerMembers)Ship!.Resources!).RemoveWaitingCrew(Source, crew);
				}

				// If this source is a nugget, try to piece bits together in
				// multiple jobs
				if (carried < ResourceTypeRules.MaxPerNugget &&
				    Source is Nugget)
				{
					// Partial nugget loads hop to the closest other nugget job on the same sink
					// within the extra collect distance, with ties broken by the lower nugget id
					// so the result is deterministic.
					var job = FindNextNuggetJob(crew.SpaceCrew!);

					if (job != null)
					{
						// Switch to new job, that has a closer nugget
						UnassignCrew(crew);
						job.AssignCrew(crew);
						newDest = job.GetDestination(crew);
						return;
					}
				}
			
				// This corrects the earlier anticipation by the gap between what was wanted and
				// what was taken. RefreshAnticipated then recomputes it.
				AnticipatedDelivery += (carried - desiredAmount);
				
				_headedToSink.Add(crew);
				ResourcesInRoute += carried;
				
				newDest = GetDestination(crew);

				// Cover cases where the job requests more than pickup max,
				// or the requested amount was lowered when the crew was
				// pursuing the capacity
				RefreshAnticipated();
			}
			// Wait at source until there is something to do
			else if (isInfiniteSource)
			{
                newDest = new Destination(crew.ShipCrew!.CurrentPart!);
                
                _waitingAtSource.Add(crew);
                
                ((IResourceManagerMembers)Ship!.Resources!).AddOrUpdateWaitingCrew(Source, crew, priority);
            }
            else
            {
	            UnassignCrew(crew);
                newDest = default;
            }
		}


		ResourceTransferJob? FindNextNuggetJob(SpaceCrew sc)
		{
			float closestDistance = sc.Rules.ExtraNuggetCollectDistance.Squared();
			ObjectID closestID = default;
			ResourceTransferJob? closestJob = null;
			
			foreach (var job in GetTransferJobsFor(
				         Sink, MPValueType.Confirmed))
			{
				if (job == this)
					continue;
				
				if (job.Source is Nugget nugget && 
				    job.ResourcesRequested.Confirmed >
				    job.AnticipatedDelivery)
				{
					var aDistance = sc
						.DetWorldLocation
						.DistanceSquaredTo(nugget.DetWorldLocation);

					if (aDistance < closestDistance ||
						aDistance.Equals(closestDistance) &&
						nugget.UniqueID < closestID)
					{
						closestDistance = aDistance;
						closestID = nugget.UniqueID;
						closestJob = job;
					}
				}
			}

			return closestJob;
		}


		protected virtual void DeliverResources(CrewSoul crew,
		                                        out Destination newDest,
		                                        int maxDelivery = int.MaxValue)
        {
            int carried = crew.CarriedResource.Quantity;

            int delivery = Sink.ReceiveResources(
				crew.CarriedResource.Type, Mathx.Min(carried, maxDelivery),
                IsSticky, true);

            var resourceTypeRules = ResourceTypeRules; // dictionary lookup
            
            // Resources whose rules lose excess on delivery clear the whole load. Otherwise the
            // undelivered remainder stays on the crew.
            int loss = resourceTypeRules.LoseExcessOnDelivery ? 
				0 :
				carried -
	           delivery;

            crew.CarriedResource = crew.CarriedResource.UpdateQuantity(
								loss);

            int remainingOnCrew = carried - loss;

			switch (TradeType)
			{
				case TradeType.Buy:
				{
					int costOfPurchase = PricePerResource * delivery;
					Game?.GetPlayerState(Ship!.Metadata.PlayerIndex)
					    .AddMoney(-costOfPurchase);
				} break;
				case TradeType.Sell:
				{
					int profitToRealize = PricePerResource * delivery;
					Game?.GetPlayerState(Ship!.Metadata.PlayerIndex)
					    .AddMoney(profitToRealize);
				} break;
				case TradeType.SellBack:
				{
					int profitToRealize = PricePerResource * delivery;
					Game?.GetPlayerState(Ship!.Metadata.PlayerIndex)
					    .AddMoney(profitToRealize);
				} break;
				case TradeType.PrePurchasedReturn:
					// Give back the resources
					Sink.Ship?.Resources.AddPrePurchaseResources(Ship!, ResourceType, delivery, PricePerResource);
					break;
			}

			if (TradeType == TradeType.Buy ||
			    TradeType == TradeType.Sell)
			{
				Sim!.Mode.OnResourceTradeDelivery(
					TradeType, ResourceType,
					delivery, crew,
					Source?.Ship, Sink.Ship!);
				Game?.EventHub.OnResourceTradeDelivery(
					TradeType, ResourceType,
					delivery, crew,
					Source?.Ship, Sink.Ship!);
			}

            // remainingOnCrew is what left the crew (carried minus loss), and it is taken off the
            // hand, route and request totals together.
            ResourcesInHand -= remainingOnCrew;
			ResourcesInRoute -= remainingOnCrew;
			
			ResourcesRequested = new MPValue<int>(
				ResourcesRequested.Displayed - remainingOnCrew,
				ResourcesRequested.Confirmed - remainingOnCrew);

            if (crew.Job == this) // != can be true due to async unassignment
            {
				int carrying = crew.CarriedResource.QuantityOfType(
					ResourceType);
				
				if (Ship != null &&
				    delivery > 0 &&
				    AssignedCrew.Count <= DesiredCrew - 
				    (carrying == 0 || ResourcesRequested.Confirmed == 0 ? 1 : 0)
				)
				{
					if (carrying > 0)
					{
						newDest = default;
						return;
					}
					if (IsSourceValid())
					{
						_headedToSink.Remove(crew);
						
						RefreshAnticipated();
						newDest = GetDestination(crew);
						return;
					}
				}
				
				// Crew standing on another ship are unassigned through the deterministic queue
				// keyed by the job's ship, not immediately.
				if (crew.CurrentShip is { } s && s != Ship)
					crew.Sim!.EnqueueDeterministic(Ship!.UniqueID,
					                               () => UnassignCrew(crew));
				else
					UnassignCrew(crew);
            }

			newDest = default;
		}


		protected override ID<ResourceRules> GetDesiredResourceType()
		{
			return ResourceType;
		}


		protected override int GetTypeIntegrityHash()
		{
			// This is a fixed type tag for the integrity hash. Changing it breaks hash agreement
			// between peers.
			return 82357659;
		}

        
		void UpdateDeltas(int sign)
		{
			((IResourceManagerMembers)Ship!.Resources!).UpdateAnticipatedDelivery(
				Sink, ResourceType, AnticipatedDelivery * sign, IsManual, _sinkShip);
			((IResourceManagerMembers)Ship!.Resources!).UpdateRequestedDelivery(
				Sink, ResourceType,
				new MPValue<int>(ResourcesRequested.Displayed * sign,
				                 ResourcesRequested.Confirmed * sign),
				IsManual, _sinkShip);

			if (Source != null)
			{
				((IResourceManagerMembers)Ship!.Resources!).UpdateAnticipatedPickUp(
					Source, ResourceType, AnticipatedPickUp * sign, IsManual, _sourceShip);

				var pickUp = CalculatePickUp(ResourcesRequested, ResourcesInHand);
				
				((IResourceManagerMembers)Ship!.Resources!).UpdateRequestedPickUp(
					Source, ResourceType, 
					new MPValue<int>(
						pickUp.Displayed * sign,
						pickUp.Confirmed * sign),
					IsManual, _sourceShip);
			}
		}


		/// <summary>
		/// Pickup still owed is the request minus the amount in hand, floored at zero for both
		/// values.
		/// </summary>
		static MPValue<int> CalculatePickUp(MPValue<int> requested, int inHand)
		{
			return new MPValue<int>(
				Mathx.Max(requested.Displayed - inHand, 0),
				Mathx.Max(requested.Confirmed - inHand, 0));
		}


		protected override void OnAddedToShip()
		{
			// Add to ship queue to tell ship to look after the individual
			// components of the job
			var sinkJobs = s_sinkTransferJobs.GetValue(Sink, _ =>
				new ConcurrentDictionary<ResourceTransferJob, byte>());
			// The return value is overwritten without being read. Duplicate adds are no-ops.
			bool found = sinkJobs.TryAdd(this, 0);
			
			if (Source != null)
			{
				var sourceJobs = s_sourceTransferJobs.GetValue(Source, _ => 
					new ConcurrentDictionary<ResourceTransferJob, byte>());
				found = sourceJobs.TryAdd(this, 0);
				
				foreach (var s in _waitingAtSource)
				{
					((IResourceManagerMembers)Ship!.Resources!).AddOrUpdateWaitingCrew(
						Source, s, GetPriority(s) ?? int.MinValue);
				}
			}

			
			for (int i = 0; i < AssignedCrew.Count; ++i)
			{
				var s = AssignedCrew[i];
				int qoCarried = s.CarriedResource.QuantityOfType(ResourceType);
				if (qoCarried > 0)
				{
					if (s.Form is ShipCrew sf)
					{
						// Carried totals move from the ship's general pool to this job's pool.
						// OnRemovingFromShip does the reverse in mirror order.
						sf.Ship?.Resources!.UpdateCarriedResourceTotal(ResourceType, -qoCarried);
						sf.Ship?.Resources!.UpdateCarriedResourceTotal(ResourceType, qoCarried, this);
					}
				}
			}

			foreach (var s in _associatedShips)
			{
				var shipJobs = s_shipTransferJobs.GetValue(s, _ =>
					new ConcurrentDictionary<ResourceTransferJob, byte>());
				found = shipJobs.TryAdd(this, 0);
			}
		}


		protected override void OnRemovingFromShip()
		{
			if (s_sinkTransferJobs.TryGetValue(Sink,
				    out var jobs))
				jobs.TryRemove(this, out _);

			if (Source != null)
			{
				if (s_sourceTransferJobs.TryGetValue(Source,
					    out jobs))
					jobs.TryRemove(this, out _);
				
				foreach (var s in _waitingAtSource)
				{
					((IResourceManagerMembers)Ship!.Resources!).RemoveWaitingCrew(Source, s);
				}
			}

			for (int i = 0; i < AssignedCrew.Count; ++i)
			{
				var s = AssignedCrew[i];
				int qoCarried = s.CarriedResource.QuantityOfType(ResourceType);
				if (qoCarried > 0)
				{
					if (s.Form is ShipCrew sf)
					{
						sf.Ship?.Resources!.UpdateCarriedResourceTotal(ResourceType, -qoCarried, this);
						sf.Ship?.Resources!.UpdateCarriedResourceTotal(ResourceType, qoCarried);
					}
				}
			}
			
			
			foreach (var s in _associatedShips)
			{
				if (s_shipTransferJobs.TryGetValue(s, out jobs))
					jobs.TryRemove(this, out _);
			}
		}


		protected override void OnAddedToSim(SimRoot sim)
		{
			UpdateDeltas(1);

			var game = sim.Game;

			if (game != null)
			{
				switch (TradeType)
				{
					case TradeType.Buy:
					{
						// The Buy charge is skipped during serialization loads, because loaded
						// saves already reflect the payment; OnRemovingFromSim skips the refund
						// the same way.
						if (SerialState.CurrentOperation is null)
						{
							var playerState = game.GetPlayerState(
								Ship!.Metadata.PlayerIndex);
                        
							playerState.AddMoney(-ResourcesRequested
							                      .Confirmed *
							                     PricePerResource);
						}
					} break;
                        
					case TradeType.Sell:
					{
						var playerState = game.GetPlayerState(
							Ship!.Metadata.PlayerIndex);
                        
						playerState.AnticipatedMoneyDelta +=
							(ResourcesRequested.Confirmed * PricePerResource);
					} break;
                        
					case TradeType.SellBack:
					{
						var playerState = game.GetPlayerState(
							Ship!.Metadata.PlayerIndex);
	
						playerState.AnticipatedMoneyDelta +=
							(ResourcesRequested.Confirmed * PricePerResource);
					} break;
				}	
			}
		}


		protected override void OnRemovingFromSim()
		{
			UpdateDeltas(-1);
			
			var game = Game;

			if (game != null)
			{
				switch (TradeType)
				{
					case TradeType.Buy:
					{
						if (SerialState.CurrentOperation is null)
						{
							// Refund the player their money
							var playerState = game.GetPlayerState(
								Ship!.Metadata.PlayerIndex);
	
							playerState.AddMoney(ResourcesRequested.Confirmed *
							                     PricePerResource);
						}
					} break;
                        
					case TradeType.Sell:
					{
						// Reverse the trade if the player cancels
						// their sell before anything is delivered
						var playerState = game.GetPlayerState(
							Ship!.Metadata.PlayerIndex);

						playerState.AnticipatedMoneyDelta -=
							(ResourcesRequested.Confirmed * PricePerResource);
					} break;
                        
					case TradeType.SellBack:
					{
						// Reverse the trade if the player cancels
						// their sell-back
						var playerState = game.GetPlayerState(
							Ship!.Metadata.PlayerIndex);
	
						playerState.AnticipatedMoneyDelta -=
							(ResourcesRequested.Confirmed * PricePerResource);
					} break;
				}	
			}
		}


		// Sources with more than max pickup per transfer that still need crew
		// to fill stuff up may get this amount smaller than their assigned
		// amount

		void RefreshAnticipated()
		{
			// Pickup is capped by what the crew not yet headed to the sink can carry in one trip,
			// and by the outstanding request (rounded up to the minimum pickup) minus what they
			// already hold. Example: 3 crew with 1 headed to the sink, max pickup 10, gives a cap
			// of 20; request 25, 5 in route, 3 in hand, min 1 gives 20 - (3-5) = 22, so the pickup
			// is 20.
			AnticipatedPickUp = Mathx.Min(
				(AssignedCrew.Count - _headedToSink.Count) *
				(Source?.MaxPickUp ?? 0),
				Mathx.Max(
					Mathx.MultipleCeiling(
						Mathx.Max(
							ResourcesRequested.Confirmed -
							ResourcesInRoute, 0),
						Source?.MinPickUp ?? 1
					)
					- (ResourcesInHand - ResourcesInRoute),
					0)
			);
			
			// Delivery expected from this job is everything still to be picked up plus everything
			// already held by its crew.
			AnticipatedDelivery = AnticipatedPickUp + ResourcesInHand;
		}


		protected override bool OverrideExclusiveAssignment()
		{
			return this.IsManual || Sink.OverrideExclusiveCrewAssignment;
		}


		static void ConvertDestinationToExternal(ref Destination dest,
		                                         Vector2? overrideLocation)
		{
			// The external point is the override if given, otherwise the destination's specific
			// point, otherwise the part's center.
			dest = new Destination(dest.Ship!, 
			                       overrideLocation ?? 
			                       dest.SpecificPoint ?? 
			                       dest.Part.LocalPhysicalCenter);
		}

		
		void ConvertToExternalDestinationFallback(ref Destination dest,
		                                          CrewSoul crew,
		                                          bool forced,
		                                          Vector2? overrideLocation)
		{
			// Destinations that are not on a ship part are kept as they are.
			if (dest.Part?.Ship == null)
				return;
			
			// Unless forced, crew on a ship with a path to the destination keep the internal
			// destination; otherwise it is turned into an external point.
			if (!forced)
			{
				if (crew.Form is ShipCrew
					{
						CurrentPart: var part, CurrentCell: var cell
					}
				)
				{
					bool hasPathTo;
					if (dest.ShipCell.HasValue)
					{
						hasPathTo = part.HasPathTo(cell, dest.Part!, dest.ShipCell!.Value, false);
					}
					else
					{
						hasPathTo = part.HasPathTo(cell, dest.Part!, false);
					}
					if (hasPathTo)
					{
						return;
					}
				}
			}
			ConvertDestinationToExternal(
				ref dest, overrideLocation);
		}


		public interface IResourceManagerMembers
		{
			void UpdateAnticipatedDelivery(IResourceSink sink, ID<ResourceRules> resourceType, int delta, bool isManual, Ship sinkShip);

			void UpdateRequestedDelivery(IResourceSink sink, ID<ResourceRules> resourceType, MPValue<int> delta, bool isManual, Ship sinkShip);

			void UpdateAnticipatedPickUp(IResourceSource source, ID<ResourceRules> resourceType, int delta, bool isManual, Ship? sourceShip);

			void UpdateRequestedPickUp(IResourceSource source, ID<ResourceRules> resourceType, MPValue<int> delta, bool isManual, Ship? sourceShip);

			void AddOrUpdateWaitingCrew(IResourceSource source, CrewSoul c, int priority);

			void RemoveWaitingCrew(IResourceSource source, CrewSoul c);

			bool CanGiveResourcesToWaitingCrew(IResourceSource source, int priority, int maxPickUp);
		}
	}
}
