using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career.Missions;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.AI
{
	/// <summary>
	/// Comms of a ship that offers missions: it answers calls from ships that are not its enemies
	/// while it has missions to give, and drops missions that can no longer be done.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class AIMissionProviderModule : AICommsModule
	{
		public MissionList Missions { get; } = new MissionList();

		public override AICommsModule Clone(AIParameters parameters)
		{
			return new AIMissionProviderModule();
		}

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			Missions.GetIntegrityHash(iHash);
		}

		public override bool? WillProvideMissions(Ship caller, Ship callee) => Missions.Count > 0;

		public override MissionList GetProvidedMissions(Ship caller, Ship callee) => Missions;

		public override void Update(Ship ship, ShipAI ai)
		{
			using (var expired = TempList<Mission>.Alloc())
			{
				foreach (Mission mission in Missions)
				{
					if (mission.CheckExpired())
						expired.Add(mission);
				}
				foreach (Mission mission in expired)
					Missions.RemoveMission(mission);
			}
		}

		public override void WriteTo(GenericSerialWriter writer)
		{
			base.WriteTo(writer);
			Missions.WriteTo(writer);
		}

		public override void ReadFrom(GenericSerialReader reader)
		{
			base.ReadFrom(reader);
			Missions.ReadFrom(reader);
		}
	}

	/// <summary>
	/// Rules that give a ship the mission-provider comms module.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	[SerialDerivedType(TypeName = "MissionProvider")]
	internal class AIMissionProviderModuleRules : AICommsModuleRules
	{
		public override AICommsModule CreateModule(AIParameters parameters)
		{
			return new AIMissionProviderModule();
		}
	}
}
