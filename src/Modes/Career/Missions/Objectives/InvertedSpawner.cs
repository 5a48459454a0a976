/*
 * Spawner variant serialized as ProtectShips, differing only in that Inverted returns true, so the
 * objectives it builds start Completed and fail when too few targets survive.
 */
using Garvetix.Generators.Simulation;
using Garvetix.Simulation;
using Garvetix.Ships;
using Garvetix.Data;
using Halfling;
using Halfling.Serialization;
using Halfling.Gui.Components.Text;
using Halfling.PortableHashing;

namespace Garvetix.Modes.Career.Missions.Objectives
{ 
	partial class DestroyShipsObjective
	{
		[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "ProtectShips")]
		[TrackMultipleReferences]
		[ReflectivePortableHashing(Explicit = true)]
		public class InvertedSpawner : Spawner
		{
			protected override bool Inverted()
			{
				return true;
			}
		}
	}
}
