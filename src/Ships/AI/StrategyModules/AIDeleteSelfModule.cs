/*
 * Has the ship delete itself. Each update queues a deterministic action, keyed by the ship's
 * UniqueID, that removes the ship from its sim's ship list. The removal happens when the queue
 * runs, not inside Update. The "DeleteSelf" rules carry no fields.
 */
using Halfling.Serialization;
using Halfling.PortableHashing;

namespace Garvetix.Ships.AI.StrategyModules
{
    [ReflectiveSerialization( Explicit = true )]
    class AIDeleteSelfModule : AIStrategyModule
    {
        public override bool Update( Ship ship, ShipAI ai )
        {
            ship.Sim.EnqueueDeterministic(
                ship.UniqueID,
                ()=> ship.Sim?.Ships.Remove( ship )
            );

            return true;
        }

        public override AIStrategyModule Clone( AIParameters parameters )
        {
            return new AIDeleteSelfModule();
        }
    }

    [ReflectiveSerialization( Explicit = true )]
    [SerialDerivedType( TypeName = "DeleteSelf" )]
    [ReflectivePortableHashing( Explicit = true )]
    class AIDeleteSelfModuleRules : AIStrategyModuleRules
    {
        public override AIStrategyModule CreateModule( AIParameters parameters )
        {
            return new AIDeleteSelfModule();
        }
    }
}
