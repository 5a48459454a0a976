/*
 * Rules for a landmark ship that links the current map node to one of its connections. The
 * connection is chosen by how closely its bearing from the current node matches the direction of
 * the spawn location taken as a vector. GetConnectionNode makes that choice for both the stasis
 * path and the live-ship path, and each falls back to plain landmark behaviour when it finds no
 * connection. SpawnShip then turns the ship toward the gate's destination.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.GalaxyMap;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Special;
using Garvetix.Simulation.Stasis;
using Garvetix.Modes.Creative.SelectionStates;
using Halfling.Gui;
using Halfling.Serialization.Generic;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Geometry;
using Halfling.Scene2D;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Simulation.Doodads
{
	[ReflectiveSerialization(Explicit=true), ReflectivePortableHashing(Explicit=true)]
	[SerialDerivedType("FtlGate")]
	class FtlGateDoodadRules : LandmarkDoodadRules
	{
		[Serialize(Optional=true)]
		public Vector2? JumpEffectsSource = null;

		[GenericConstructor]
		public FtlGateDoodadRules(GenericSerialReader reader, ProgressTracker pt) : base(reader, pt) {}

		#region Overrides

		public override IEnumerable<SceneComponent> 
		CreateStasisSpawnerComponents(SimRoot sim, StasisDoodadSpawner spawner, DoodadParameters parameters)
		{
			// Null when no connection was found, for example when the current node has no
			// connections; the base landmark components are produced instead.
			MapNode node = GetConnectionNode(sim, spawner.Location);

			if(node != null)
				yield return new StasisFtlGate(spawner, IsFtlPoint, node)
				{
					IsDiscovered = ((LandmarkDoodadRules.Parameters)parameters)?.HideUntilDiscovered != true
				};
			else
			{
				foreach(SceneComponent comp in base.CreateStasisSpawnerComponents(sim, spawner, parameters))
					yield return comp;
			}
		}

		public override ISelectionState CreateSpawnerSelectionState(GameRoot game) =>
			new PlaceFtlGateState(this, game, Ship, DescriptionKey) { Allegiance=this.Allegiance };

		protected override Landmark CreateLandmarkComponent(SimRoot sim, Ship ship, DoodadParameters parameters)
		{
			MapNode node = GetConnectionNode(sim, ship.WorldCenter);

			if(node != null)
				return new FtlGate(node, JumpEffectsSource, ID);
			return base.CreateLandmarkComponent(sim, ship, parameters);
		}

		protected override void SpawnShip(SimRoot sim, Ship ship, Vector2 loc, Direction rot)
		{
			FtlGate fg = ship.SpecialComponents.OfType<FtlGate>().FirstOrDefault();

			// ftl gates should face towards the point they go to
			if(fg != null)
			{
				MapNode dest = sim.Game.Map.Nodes[fg.DestinationID];
				// Subtracting the ship's flight direction makes its flight direction, rather than
				// its raw rotation, point along the map bearing from the current node to the
				// destination.
				rot = sim.MapNode.Location.DirectionTo(dest.Location) - (Angle)ship.FlightDirection;
			}

			base.SpawnShip(sim, ship, loc, rot);
		}
		#endregion

		private static MapNode GetConnectionNode(SimRoot sim, Vector2 loc)
		{
			MapNode node = null;
			// Starts at a full turn so any real angular distance below it is taken; because the
			// compare is strict, a tie keeps the earlier connection.
			Angle best = Angle.ThreeSixty;
			MapNode current = sim.MapNode;

			// find the closest connection
			foreach(MapNode node2 in current.Connections)
			{
				Angle d = loc.Direction.AngularDistanceTo(
					current.Location.DirectionTo(node2.Location)
				);

				if(d < best)
				{
					node = node2;
					best = d;
				}
			}

			return node;
		}
	}
}
