using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling.Serialization;
using Garvetix.Ships.Commands;
using Halfling.PortableHashing;


namespace Garvetix.Ships.AI.StasisModules {
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "DeleteSelf")]
	[ReflectivePortableHashing(Explicit = true)]
	class AIStasisDeleteSelfModuleRules : AIStasisModuleRules {
		public override AIStasisModule CreateModule(AIParameters parameters) {
			return new AIStasisDeleteSelfModule();
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	class AIStasisDeleteSelfModule : AIStasisModule {
		public override bool Update(SimRoot sim, StasisSpawner spawner, AIParameters parameters) {
			// NOTE: The spawner removal must be deterministic to make sure it takes place
			// in the same PartialSim as the already-deterministic ship remove command that
			// happens before.
			sim.EnqueueDeterministic(spawner.ReservedObjectID, () => {
				sim.Stasis.RemoveStasisSpawner(spawner);
			});
			// Returns true right after scheduling; the removal itself runs later through the
			// deterministic queue.
			return true;
		}
	}
}
