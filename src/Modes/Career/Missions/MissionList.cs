using System;
using System.Collections;
using System.Collections.Generic;
using Garvetix.GalaxyMap;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Simulation.Doodads;
using Garvetix.Simulation.Stasis;
using Halfling.Serialization.Generic;

namespace Garvetix.Modes.Career.Missions
{
	/// <summary>
	/// A list of missions, such as the player's accepted ones or those a ship offers, in the order
	/// they were added.
	/// </summary>
	internal class MissionList : IEnumerable<Mission>
	{
		readonly List<Mission> _missions = new List<Mission>();

		public int Count => _missions.Count;

		public Mission this[int index] => _missions[index];

		public event EventHandler<Mission> MissionAdded;

		public event EventHandler<Mission> MissionRemoved;

		public void AddMission(Mission mission)
		{
			if (mission == null)
				throw new ArgumentNullException(nameof(mission));
			_missions.Add(mission);
			MissionAdded?.Invoke(this, mission);
		}

		public bool RemoveMission(Mission mission)
		{
			if (!_missions.Remove(mission))
				return false;
			MissionRemoved?.Invoke(this, mission);
			return true;
		}

		public bool Contains(Mission mission) => _missions.Contains(mission);

		public void GetIntegrityHash(IntegrityHash iHash)
		{
			_missions.Count.GetIntegrityHash(iHash);
			foreach (Mission mission in _missions)
				mission.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// A missing list reads as empty.
		/// </summary>
		public void ReadFrom(GenericSerialReader reader)
		{
			if (reader.HasValueAt("Missions"))
			{
				foreach (Mission mission in reader.ReadFromPath<List<Mission>>("Missions"))
					AddMission(mission);
			}
		}

		public void WriteTo(GenericSerialWriter writer)
		{
			writer.WriteToPath("Missions", _missions);
		}

		/// <summary>
		/// The first mission with an unfinished objective at the node.
		/// </summary>
		public MissionAssociation GetMissionAssociation(MapNode node, out Mission mission)
		{
			foreach (Mission m in _missions)
			{
				foreach (var objective in m.Objectives)
				{
					if (objective.Completion != CompletionState.Completed && objective.IsMapNodeAssociated(node))
					{
						mission = m;
						return MissionAssociation.Objective;
					}
				}
			}

			mission = null;
			return MissionAssociation.None;
		}

		public MissionAssociation GetMissionAssociation(Ship ship, out Mission mission)
		{
			return GetMissionAssociation((MetaShip)ship, out mission);
		}

		public MissionAssociation GetMissionAssociation(StasisSpawner spawner, out Mission mission)
		{
			return GetMissionAssociation((MetaShip)spawner, out mission);
		}

		public MissionAssociation GetMissionAssociation(POIDoodad poi, out Mission mission)
		{
			foreach (Mission m in _missions)
			{
				foreach (var objective in m.Objectives)
				{
					if (objective.IsPOIAssociated(poi))
					{
						mission = m;
						return MissionAssociation.Objective;
					}
				}
			}

			mission = null;
			return MissionAssociation.None;
		}

		/// <summary>
		/// A ship is an objective of a mission when one of its objectives names it, and a provider
		/// when it gave one of the missions.
		/// </summary>
		MissionAssociation GetMissionAssociation(MetaShip ship, out Mission mission)
		{
			foreach (Mission m in _missions)
			{
				foreach (var objective in m.Objectives)
				{
					if (objective.IsShipAssociated(ship))
					{
						mission = m;
						return MissionAssociation.Objective;
					}
				}
			}

			foreach (Mission m in _missions)
			{
				if (m.ProviderID == ship.UniqueID && m.Completion == CompletionState.InProgress)
				{
					mission = m;
					return MissionAssociation.Provider;
				}
			}

			mission = null;
			return MissionAssociation.None;
		}

		public IEnumerator<Mission> GetEnumerator() => _missions.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
