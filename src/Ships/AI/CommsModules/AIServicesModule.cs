using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.AI.CommsModules
{
	/// <summary>
	/// Comms of a ship that serves callers who are not its enemies: it trades, hires out crew or
	/// sells techs, as its rules say, and answers calls for those.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class AIServicesModule : AICommsModule
	{
		public AIServicesModuleRules Rules { get; }

		public AIServicesModule(AIServicesModuleRules rules)
		{
			Rules = rules;
		}

		public override AICommsModule Clone(AIParameters parameters)
		{
			return new AIServicesModule(Rules);
		}

		public override bool? WillTrade(Ship caller, Ship callee) => Rules.Trade ? true : null;

		public override bool? WillProvideCrew(Ship caller, Ship callee) => Rules.Crew ? true : null;

		public override bool? WillProvideTechs(Ship caller, Ship callee) => Rules.Techs ? true : null;
	}

	/// <summary>
	/// Rules that give a ship the services comms module, with the services it offers.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	[SerialDerivedType(TypeName = "Services")]
	internal class AIServicesModuleRules : AICommsModuleRules
	{
		[Serialize(Optional = true), PortableHash] public bool Trade;

		[Serialize(Optional = true), PortableHash] public bool Crew;

		[Serialize(Optional = true), PortableHash] public bool Techs;

		public override AICommsModule CreateModule(AIParameters parameters)
		{
			return new AIServicesModule(this);
		}
	}
}
