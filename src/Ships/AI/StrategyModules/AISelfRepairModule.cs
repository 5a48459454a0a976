/*
 * Adds self-repair to position holding. Each Update runs while the ship needs physical repairs. It
 * gathers destroyed parts and doors and damaged repairable parts, as the rules allow. It tries up
 * to RepairChecksPerTick of them at random through a ShipUpdateInfo. Costs are paid in one of two
 * ways by construction mode: queued crew construction, or resources spent directly with the change
 * applied at once. The position is held only while the construction manager has something queued.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes;
using Garvetix.Resources;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Repairs;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using Garvetix.Ships.Commands;
using System.Linq;
using Halfling.PortableHashing;


namespace Garvetix.Ships.AI.StrategyModules {
	[ReflectiveSerialization(Explicit = true)]
	class AISelfRepairModule : AIHoldPositionModule {
		public new AISelfRepairModuleRules Rules { get; }

		public AISelfRepairModule(AISelfRepairModuleRules rules) : base(rules) {
			if (rules == null) throw new ArgumentNullException("rules");
			this.Rules = rules;
		}

		public override bool Update(Ship ship, ShipAI ai) {
			if (ship.NeedsPhysicalRepairs) {
				using (TempList<object> objs = TempList<object>.Alloc()) {
					GetAllRepairableObjects(ship, objs);
					// RemoveElement means no object is tried twice in one tick. For example, with
					// 3 checks and 2 objects, both are tried and the loop then breaks. A value of
					// zero or less tries nothing.
					for (int i = 0; i < Rules.RepairChecksPerTick; i++) {
						if (objs.Count <= 0) break;
						object obj = ship.Rand.RemoveElement(objs);
						TryRepairObject(ship, obj);
					}
				}
			}
			// If we still have some repairs to do, call base update to keep holding the ship.
			return ship.OptionalConstructionManager?.HasAnyQueued == true && base.Update(ship, ai);
		}

		public override AIStrategyModule Clone(AIParameters parameters) {
			return new AISelfRepairModule(Rules) {
				_location = _location,
				_rotation = _rotation,
			};
		}

		private void GetAllRepairableObjects(Ship ship, List<object> objs) {
			if (Rules.RebuildDestroyed) {
				foreach (DestroyedPart part in ship.DestroyedParts) objs.Add(part);
				foreach (DestroyedDoor door in ship.DestroyedDoors) objs.Add(door);
			}
			if (Rules.RepairDamaged) {
				foreach (Part part in ship.Parts.DamagedRepairableParts) objs.Add(part);
			}
		}

		private void TryRepairObject(Ship ship, object obj) {
			using ShipUpdateInfo update = ShipUpdateInfo.Alloc(ship);
			// Rebuilds use AllowPartialRebuild, while repairs of damaged parts use
			// AllowPartialRepair.
			bool allowPartialRepair;
			switch (obj) {
			case DestroyedPart destroyedPart:
				// If staging fails, the method returns before any cost is computed or spent.
				if (!update.TryRebuildPart(destroyedPart, rebuildDoors: false, hireCrew: false, out _)) return;
				allowPartialRepair = Rules.AllowPartialRebuild;
				break;
			case DestroyedDoor destroyedDoor:
				if (!update.TryRebuildDoor(destroyedDoor, out _)) return;
				allowPartialRepair = Rules.AllowPartialRebuild;
				break;
			case Part damagedPart:
				update.RepairPart(damagedPart);
				allowPartialRepair = Rules.AllowPartialRepair;
				break;
			default:
				// GetAllRepairableObjects adds only these three types.
				throw new Exception($"Unexpected ShipComponent type '{obj.GetType()}'.");
			}
			using ShipCost cost = update.GetTotalPhysicalCost(MPValueType.Confirmed);
			var constructionMode = ship.Sim.Mode.GetConstructionMode(ship);
			// An unaffordable cost goes ahead only as a partial build. That needs partial work
			// allowed, CrewResources mode, and at least one needed resource that has some usable
			// stock. For example, if the cost is 5 of A and 3 of B and the ship has 0 A and 1 B,
			// it proceeds.
			if (!cost.CanPlayerAfford(ship.Metadata.PlayerIndex, ship, MPValueType.Confirmed)) {
				if (!allowPartialRepair || constructionMode != ConstructionMode.CrewResources) return;
				bool anyValidResources = false;
				foreach (var (resourceID, count) in cost.Resources) {
					if (count <= 0) continue;
					if (ship.Resources.GetUsableConstructionResourceTotal(resourceID, true) <= 0) continue;
					anyValidResources = true;
					break;
				}
				if (!anyValidResources) return;
			}
			// In CrewResources mode the work is queued for crew, with partial construction allowed
			// as chosen above.
			if (constructionMode == ConstructionMode.CrewResources) {
				if (!update.CanQueuePhysical()) return;
				update.QueuePhysical(
					updateDestroyed: true,
					isRepair: true,
					allowPartialConstruction: allowPartialRepair);
			}
			else {
				// Reaching this branch means the cost was affordable, because the partial path
				// returns unless the mode is CrewResources.
				if (!update.CanApplyPhysical()) return;
				foreach (var tuple in cost.Resources) {
					ID<ResourceRules> resourceID = tuple.Key;
					int count = tuple.Value;
					if (count <= 0) continue;
					update.Ship.Resources.SpendConstructionResources(resourceID, count);
				}
				update.ApplyPhysical(
					destroyBlocking: false,
					builtByPlayer: ship.IsHumanPlayerShip,
					updateDestroyed: true);
			}
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SelfRepair")]
	[ReflectivePortableHashing(Explicit = true)]
	class AISelfRepairModuleRules : AIHoldPositionModuleRules {
		public AISelfRepairModuleRules() {
			// Self-repair holds the ship's facing by default.
			HoldRotation = true;
		}

		[Serialize]
		public int RepairChecksPerTick;
		[Serialize(Optional = true)]
		public bool AllowPartialRepair;
		[Serialize(Optional = true)]
		public bool AllowPartialRebuild;
		/// <summary>
		/// Both repair kinds are on unless the data turns them off.
		/// </summary>
		[Serialize(Optional = true)]
		public bool RepairDamaged = true;
		[Serialize(Optional = true)]
		public bool RebuildDestroyed = true;

		public override AIStrategyModule CreateModule(AIParameters parameters) {
			return new AISelfRepairModule(this);
		}
	}
}
