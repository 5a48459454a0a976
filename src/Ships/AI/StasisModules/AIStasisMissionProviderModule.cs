/*
 * Keeps a ship's missions while it is in stasis. On entering, every mission from each
 * AIMissionProviderModule among the ship's comms modules moves into this module's list. On
 * leaving, the missions move back. While in stasis, Update drops expired missions at randomized
 * intervals. The list is included in the integrity hash and is read and written after the base
 * data.
 */
using Garvetix.Modes.Career.Missions;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Linq;
using Garvetix.Ships.Commands;
using Garvetix.Game.Multiplayer;
using Halfling.Timing;
using Halfling.PortableHashing;


namespace Garvetix.Ships.AI.StasisModules {
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "MissionProvider")]
	[ReflectivePortableHashing(Explicit = true)]
	class AIStasisMissionProviderModuleRules : AIStasisModuleRules {
		public override AIStasisModule CreateModule(AIParameters parameters) {
			return new AIStasisMissionProviderModule();
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	class AIStasisMissionProviderModule : AIStasisModule {
		public MissionList Missions { get; } = new MissionList();
		/// <summary>
		/// Has no Serialize attribute. It starts at its default value, so the first Update runs a
		/// check.
		/// </summary>
		Time _nextExpireCheckTime;

		public override void GetIntegrityHash(IntegrityHash iHash) {
			Missions.GetIntegrityHash(iHash);
		}

		public override bool OnEnteringStasis(Ship ship, StasisSpawner spawner, bool alreadyActioned) {
			if (ship.AI != null) {
				foreach (var missionProvider in ship.AI.CommsModules.OfType<AIMissionProviderModule>()) {
					// Taking First() and removing it until the list is empty avoids changing a
					// list while enumerating it.
					while (missionProvider.Missions.Count > 0) {
						Mission mission = missionProvider.Missions.First();
						missionProvider.Missions.RemoveMission(mission);
						Missions.AddMission(mission);
					}
				}
			}
			return false;
		}

		public override bool OnLeavingStasis(Ship ship, StasisSpawner spawner, bool alreadyActioned) {
			if (ship.AI != null) {
				// The first provider module found drains the whole list. Any later provider
				// modules receive nothing.
				foreach (var missionProvider in ship.AI.CommsModules.OfType<AIMissionProviderModule>()) {
					while (Missions.Count > 0) {
						Mission mission = Missions.First();
						Missions.RemoveMission(mission);
						missionProvider.Missions.AddMission(mission);
					}
				}
			}
			return false;
		}

		public override bool Update(SimRoot sim, StasisSpawner spawner, AIParameters parameters) {
			if (sim.LogicalTime >= _nextExpireCheckTime) {
				// Expired missions are collected first and removed afterwards, so Missions is not
				// modified during its own foreach.
				using (var expired = TempList<Mission>.Alloc()) {
					foreach (var mission in Missions) {
						if (mission.CheckExpired()) expired.Add(mission);
					}
					foreach (var mission in expired) Missions.RemoveMission(mission);
					// The next check is scheduled a random 10 to 15 time units ahead.
					_nextExpireCheckTime = sim.LogicalTime + sim.Rand.Time(10f, 15f);
				}
			}
			return false;
		}

		public override void ReadFrom(GenericSerialReader reader) {
			base.ReadFrom(reader);
			// Reads must follow the same order as WriteTo: base data first, then missions.
			Missions.ReadFrom(reader);
		}

		public override void WriteTo(GenericSerialWriter writer) {
			base.WriteTo(writer);
			Missions.WriteTo(writer);
		}
	}
}
