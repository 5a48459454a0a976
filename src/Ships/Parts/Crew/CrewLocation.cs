/*
 * Defines a part component that marks a crew location, with rules that add only an EnforceRotation
 * flag. The flag is true when the data omits it. The component just keeps its rules.
 */
using Garvetix.Data;
using Garvetix.Crew;
using Halfling.Serialization;
using Halfling.PortableHashing;
using Garvetix.Ships.Buffs;
using Garvetix.Game.Multiplayer;


namespace Garvetix.Ships.Parts.Crew {
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "CrewLocation")]
	[ReflectivePortableHashing(Explicit = true)]
	class CrewLocationRules : ChainablePartComponentRules {
		[Serialize(Optional = true, DefaultValue = true)]
		[PortableHash]
		public bool EnforceRotation;
		
		public override PartComponent CreateComponent() {
			return new CrewLocation(this);
		}
	}
	
	class CrewLocation : ChainablePartComponent {
		public CrewLocationRules Rules {
			get;
		}
		
		public CrewLocation(CrewLocationRules rules) : base(rules) {
			this.Rules = rules;
		}
	}
}
