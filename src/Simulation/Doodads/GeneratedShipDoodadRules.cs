/*
 * Rules for a doodad that is a procedurally generated ship, built either by the generator or by
 * reading gzip-compressed saved ship data. CreateShip builds the ship and the static SpawnShip
 * places it. Synchronous spawning runs both in turn. Async spawning runs CreateShip on the game's
 * single-thread task queue and places the ship later in FinishAsyncSpawn. In developer mode, an
 * alt-click on the spawner button opens a generator editor at the mouse.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships;
using Garvetix.Modes.Creative.SelectionStates;
using Garvetix.Gui;
using Garvetix.Game.Gui;
using Garvetix.Generators.Ships;
using Garvetix.Generators.Ships.Editor;
using Garvetix.Input;
using Halfling;
using Halfling.ObjectBits;
using Halfling.Serialization;
using Halfling.Gui;
using Halfling.Serialization.Generic;
using Halfling.PortableHashing;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Performance;
using System.IO;
using System.Threading.Tasks;
using Garvetix.Generators.Simulation;

namespace Garvetix.Simulation.Doodads
{
	[ReflectiveSerialization(Explicit=true), ReflectivePortableHashing(Explicit=true)]
	[SerialDerivedType("GeneratedShip")]
	class GeneratedShipDoodadRules : DoodadRules
	{
		[Serialize(Optional=true), PortableHash]
		public int Allegiance;

		[Serialize, PortableHash]
		public ShipGenerator Generator;

		[GenericConstructor]
		public GeneratedShipDoodadRules(GenericSerialReader reader, ProgressTracker pt) : base(reader, pt) {}

		public override bool CanSpawnIntoStasis(DoodadParameters parameters) => true;

		public override bool SupportsAsyncSpawning => true;

		#region Overrides

		public override SimObject SpawnAt(
			SimRoot sim, Vector2 loc, Direction rot, Rand rand,
			DoodadParameters parameters, SpawnedObjectCollection spawnedObjects, byte[] savedData, bool loadInstantly,
			ObjectID id=default, float scaleFactor = 1f)
		{
			Ship ship = CreateShip(rand, id, savedData);

			SpawnShip(sim, ship, loc, rot);

			return ship;
		}

		public override object StartAsyncSpawn(
			SimRoot sim, Vector2 loc, Direction rot, Rand rand,
			DoodadParameters parameters, byte[] savedData, bool loadInstantly,
			ObjectID id=default, float scaleFactor = 1f)
		{
			// reseed the rng for threading
			rand = new FastRand(rand.UInt64());

			// The task captures a fresh FastRand seeded from one draw of the caller's rand, so it
			// does not share the caller's generator. The returned object is the task that
			// FinishAsyncSpawn casts back to Task<Ship>.
			return sim.Game.SingleThreadTaskQueue.Run(tq => CreateShip(rand, id, savedData));
		}

		public override SimObject FinishAsyncSpawn(object asyncSpawnObj, SimRoot sim, Vector2 loc, Direction rot, Rand rand, DoodadParameters parameters, bool loadInstantly, float scaleFactor = 1f)
		{
			// Result waits for the task if it has not finished yet, so this call can block the
			// calling thread until generation completes.
			Ship ship = ((Task<Ship>)asyncSpawnObj).Result;

			SpawnShip(sim, ship, loc, rot);

			return ship;
		}

		public override ISelectionState CreateSpawnerSelectionState(GameRoot game) =>
			new PlaceGeneratedShipState(game, Generator, DescriptionKey)
			{
				Allegiance=Allegiance
			};

		public override void ConfigureAltClick(GameRoot game, SelectableButton btn)
		{
			if(GameApp.IsDeveloperMode)
			{
				btn.ConfigureAltClick(Inputs.General.UIAltClick, (a,b) =>
				{
					// open generator editor
					ShipGeneratorEditor sge = new ShipGeneratorEditor(game, Generator, DescriptionKey);
					sge.Location = game.Gui.UIMouseLocation;
					game.Gui.RootWidget.AddChild(sge);
					btn.IsSelected = true;
				}, WidgetRules.Instance.RightClickCursor, false);
			}
		}

		#endregion

		private Ship CreateShip(Rand rand, ObjectID id, byte[] savedData)
		{
			Ship ship;

			// create ship from save data instead
			if(savedData != null)
			{
				// Saved data takes precedence: on this path the generator, allegiance and passed
				// id are not applied to the loaded ship.
				using(MemoryStream ms = new MemoryStream(savedData))
				using(MemoryStream stream = ms.DecompressGzip())
				{
					OBNode root = new OBNode(stream);

					ship = App.ObjectBitsSerializer.Read<Ship>(root);
				}
			}

			// otherwise generate it
			else
			{
				// A missing description key gives an empty ship name.
				string name = DescriptionKey?.Text ?? "";

				ship = new Ship(Generator.ShipRules, name, Allegiance, id: id);

				// Resets the ship's own generator to seed 0, so it starts from the same state on
				// every generation regardless of the passed rand.
				ship.Rand.Reseed(0);

				Generator.GenerateShipInstantly(ship, rand, true, true, false);

				ship.Metadata.PlayerIndex = Allegiance;
			}

			return ship;
		}

		private static void SpawnShip(SimRoot sim, Ship ship, Vector2 loc, Direction rot)
		{
			ship.WorldRotation = rot;
			// The requested location is adjusted through GetSpawnLocation using the ship's
			// bounding radius and the sim's rand, so the final centre can differ from loc.
			ship.WorldCenter = Generators.Simulation.ShipSpawner.GetSpawnLocation(sim, loc, ship.WorldBoundingRadius, sim.Rand);

			sim.Ships.Add(ship);
		}
	}
}
