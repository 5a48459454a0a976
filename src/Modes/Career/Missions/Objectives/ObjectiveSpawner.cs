using Garvetix.Generators.Simulation;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.Missions.Objectives
{
	/// <summary>
	/// Rules that create one objective of a mission from the objects a simulation generator
	/// spawned; the concrete spawner is chosen by the "Type" field in data.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	[SerialBaseType(TypeFieldName = "Type", ValueFieldName = "")]
	internal abstract class ObjectiveSpawner
	{
		/// <summary>
		/// Creates the objective for the mission. Returns null when the spawned objects hold
		/// nothing for it; invalid then tells whether the whole mission must be dropped.
		/// </summary>
		public Objective CreateObjective(SimRoot sim, Mission mission, Rand rand, SpawnedObjectCollection objects, Vector2 loc,
			out bool invalid)
		{
			return CreateObjectiveImpl(sim, mission, rand, objects, loc, out invalid);
		}

		protected abstract Objective CreateObjectiveImpl(SimRoot sim, Mission mission, Rand rand,
			SpawnedObjectCollection objects, Vector2 loc, out bool invalid);
	}
}
