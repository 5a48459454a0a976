/*
 * Works out what a pending set of ship changes costs in credits and resources: removing doors and
 * parts, adding parts and doors, repairing parts, and hiring or firing crew. Removals count as
 * negative amounts, which are refunds, and adds and repairs count as positive amounts. The ship's
 * construction mode decides how each item is valued: free, in credits, or in resources. When a
 * BillOfSale is given, each added or removed item's share is gathered in a scratch ShipCost and
 * handed to the bill, while repairs and crew go to the bill's own totals. With returnFinalCost,
 * the raw total is turned into a final cost against the ship's usable, buyable and refundable
 * resources.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes;
using Garvetix.Resources;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Construction;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Simulation;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Input;
using Steamworks;
using Halfling.Random;

#nullable enable

namespace Garvetix.Ships;

internal partial class ShipUpdateInfo : ReferenceCounted, ICloneable<ShipUpdateInfo> {
	/// <summary>
	/// Returns a newly allocated ShipCost that is not disposed here. When
	/// worldResourceRefundSpawnLocations is given, it is filled with where refunded resources
	/// should appear. With refundStoredResources, resources held in the storage of removed parts
	/// also count as refunded.
	/// </summary>
	public ShipCost GetTotalPhysicalCost(
		MPValueType valueType,
		BillOfSale? billOfSale = default,
		Dictionary<ID<ResourceRules>, TempIntRouletteWheel<RotRect>>? worldResourceRefundSpawnLocations = default,
		bool returnFinalCost = true,
		bool refundStoredResources = false) {

		var sim = Ship.Sim;
		var constructionMode = sim.Mode.GetConstructionMode(Ship);
		
		// These three scratch dictionaries are allocated only when a final cost is wanted and are
		// otherwise null. A using declaration on null is allowed, and every later use is either
		// guarded by returnFinalCost or null-conditional.
		using var shipResources = returnFinalCost ? TempDictionary<ID<ResourceRules>,int>.Alloc() : default;
		using var creditsBuyableResources = returnFinalCost ? TempDictionary<ID<ResourceRules>,TempList<(int Salvaged, int Premium)>>.Alloc() : default;
		using var creditsRefundableResources = returnFinalCost ? TempDictionary<ID<ResourceRules>,TempList<(int Salvaged, int Premium)>>.Alloc() : default;
		
		if(returnFinalCost) {
			// In CrewResources mode the flag passed here is true, and in every other mode it is
			// false.
			Ship.Resources.GetUsableConstructionResources(
				shipResources,
				constructionMode == ConstructionMode.CrewResources,
				valueType
			);
			
			Ship.Resources.GetBuyableConstructionResources(creditsBuyableResources, valueType);
			Ship.Resources.GetRefundableConstructionResources(creditsRefundableResources, valueType);
		}
		
		// The per-item scratch cost exists only when a bill is being filled. The local functions
		// below do nothing when it is null, so without a bill only totalCost is built.
		using var itemCost = billOfSale is not null ? ShipCost.Alloc() : null;
		
		// This is not a using declaration, because it is either returned or swapped for the final
		// cost and disposed further down.
		var totalCost = ShipCost.Alloc();

		void AddItemCredits(int credits) {
			if(itemCost is null) {
				return;
			}

			itemCost.Credits += credits;
		}

		void AddItemResources(ID<ResourceRules> type, int count) {
			if(itemCost is null) {
				return;
			}

			itemCost.Resources.AddCount(type, count);
		}

		// Wraps the dictionary in a throwaway CostTracking so the shared AddRefundSpawnLocation
		// can be reused. A null dictionary is passed through unchanged.
		void AddResourceRefundSpawnLocation(Dictionary<ID<ResourceRules>, TempIntRouletteWheel<RotRect>>? spawnLocations, ID<ResourceRules> type, int amount, Rect localRect) {
			var tracking = new CostTracking { worldResourceRefundSpawnLocations = spawnLocations };
			AddRefundSpawnLocation(type, amount, localRect, ref tracking);
		}

		void EndItemCost(string unlocalizedName) {
			if(itemCost is null) {
				return;
			}
			// The bill adds the amounts into its own costs, so the scratch itemCost can be cleared
			// and reused for the next item. An item that only gives back (removals) is a refund,
			// which the bill keeps as negative amounts, as ShipCost does.
			bool isRefund = itemCost.Credits <= 0 && itemCost.Resources.Values.All(count => count <= 0)
				&& (itemCost.Credits < 0 || itemCost.Resources.Values.Any(count => count < 0));
			// An item whose amounts are all zero, as with every add or remove in InstantFree mode,
			// fails the second test. With Credits 0 and no nonzero resources it goes to the bill
			// as a zero construction cost.
			if(isRefund) {
				billOfSale!.AddDeconstructionRefund(unlocalizedName, itemCost);
			}
			else {
				billOfSale!.AddConstructionCost(unlocalizedName, itemCost);
			}
			itemCost.Clear();
		}

		foreach(var doorInfo in DoorsToRemove) {
			var door = doorInfo.GetDoor(Ship);
			switch(constructionMode) {
				case ConstructionMode.InstantFree:
					// Item is free, nothing else to do!
					break;
				case ConstructionMode.InstantCredits: { 
					// A door that can no longer be found falls back to whether the ship belongs to
					// a human player.
					var refund = door?.IsBuiltByPlayer ?? Ship.IsHumanPlayerShip;
					var creditCost = sim.Mode.GetShipSaleRefund(
						doorInfo.Rules.Cost,
						refund
					);
					// The sale refund is subtracted, so removing a door lowers the credit total.
					totalCost.Credits -= creditCost;
					AddItemCredits(-creditCost);
					break;
				}
				case ConstructionMode.InstantResources:
				case ConstructionMode.CrewResources: {
					// A missing door, or one whose construction is still queued, gives back its
					// full rule amounts. A built door gives back the drop that Nuggets expects for
					// it instead.
					var queued = door is null
					             || (Ship.OptionalConstructionManager is { } cManager
					                 && cManager.IsConstructionQueued(door));
					foreach(var (type,count) in doorInfo.Rules.Resources) {
						var count2 = queued ? count : sim.Nuggets.GetExpectedResourceDrop(type, door!);
						totalCost.Resources.AddCount(type, -count2);
						AddItemResources(type, -count2);
						AddResourceRefundSpawnLocation(worldResourceRefundSpawnLocations, type, count, new Rect(doorInfo.Location.Center, Vector2.Zero));
					}

					break;
				}
				default: throw new ArgumentOutOfRangeException();
			}

			EndItemCost(doorInfo.Rules.NameKey.Text);
		}

		foreach(var partInfo in PartsToRemove) {
			var part = partInfo.GetPart(Ship, false);
			switch(constructionMode) {
				case ConstructionMode.InstantFree:
					// Item is free, nothing else to do!
					break;
				case ConstructionMode.InstantCredits: {
					// The value of the Part salvaged
					if(part is null || (part.Flags & PartFlags.SpawnedFromDestroyed) == 0) {
					    var refund = part?.IsBuiltByPlayer ?? Ship.IsHumanPlayerShip;
					    var salvagedCreditCost = sim.Mode.GetShipSaleRefund(
					    	partInfo.Rules.Cost,
					    	refund
					    );
					    var valueOfPartsInside = sim.Mode.GetSpawnedResourceCost(partInfo, Ship);
						// The refund covers the part's own sale value plus the value of what it
						// spawned. For example, with a 100 credit salvage, 20 credits inside and
						// 30 credits of repair still owed, the total drops by 90 and the item
						// shows -120. The bill's repairs cost then gains 30.
						var totalCostToRemove = salvagedCreditCost + valueOfPartsInside;
						
						// The credit cost currently required to fully repair the Part (if damaged)
						var partRemainingCreditCost = part?.CreditCostToRepair ?? 0;
						
						totalCost.Credits -= totalCostToRemove - partRemainingCreditCost;
						AddItemCredits(-totalCostToRemove);
						
						if(billOfSale != null) {
							var repairsCost = billOfSale.TotalRepairsCost;
							repairsCost.Credits += partRemainingCreditCost;
						}
					}
					break;
				}
				case ConstructionMode.InstantResources:
				case ConstructionMode.CrewResources: {
					var queued = part is null
					             || (Ship.OptionalConstructionManager is { } cManager
					                 && cManager.IsConstructionQueued(part));
					foreach(var (type,count) in partInfo.Rules.Resources) {
						var count2 = queued ? count : sim.Nuggets.GetExpectedResourceDrop(type, part!, true, true);
						totalCost.Resources.AddCount(type, -count2);
						AddItemResources(type, -count2);
						// The refunded amount and its spawn location use the same count, spread
						// over the part's rectangle.
						AddResourceRefundSpawnLocation(worldResourceRefundSpawnLocations, type, count2, partInfo.Rect);
					}

					break;
				}
				default: throw new ArgumentOutOfRangeException();
			}

			EndItemCost(partInfo.Rules.NameKey.Text);

			// Only resources whose type rules set ReturnToStorage are counted. Each one is
			// subtracted from totalCost, and also from shipResources when that dictionary exists,
			// with a spawn location at the tile or part where it is held.
			if(refundStoredResources && part != null) {
				// If queued for either automatic removal or deconstruction, return all resources contained within back to storage
				foreach(var component in part.Components) {
					// A typed grid holds one resource type for all its tiles, so that type is read
					// once from the grid.
					if(component is TypedResourceGrid allocatedStorage) {
						if(!allocatedStorage.HasResources ||
						   !allocatedStorage.ResourceTypeRules.ReturnToStorage) {
							continue;
						}

						foreach(var tile in allocatedStorage) {
							if(tile.HasResources) {
								totalCost.Resources.AddCount(allocatedStorage.ResourceType,
									-tile.Resources);
								shipResources?.AddCount(allocatedStorage.ResourceType,
									-tile.Resources);
								AddResourceRefundSpawnLocation(worldResourceRefundSpawnLocations, allocatedStorage.ResourceType, tile.Resources, tile.Rect);
							}
						}
					} else if(component is FlexResourceGrid flexStorage) {
						// In a flex grid each tile carries its own type, so both the type and the
						// ReturnToStorage check are read per tile.
						foreach(var tile in flexStorage) {
							if(tile is { HasResources: true, ResourceTypeRules.ReturnToStorage: true }) {
								totalCost.Resources.AddCount(tile.ResourceType.Value,
									-tile.Resources);
								shipResources?.AddCount(tile.ResourceType.Value,
									-tile.Resources);
								AddResourceRefundSpawnLocation(worldResourceRefundSpawnLocations, tile.ResourceType.Value, tile.Resources, tile.Rect);
							}
						}
					} else if(component is ResourceStorage storage && storage.HasResources && storage.ResourceTypeRules.ReturnToStorage) {
						totalCost.Resources.AddCount(storage.ResourceType,
							-storage.Resources);
						shipResources?.AddCount(storage.ResourceType,
							-storage.Resources);
						// Plain storage has no tiles, so the whole part's rectangle is used as the
						// spawn area.
						AddResourceRefundSpawnLocation(worldResourceRefundSpawnLocations, storage.ResourceType, storage.Resources, part.Rect);
					}
				}
			}
		}

		foreach(var partInfo in PartsToAdd) {
			switch(constructionMode) {
				case ConstructionMode.InstantFree:
					// Item is free, nothing else to do!
					break;
				case ConstructionMode.InstantCredits:
					// An added part costs its rule price plus the resource cost reported by
					// GetSpawnedResourceCost.
					var creditCost =
						partInfo.Rules.Cost + sim.Mode.GetSpawnedResourceCost(partInfo, Ship);
					totalCost.Credits += creditCost;
					AddItemCredits(creditCost);
					break;
				case ConstructionMode.CrewResources:
					//If we're cancelling a queued deconstruction, refund the materials instead
					if(Ship.OptionalConstructionManager is {} cManager) {
						// If the part being added matches one already queued for deconstruction,
						// the expected drop of that existing part is counted instead of the rule
						// amounts.
						var existingPart = Ship.Parts.GetExactPart(partInfo, PartRectType.Normal);
						if(existingPart is { } && cManager.IsDeconstructionQueued(existingPart, true)) {
							foreach(var (type,_) in partInfo.Rules.Resources) {
								var count = sim.Nuggets.GetExpectedResourceDrop(type, existingPart, true, true);
								totalCost.Resources.AddCount(type, count);
								AddItemResources(type, count);
							}
							// Jumps past the InstantResources case to this loop's label, so
							// EndItemCost still runs for the item.
							goto cost_calculated;
						}
					}
					// With no match, CrewResources is priced the same way as InstantResources.
					goto case ConstructionMode.InstantResources;
				case ConstructionMode.InstantResources:
					foreach(var (type,count) in partInfo.Rules.Resources) {
						totalCost.Resources.AddCount(type, count);
						AddItemResources(type, count);
					}

					break;
				default: throw new ArgumentOutOfRangeException();
			}
			cost_calculated:

			EndItemCost(partInfo.Rules.NameKey.Text);
		}

		foreach(var doorInfo in DoorsToAdd)
		{
			switch(constructionMode) {
				case ConstructionMode.InstantFree:
					// Item is free, nothing else to do!
					break;
				case ConstructionMode.InstantCredits: {
					var creditCost = doorInfo.Rules.Cost;
					totalCost.Credits += creditCost;
					AddItemCredits(creditCost);
					break;
				}
				case ConstructionMode.CrewResources:
					//If we're cancelling a queued deconstruction, refund the materials instead
					if(Ship.OptionalConstructionManager is {} cManager) {
						var existingDoor = Ship.Doors.GetExactDoor(doorInfo);
						// This is the door version of the part check above. It uses the existing
						// door's expected drop and skips the rule amounts.
						if(existingDoor is { } && cManager.IsDeconstructionQueued(existingDoor)) {
							foreach(var (type,_) in doorInfo.Rules.Resources) {
								var count = sim.Nuggets.GetExpectedResourceDrop(type,existingDoor);
								totalCost.Resources.AddCount(type, count);
								AddItemResources(type, count);
							}
							goto cost_calculated;
						}
					}
					goto case ConstructionMode.InstantResources;
				case ConstructionMode.InstantResources:
					foreach(var (type,count) in doorInfo.Rules.Resources) {
						totalCost.Resources.AddCount(type, count);
						AddItemResources(type, count);
					}

					break;
				default: throw new ArgumentOutOfRangeException();
			}
			cost_calculated:

			EndItemCost(doorInfo.Rules.NameKey.Text);
		}

		foreach(var partInfo in PartsToRepair) {
			// Parts that can no longer be found are skipped. Repairs never go into the per-item
			// scratch cost, only into the total and the bill's repairs cost.
			if(partInfo.GetPart(Ship, false) is not {} part) {
				continue;
			}
			switch(constructionMode) {
				case ConstructionMode.InstantFree:
				    // Item is free, nothing else to do!
				    break;
				case ConstructionMode.InstantCredits: {
					var creditCost = part.CreditCostToRepair;
					totalCost.Credits += creditCost;
					if(billOfSale != null) {
						var repairsCost = billOfSale.TotalRepairsCost;
						repairsCost.Credits += creditCost;
					}
					break;
				}
				case ConstructionMode.InstantResources:
				case ConstructionMode.CrewResources: {
					// For a part that is still being built, the remaining construction needs from
					// its tracker are charged.
					if(part.IsUnderConstruction) {
						//No repairs are started yet, give the entire current cost of construction
						var tracker = PartConstructionTracker.GetConstructionTracker(part);
						foreach(var (resourceType,requiredResources) in part.Rules.Resources)
						{
							var remainingResourcesNeeded = tracker.GetRemainingResourcesNeeded(resourceType);
							totalCost.Resources.AddCount(resourceType, remainingResourcesNeeded);
							billOfSale?.TotalRepairsCost.Resources.AddCount(resourceType, remainingResourcesNeeded);
						}
					} else {
						//Normal repair-in-progress
						var tracker = PartRepairTracker.GetRepairTracker(part);
						// With no repair tracker yet, the cost is recomputed from the rule amounts
						// using the part's non-salvage damage fraction and whether a player built
						// it.
						if(tracker is null) {
							var damageFraction = part.NonSalvageDamageFraction;
							var playerBuilt = (part.Flags & PartFlags.BuiltByPlayer) != 0;
							//Reset the repairs to their original values
							foreach(var (resourceType,requiredResources) in part.Rules.Resources)
							{
								var actualRequiredResources = sim.Mode.GetRepairCost(resourceType.GetResourceRules(), requiredResources, damageFraction, playerBuilt);
								totalCost.Resources.AddCount(resourceType, actualRequiredResources);
								billOfSale?.TotalRepairsCost.Resources.AddCount(resourceType, actualRequiredResources);
							}
						} else {
							//Just however much is remaining in the tracker
							foreach(var (resourceType,requiredResources) in part.Rules.Resources)
							{
								// An existing repair tracker already holds the amounts still
								// needed, so only those are charged.
								var remainingResourcesNeeded = tracker.GetRemainingResourcesNeeded(resourceType);
								totalCost.Resources.AddCount(resourceType, remainingResourcesNeeded);
								billOfSale?.TotalRepairsCost.Resources.AddCount(resourceType, remainingResourcesNeeded);
							}
						}
					}
					break;
				}
				default: throw new ArgumentOutOfRangeException();
			}
		}

		// Only the hasCrew output is used here; the returned value is ignored.
		Ship.Sim.Mode.AllowRemoveCrew(Ship, true, out var hasCrew);
		// Crew cost is charged outside InstantFree mode when hiring, or when hasCrew is true.
		// Hiring 3 at 50 per crew adds 150, and a negative count lowers credits in the same way.
		if((CrewToHireOrFire > 0 || hasCrew) && constructionMode != ConstructionMode.InstantFree) {
			totalCost.Credits += CrewToHireOrFire * GameApp.Rules.Crew.CostPerCrew;
			if(billOfSale is not null) {
				billOfSale.CrewHired += CrewToHireOrFire;
			}
		}

		if(returnFinalCost) {
			// The raw total is converted by GetItemFinalCost, using the ship's resource pools
			// gathered above, and replaces totalCost. The superseded total is disposed straight
			// after.
			var finalCost = ShipCost.GetItemFinalCost(
				sim,
				totalCost,
				shipResources,
				creditsBuyableResources,
				creditsRefundableResources,
				billOfSale,
				false
			);
			totalCost.Dispose();
			totalCost = finalCost;
			
			// The TempList values inside these dictionaries are disposed one by one here. The
			// dictionaries themselves are disposed by their using declarations when the method
			// exits.
			foreach(var tempList in creditsBuyableResources!.Values) {
				tempList.Dispose();
			}
			foreach(var tempList in creditsRefundableResources!.Values) {
				tempList.Dispose();
			}
		}
		
		return totalCost;
	}
}
