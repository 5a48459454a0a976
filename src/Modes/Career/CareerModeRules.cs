using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Localization;
using Garvetix.Modes.Career.Comms;
using Garvetix.Modes.Career.Missions;
using Garvetix.Modes.Career.TechTree;
using Garvetix.Modes.Career.TradeRoutes;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.Doodads;
using Garvetix.Simulation.Stasis;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Modes.Career
{
	/// <summary>
	/// Rules of the career mode, read from data: starter ships, techs, fame and reputation titles,
	/// exploration, wanted status, trade routes and the career GUI. The tech lookups are built
	/// from Techs when the rules are read.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	class CareerModeRules
	{
		[Serialize] public StarterShipRules[] StarterShips;

		[Serialize, PortableHash] public int StartingMoney;

		[Serialize, PortableHash] public TechRules[] Techs;

		/// <summary>
		/// Fame titles in rising order; the player holds the last one whose MinFame is reached.
		/// </summary>
		[Serialize, PortableHash] public FameTitleRules[] FameTitles;

		/// <summary>
		/// Reputation titles in rising order; a faction gives the last one whose MinReputation the
		/// player's reputation with it reaches.
		/// </summary>
		[Serialize, PortableHash] public ReputationTitleRules[] ReputationTitles;

		[Serialize, PortableHash] public int StartingReputation;

		[Serialize, PortableHash] public ExplorationRules Exploration;

		[Serialize, PortableHash] public WantedRules Wanted;

		[Serialize, PortableHash] public TradeRoutesRules TradeRoutes;

		[Serialize, PortableHash] public MissionMetatype[] MissionMetatypes;

		[Serialize, PortableHash] public MissionCategory[] MissionCategories;

		/// <summary>
		/// The missions stations offer to visit the nodes next to theirs.
		/// </summary>
		[Serialize, PortableHash] public SystemVisitMissionsRules SystemVisitMissions;

		/// <summary>
		/// The missions stations offer to deliver them resources they trade.
		/// </summary>
		[Serialize, PortableHash] public ResourceDeliveryMissionRules ResourceDeliveryMissions;

		/// <summary>
		/// Ships with any of these tags keep AI ships at AIStationAvoidanceDistance.
		/// </summary>
		[Serialize, PortableHash] public HashSet<ID<IAvoidableDoodad>> AIStationAvoidanceTags;

		[Serialize, PortableHash] public float AIStationAvoidanceDistance;

		[Serialize, PortableHash] public float StationOperationalEnemyCheckDistance;

		/// <summary>
		/// Fills the simulation of a node when it is first made: its spawn point, gates, stations
		/// and ships.
		/// </summary>
		[Serialize, PortableHash] public Generators.Simulation.SimulationGenerator SimGenerator;

		/// <summary>
		/// Map size choices of a new career; inits store the index of the choice.
		/// </summary>
		[Serialize, PortableHash] public Generators.Simulation.MapSize[] MapSizes;

		/// <summary>
		/// Difficulty choices; inits store the index of the choice, and a negative index takes
		/// the middle one.
		/// </summary>
		[Serialize, PortableHash] public float[] CombatDifficulties;

		[Serialize, PortableHash] public float[] EconDifficulties;

		[Serialize, PortableHash] public float[] CrewScarcities;

		/// <summary>
		/// Price of hiring one crew member from a ship that offers crew.
		/// </summary>
		[Serialize, PortableHash] public int CrewHireCost;

		[Serialize] public CareerGuiRules Gui;

		public Dictionary<ID<TechRules>, TechRules> TechsByID { get; } = new();

		public Dictionary<ID<PartRules>, TechRules> TechsByPart { get; } = new();

		public Dictionary<ID<DoorRules>, TechRules> TechsByDoor { get; } = new();

		/// <summary>
		/// For each tech, the techs that are upgrades of it.
		/// </summary>
		public Dictionary<ID<TechRules>, List<TechRules>> TechUpgrades { get; } = new();

		[GenericConstructor]
		CareerModeRules(GenericSerialReader reader, ProgressTracker pt)
		{
			reader.ReflectiveRead(this, false, pt);

			foreach (TechRules tech in Techs)
			{
				TechsByID.Add(tech.ID, tech);
				if (tech.PartsUnlocked is not null)
					foreach (var part in tech.PartsUnlocked)
						TechsByPart[part] = tech;
				if (tech.DoorsUnlocked is not null)
					foreach (var door in tech.DoorsUnlocked)
						TechsByDoor[door] = tech;
				if (tech.UpgradedFrom is not null)
				{
					foreach (var from in tech.UpgradedFrom)
					{
						if (!TechUpgrades.TryGetValue(from, out var upgrades))
							TechUpgrades.Add(from, upgrades = new List<TechRules>());
						upgrades.Add(tech);
					}
				}
			}
		}

		/// <summary>
		/// The cost of the techs a ship needs for its parts and doors, each tech counted once.
		/// </summary>
		public int GetTotalTechsCost(Ship ship)
		{
			var techs = new HashSet<TechRules>();
			foreach (Part part in ship.Parts)
			{
				if (TechsByPart.TryGetValue(part.Rules.ID, out var tech))
					techs.Add(tech);
			}
			foreach (var door in ship.Doors)
			{
				if (TechsByDoor.TryGetValue(door.Rules.ID, out var tech))
					techs.Add(tech);
			}

			return techs.Sum(t => t.Cost);
		}

		[ReflectiveSerialization(Explicit = true)]
		public class StarterShipRules
		{
			[Serialize] public ShipFile Ship;
		}

		[ReflectiveSerialization(Explicit = true)]
		[ReflectivePortableHashing(Explicit = true)]
		public class FameTitleRules
		{
			[Serialize] public KeyString NameKey;
			[Serialize, PortableHash] public int MinFame;
			/// <summary>
			/// Tier of the police ships sent after a wanted player holding this title.
			/// </summary>
			[Serialize, PortableHash] public Halfling.Range<int> WantedPoliceTier;
		}

		[ReflectiveSerialization(Explicit = true)]
		[ReflectivePortableHashing(Explicit = true)]
		public class ExplorationRules
		{
			[Serialize, PortableHash] public float UnexploredRadius;
			[Serialize, PortableHash] public float SectorSize;
			[Serialize] public float BreadcrumbPointDistance;
			[Serialize] public int BreadcrumbPoints;
			[Serialize] public IMaterial UnexploredMaterial;
			[Serialize] public Color BreadcrumbTrailBeginColor;
			[Serialize] public Color BreadcrumbTrailEndColor;
		}

		[ReflectiveSerialization(Explicit = true)]
		[ReflectivePortableHashing(Explicit = true)]
		public class WantedRules
		{
			[Serialize, PortableHash] public Time SearchingExpireTime;
			[Serialize, PortableHash] public float AggroRadius;
			[Serialize, PortableHash] public float SearchRadius;
			[Serialize, PortableHash] public HashSet<ID<BuiltinShipTag>> PoliceShipTags;
			[Serialize, PortableHash] public ID<ShipAIRules> PoliceAIType;
			[Serialize] public Time MultiThreadedPoliceSpawnDelay;
		}

		[ReflectiveSerialization(Explicit = true)]
		public class CareerGuiRules
		{
			[Serialize] public CommsGuiRules Comms;
			[Serialize] public MissionsGuiRules Missions;
			/// <summary>
			/// Highest fleet value of each ship tier, from tier 1 up.
			/// </summary>
			[Serialize] public int[] TierValueMaximums;
			[Serialize] public int TierValueCombineOverhead;
			/// <summary>
			/// Colours of the ship tiers, from tier 1 up.
			/// </summary>
			[Serialize] public Color[] TierColors;
		}
	}
}
