/*
 * Serializable, hash-stable rules for the halt module, stored under the type name "HaltForComms";
 * CreateModule builds a module over this instance.
 */
using Garvetix.Ships.AI;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.TradeRoutes;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "HaltForComms")]
[ReflectivePortableHashing(Explicit = true)]
internal class AIHaltForCommsModuleRules : AIStrategyModuleRules
{
	[Serialize]
	[PortableHash]
	public bool HaltForTrade;

	public override AIStrategyModule CreateModule(AIParameters parameters)
	{
		return new AIHaltForCommsModule(this);
	}
}
