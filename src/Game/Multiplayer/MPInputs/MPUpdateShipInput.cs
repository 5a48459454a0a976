/*
 * Carries a ship edit through the multiplayer input pipeline with local prediction: blueprint,
 * physical and crew changes, plus flags and optional per-part metadata. ExecuteLocalImmediate
 * predicts only the blueprint side, and only under the Build flag, then queues the update per
 * ship. When the input is confirmed, Execute rolls back all predictions newest first and drops the
 * oldest if it matches this local input. It then validates the confirmed change, applies
 * blueprints, and charges costs or refunds by construction mode. Next it applies or queues the
 * physical work, runs the metadata hooks and fires ShipUpdated. Finally, it replays the surviving
 * predictions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Modes;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "UpdateShip")]
	internal class MPUpdateShipInput : MPInput
	{
		/// <summary>
		/// Holds the ShipUpdated subscribers so an instance allocates storage only once something
		/// subscribes. GetLocalData and SetLocalData move it between instances.
		/// </summary>
		private class Events
		{
			public EventHandler<EventArgs> ShipUpdated;
		}

		private Events _events;

		/// <summary>
		/// Pending predicted updates per ship, oldest first, with ships held weakly as keys.
		/// HasPendingLocalOptimisticUpdates reads the same table.
		/// </summary>
		private static readonly ConditionalWeakTable<Ship, List<ShipUpdateInfo>> s_localOptimisticUpdates = new ConditionalWeakTable<Ship, List<ShipUpdateInfo>>();

		[Serialize]
		public ShipUpdateInfo UpdateInfo { get; private set; }

		[Serialize]
		public UpdateShipFlags Flags { get; private set; }

		[Serialize(OverrideSerializer = typeof(NullableSerializer), OverrideDeserializer = typeof(NullableSerializer))]
		public Dictionary<PartSaveData, PartMetadata> PartMetadata { get; private set; }

		/// <summary>
		/// The input counts as empty only when UpdateInfo has no modifications and the metadata is
		/// either null or holds zero entries.
		/// </summary>
		public override bool IsEmpty
		{
			get
			{
				if (!UpdateInfo.HasModifications)
				{
					Dictionary<PartSaveData, PartMetadata> partMetadata = PartMetadata;
					if (partMetadata != null)
					{
						return partMetadata.Count == 0;
					}
					return true;
				}
				return false;
			}
		}

		public event EventHandler<EventArgs> ShipUpdated
		{
			add
			{
				if (_events == null)
				{
					_events = new Events();
				}
				_events.ShipUpdated += value;
			}
			remove
			{
				if (_events != null)
				{
					_events.ShipUpdated -= value;
				}
			}
		}

		public MPUpdateShipInput(ShipUpdateInfo sui, UpdateShipFlags flags, Dictionary<PartSaveData, PartMetadata> partMetadata = null)
		{
			if (sui == null)
			{
				throw new ArgumentNullException("sui");
			}
			UpdateInfo = sui.Clone();
			Flags = flags;
			PartMetadata = partMetadata;
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			ShipUpdateInfo update = UpdateInfo;
			// Only blueprints are predicted locally. Physical and crew changes wait for
			// confirmation, and validity is refreshed after the blueprint change.
			if ((Flags & UpdateShipFlags.Build) != 0)
			{
				update.ApplyBlueprints();
				update.Ship.UpdateBlueprintValidity();
			}
			// Retained even when nothing was applied, so the confirmation path can still match and
			// release the entry.
			update.Retain();
			List<ShipUpdateInfo> pendingUpdates = s_localOptimisticUpdates.GetOrCreateValue(update.Ship);
			pendingUpdates.Add(update);
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			ShipUpdateInfo sui = UpdateInfo;
			if (!sui.HasShip || !sui.Ship.ExistsInSim(game.Sim, false) || !sui.Ship.Commands.IsCommandableBy(playerIndex))
			{
				return;
			}
			bool isLocalPlayer = playerID == game.NetManager.LocalPlayerID;
			bool isBuild = (Flags & UpdateShipFlags.Build) != 0;
			bool isRepair = (Flags & UpdateShipFlags.Repair) != 0;
			bool destroyBlocking = (Flags & UpdateShipFlags.DestroyBlocking) != 0;
			bool clearDestroyed = (Flags & UpdateShipFlags.ClearDestroyed) != 0;
			// Crew handling is automatic unless the ManualCrewUpdate flag is set.
			bool autoCrew = (Flags & UpdateShipFlags.ManualCrewUpdate) == 0;
			bool allowPartials = (Flags & UpdateShipFlags.AllowPartialConstruction) != 0;
			bool isHuman = game.Mode.IsHumanPlayerIndex(playerIndex);
			using TempDictionary<PartInfo, BlueprintPart> worldPartSpawnQueue = (isBuild ? TempDictionary<PartInfo, BlueprintPart>.Alloc() : null);
			using TempDictionary<DoorInfo, BlueprintDoor> worldDoorSpawnQueue = (isBuild ? TempDictionary<DoorInfo, BlueprintDoor>.Alloc() : null);
			List<ShipUpdateInfo> pendingUpdates = s_localOptimisticUpdates.GetOrCreateValue(sui.Ship);
			// Rollbacks fill the spawn queues allocated above, which are null unless Build is set.
			// The confirmed blueprint application below receives the same queues.
			for (int i = pendingUpdates.Count - 1; i >= 0; i--)
			{
				using ShipUpdateInfo reversed = pendingUpdates[i].Reverse();
				reversed.ApplyBlueprints(worldPartSpawnQueue, worldDoorSpawnQueue);
			}
			// Only the oldest prediction can be acknowledged by this confirmation.
			if (isLocalPlayer && pendingUpdates.Count > 0 && pendingUpdates[0].MatchesUpdates(sui))
			{
				pendingUpdates[0].Release();
				pendingUpdates.RemoveAt(0);
			}
			// The mode is read once, up front, because both validation and the cost switch depend
			// on it.
			ConstructionMode constructionMode = game.Sim.Mode.GetConstructionMode(sui.Ship);
			// On rejection, the predictions are still replayed because they were rolled back
			// above. The metadata hooks, the cost handling and ShipUpdated are all skipped.
			if (!validateConstruction())
			{
				for (int i = 0; i < pendingUpdates.Count; i++)
				{
					ShipUpdateInfo pending = pendingUpdates[i];
					if (pending.CanApplyBlueprints())
					{
						pending.ApplyBlueprints();
						continue;
					}
					pendingUpdates.RemoveAt(i);
					pending.Release();
					i--;
				}
				if (isBuild)
				{
					sui.Ship.UpdateBlueprintValidity();
				}
				return;
			}
			// Pre-update hooks run before any blueprint or physical change, and the post-update
			// hooks run after them.
			if (PartMetadata != null)
			{
				foreach (var (partSaveData, metadata) in PartMetadata)
				{
					metadata.ApplyPreShipUpdate(sui.Ship, partSaveData);
				}
			}
			if (isBuild)
			{
				bool updateDestroyed = (Flags & UpdateShipFlags.UpdateDestroyed) != 0;
				sui.ApplyBlueprints(worldPartSpawnQueue, worldDoorSpawnQueue, updateDestroyed);
			}
			// Instant modes charge and apply at once. CrewResources settles bought resources now
			// and queues the physical work. Any other mode throws.
			if (isBuild || isRepair)
			{
				switch (constructionMode)
				{
				case ConstructionMode.InstantFree:
				case ConstructionMode.InstantCredits:
				case ConstructionMode.InstantExpensive:
				case ConstructionMode.InstantResources:
				{
					using TempDictionary<ID<ResourceRules>, TempIntRouletteWheel<RotRect>> worldResourceRefundSpawnLocations = TempDictionary<ID<ResourceRules>, TempIntRouletteWheel<RotRect>>.Alloc();
					using ShipCost cost = sui.GetTotalPhysicalCost(MPValueType.Confirmed, null, worldResourceRefundSpawnLocations, true, true);
					// Cost is taken before ApplyPhysical changes the ship. The refund spawn
					// locations filled during costing are then used by the nugget spawner.
					sui.ApplyPhysical(destroyBlocking, isHuman, (Flags & UpdateShipFlags.UpdateDestroyed) != 0);
					applyRefunds(cost);
					applyRefundWorldNuggets(cost, worldResourceRefundSpawnLocations);
					break;
				}
				// A positive bought amount is pre-purchased, and any credit price is deducted from
				// the player. A negative amount cancels refundable stock, and the credits are paid
				// back.
				case ConstructionMode.CrewResources:
				{
					using ShipCost shipCost = sui.GetTotalPhysicalCost(MPValueType.Confirmed, null, null, true, true);
					foreach (var (resource, amount) in shipCost.BoughtResources)
					{
						if (amount > 0)
						{
							sui.Ship.Resources.PrePurchaseBuyableResources(resource, amount, out var creditsCost);
							if (creditsCost > 0)
							{
								game.GetPlayerState(playerIndex).AddMoney(-creditsCost);
							}
						}
						else if (amount < 0)
						{
							sui.Ship.Resources.CancelRefundableResources(resource, -amount, out var refundCredits);
							if (refundCredits > 0)
							{
								game.GetPlayerState(playerIndex).AddMoney(refundCredits);
							}
						}
					}
					sui.QueuePhysical((Flags & UpdateShipFlags.UpdateDestroyed) != 0, isRepair, allowPartials);
					break;
				}
				default:
					throw new ArgumentOutOfRangeException();
				}
			}
			if (clearDestroyed)
			{
				sui.Ship.ClearDestroyed();
			}
			if (PartMetadata != null)
			{
				foreach (var (partSaveData, metadata) in PartMetadata)
				{
					metadata.ApplyPostShipUpdate(sui.Ship, partSaveData);
				}
			}
			_events?.ShipUpdated?.Invoke(this, EventArgs.Empty);
			// Replay the remaining predictions over the confirmed state. Those that fail
			// CanApplyBlueprints are released and removed, and i-- revisits the shifted slot.
			for (int i = 0; i < pendingUpdates.Count; i++)
			{
				ShipUpdateInfo pending = pendingUpdates[i];
				if (pending.CanApplyBlueprints())
				{
					pending.ApplyBlueprints();
					continue;
				}
				pendingUpdates.RemoveAt(i);
				pending.Release();
				i--;
			}
			if (isBuild)
			{
				sui.Ship.UpdateBlueprintValidity();
			}
			// The cost, crew and legality checks apply only when the update has physical or crew
			// modifications. The mode, repair-only, validity and blockage checks follow after
			// them.
			bool validateConstruction()
			{
				if (sui.HasPhysicalModifications || sui.HasCrewModifications)
				{
					if (!sui.Ship.IsConstructionLegal)
					{
						return false;
					}
					// Affordability is skipped only when partial construction is both requested by
					// the flag and allowed by the mode.
					if (!allowPartials || !game.Sim.Mode.AllowInsufficientResources(sui.Ship))
					{
						using ShipCost shipCost = sui.GetTotalPhysicalCost(MPValueType.Confirmed, null, null, true, false);
						using TempList<ID<ResourceRules>> insufficientResources = TempList<ID<ResourceRules>>.Alloc();
						// An unaffordable cost passes only for a repair where the mode allows
						// repair debt and no individual resource is short. For example, a credit
						// shortfall in such a repair still passes.
						if (!shipCost.CanPlayerAfford(playerIndex, sui.Ship, out _, insufficientResources, MPValueType.Confirmed) && (insufficientResources.Count > 0 || !isRepair || !game.Sim.Mode.AllowRepairDebt(playerIndex)))
						{
							return false;
						}
						// Purchases must fit the buyable total and cancellations the refundable
						// total. For example, buying 5 with 3 buyable fails, and cancelling 4 with
						// 4 refundable passes.
						foreach (var (resource, amount) in shipCost.BoughtResources)
						{
							if (amount > 0)
							{
								int buyableConstructionResourcesTotal = sui.Ship.Resources.GetBuyableConstructionResourcesTotal(resource, MPValueType.Confirmed);
								if (amount <= buyableConstructionResourcesTotal)
								{
									continue;
								}
								return false;
							}
							if (amount < 0)
							{
								int refundableConstructionResources = sui.Ship.Resources.GetRefundableConstructionResources(resource, MPValueType.Confirmed);
								if (-amount > refundableConstructionResources)
								{
									return false;
								}
							}
						}
					}
					if (sui.HasCrewAdditions && !game.Sim.Mode.AllowAddCrew(sui.Ship, autoCrew))
					{
						return false;
					}
					if (sui.HasCrewRemovals && !game.Sim.Mode.AllowRemoveCrew(sui.Ship, autoCrew, out _))
					{
						return false;
					}
				}
				if (!sui.CanApply(constructionMode))
				{
					return false;
				}
				if (isRepair && !sui.IsRepairOnly())
				{
					return false;
				}
				if (sui.HasPhysicalModifications)
				{
					InvalidReasons invalidReasons;
					// Full validity is tested only for builds. Blockage is tested for every
					// physical change, with destroyBlocking passed through.
					if (isBuild && !sui.TestValidity(true, out invalidReasons))
					{
						return false;
					}
					if (!sui.TestBlockage(destroyBlocking))
					{
						return false;
					}
				}
				return true;
			}
			// Settles the negative parts of the cost: credits are paid back, and returned
			// resources go into ship storage first. Any leftover becomes world nuggets, but only
			// in InstantResources mode.
			void applyRefundWorldNuggets(ShipCost cost, Dictionary<ID<ResourceRules>, TempIntRouletteWheel<RotRect>> worldResourceRefundSpawnLocations)
			{
				if (cost.Credits < 0)
				{
					game.GetPlayerState(playerIndex).AddMoney(-cost.Credits);
				}
				foreach (var (resource, amount) in cost.Resources)
				{
					if (amount >= 0)
					{
						continue;
					}
					int remaining = -amount;
					sui.Ship.Resources.ReturnConstructionResources(resource, ref remaining);
					// The construction mode is read again here rather than taken from the earlier
					// local.
					if (remaining <= 0 || game.Sim.Mode.GetConstructionMode(sui.Ship) != ConstructionMode.InstantResources)
					{
						continue;
					}
					ResourceRules resourceRules = resource.GetResourceRules();
					TempIntRouletteWheel<RotRect> spawnLocations = worldResourceRefundSpawnLocations[resource];
					// For example, with 25 remaining, MaxPerNugget 10 and a drawn location of
					// weight 15, the nugget holds 10. The location goes back with weight 5 and 15
					// remain, and drawing repeats until remaining reaches 0.
					do
					{
						WeightedObject<RotRect, int> weightedObject = spawnLocations.RemoveRandom(game.Sim.Rand);
						int nuggetAmount = Mathx.Min(resourceRules.MaxPerNugget, Mathx.Min(weightedObject.Weight, remaining));
						Vector2 position = game.Sim.Rand.PointInside(weightedObject.Object);
						// Nuggets from human players' ships are flagged salvageable. Each one
						// inherits the ship body's velocity at its spawn point.
						game.Sim.Nuggets.AddNugget(new Nugget(resource, nuggetAmount, position, game.Sim.Rand.Direction(), sui.Ship.IsHumanPlayerShip ? NuggetFlags.Salvageable : NuggetFlags.None, sui.Ship.Physics.Body.GetLinearVelocityFromWorldPoint(position)));
						weightedObject.Weight -= nuggetAmount;
						remaining -= nuggetAmount;
						if (weightedObject.Weight > 0)
						{
							spawnLocations.Add(weightedObject);
						}
					}
					while (remaining > 0);
				}
				// The wheels are disposed here, and the using statement disposes the dictionary
				// that holds them.
				foreach (TempIntRouletteWheel<RotRect> wheel in worldResourceRefundSpawnLocations.Values)
				{
					wheel.Dispose();
				}
			}
			// Settles the positive parts of the cost: credits are deducted, spent and bought
			// resources are removed from the ship, and negative bought amounts are cancelled for
			// credits.
			void applyRefunds(ShipCost cost)
			{
				if (cost.Credits > 0)
				{
					game.GetPlayerState(playerIndex).AddMoney(-cost.Credits);
				}
				foreach (var (resource, amount) in cost.Resources)
				{
					if (amount > 0)
					{
						sui.Ship.Resources.SpendConstructionResources(resource, amount);
					}
				}
				foreach (var (resource, amount) in cost.BoughtResources)
				{
					if (amount > 0)
					{
						sui.Ship.Resources.RemoveBoughtConstructionResources(resource, amount);
					}
					else if (amount < 0)
					{
						sui.Ship.Resources.CancelRefundableResources(resource, -amount, out var credits);
						if (credits > 0)
						{
							game.GetPlayerState(playerIndex).AddMoney(credits);
						}
					}
				}
			}
		}

		public override void Dispose()
		{
			UpdateInfo.Release();
		}

		public override object GetLocalData()
		{
			return _events;
		}

		public override void SetLocalData(object obj)
		{
			_events = (Events)obj;
		}

		/// <summary>
		/// With a condition, returns true if any pending update satisfies it. Without one, returns
		/// true if the list is non-empty. Ships with no entry give false.
		/// </summary>
		public static bool HasPendingLocalOptimisticUpdates(Ship ship, Func<ShipUpdateInfo, bool> condition = null)
		{
			if (condition != null)
			{
				if (s_localOptimisticUpdates.TryGetValue(ship, out var updates))
				{
					return updates.Any(condition);
				}
				return false;
			}
			if (s_localOptimisticUpdates.TryGetValue(ship, out var pendingUpdates))
			{
				return pendingUpdates.Count > 0;
			}
			return false;
		}
	}
}
