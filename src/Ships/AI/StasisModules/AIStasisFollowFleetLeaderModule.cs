/*
 * Makes a ship in stasis follow its fleet leader. Each Update moves the spawner towards the
 * leader's current position at the stasis speed. The leader is looked up first among live ships,
 * then among stasis spawners. Update returns false when no leader ID is set or neither lookup
 * finds it.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Garvetix.Simulation.Stasis;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;
using System.Collections.Generic;


namespace Garvetix.Ships.AI.StasisModules {
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "FollowFleetLeader")]
	[ReflectivePortableHashing(Explicit = true)]
	class AIStasisFollowFleetLeaderModuleRules : AIStasisModuleRules {
		[Serialize]
		[PortableHash]
		public float DefaultStasisSpeed;

		[Serialize(Optional = true)]
		[PortableHash]
		public HashSet<ID<IAvoidableDoodad>> AvoidableDoodadTags;

		[Serialize(Optional = true)]
		[PortableHash]
		public float AvoidableDoodadBuffer;

		public override AIStasisModule CreateModule(AIParameters parameters) {
			return new AIStasisFollowFleetLeaderModule(this);
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	class AIStasisFollowFleetLeaderModule : AIStasisModule {
		public new AIStasisFollowFleetLeaderModuleRules Rules { get; }

		public AIStasisFollowFleetLeaderModule(AIStasisFollowFleetLeaderModuleRules rules) {
			if (rules == null) throw new ArgumentNullException("rules");
			this.Rules = rules;
		}

		/// <summary>
		/// Persists avoidance progress across ticks. It is not serialized.
		/// </summary>
		StasisSpawner.DestAvoidanceState _avoidState;

		public override bool Update(Garvetix.Simulation.SimRoot sim, Garvetix.Simulation.Stasis.StasisSpawner spawner, AIParameters parameters) {
			// A null `parameters` also ends the update here, so the null-conditional is not needed
			// later on.
			if (parameters?.FleetLeader is not ObjectID leaderID) return false;
			Vector2? _GetLeaderLoc() {
				// A live leader is checked first, using its deterministic world center.
				if (sim.Ships[leaderID] is Ship ship) {
					return ship.DetWorldCenter;
				}
				else if (sim.Stasis[leaderID] is StasisSpawner leaderSpawner) {
					return leaderSpawner.Location;
				}
				return null;
			}
			if (_GetLeaderLoc() is Vector2 leaderLoc) {
				float stasisSpeed = parameters.StasisSpeed ?? Rules.DefaultStasisSpeed;
				// The arrival result is ignored, because following has no end state. The spawner
				// keeps chasing each tick.
				spawner.MoveTowards(leaderLoc, stasisSpeed, sim, Rules.AvoidableDoodadTags, ref _avoidState, Rules.AvoidableDoodadBuffer);
				return true;
			}
			return false;
		}
	}
}
