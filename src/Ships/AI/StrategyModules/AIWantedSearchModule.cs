/*
 * In career mode, moves a ship to random points within the closest wanted search area for its
 * player. A new move is enqueued only when the current confirmed command is not already an
 * unfinished move inside that area. When the chosen point lies inside the ship's sight circle, the
 * wanted system switches that player to searching at that point. Update returns false outside
 * career mode or when no search area exists.
 */
using Garvetix.Modes;
using Garvetix.Modes.Career;
using Garvetix.Simulation;
using Garvetix.Ships.Commands;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;


namespace Garvetix.Ships.AI.StrategyModules {
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "WantedSearch")]
	[ReflectivePortableHashing(Explicit = true)]
	class AIWantedSearchModuleRules : AIStrategyModuleRules {
		[Serialize(Optional = true)]
		[PortableHash]
		public System.Collections.Generic.HashSet<Garvetix.Data.ID<Garvetix.Simulation.Doodads.IAvoidableDoodad>> AvoidableDoodadTags;
		[Serialize(Optional = true)]
		[PortableHash]
		public float AvoidableDoodadBuffer = 0f;

		public override AIStrategyModule CreateModule(AIParameters parameters) {
			return new AIWantedSearchModule(this);
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	class AIWantedSearchModule : AIStrategyModule {
		public new AIWantedSearchModuleRules Rules { get; }

		public AIWantedSearchModule(AIWantedSearchModuleRules rules) {
			if (rules == null) throw new ArgumentNullException("rules");
			this.Rules = rules;
		}

		public override bool Update(Ship ship, ShipAI ai) {
			if (ship.Sim.Mode is not CareerSimModeManager careerSim) return false;
			// Returns null when the player has no search area, which ends the update with false.
			Circle? searchArea = careerSim.Wanted.GetClosestWantedSearchArea(ship.Metadata.PlayerIndex, ship.DetWorldCenter);
			if (searchArea == null) return false;
			if (!_HasValidSearchCommand()) {
				// Move to a random point within the search area.
				Vector2 dest = ship.Rand.PointInside(searchArea.Value);
				// Clamping may shift the point, and the checks below use the shifted point.
				ship.Sim.Mode.ClampAIDestination(ship, ref dest);
				// A point near an avoidable doodad enqueues nothing, so the next Update picks
				// another. The sight check below still runs either way.
				if (
					!ship.Sim.Doodads.ShouldAvoidLocation(dest, Rules.AvoidableDoodadTags, Rules.AvoidableDoodadBuffer)
				) {
					ship.Commands.EnqueueCommand(new MoveCommand(
						ship, ship.Commands.AllocGlobalCommandID(),
						dest, default, true, false, false, false));
				}
				// If the destination is within sight, switch to searching mode.
				if (ship.Sensors.DetWorldSightCircle.Contains(ref dest)) {
					careerSim.Wanted.SwitchToSearching(ship.Metadata.PlayerIndex, dest);
				}
			}
			return true;

			// A move whose target is outside the current area, or which is already satisfied,
			// counts as invalid. That prompts a fresh point.
			bool _HasValidSearchCommand() {
				if (
					ship.Commands.CurConfirmedCommand is MoveCommand moveCommand &&
					moveCommand.Location is Vector2 moveDest &&
					searchArea.Value.Contains(ref moveDest)
				) {
					return !moveCommand.IsSatisfied();
				}
				return false;
			}
		}


		public override AIStrategyModule Clone(AIParameters parameters) {
			// The clone keeps only Rules, because this module holds no other state.
			return new AIWantedSearchModule(Rules);
		}
	}
}
