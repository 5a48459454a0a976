/*
 * Rules for ships spawned as landmarks. Each live spawned ship gets a Landmark special component,
 * while in stasis a StasisLandmark stands in for it. On both paths the discovered flag comes from
 * the optional HideUntilDiscovered parameter. Derived rules change the component by overriding
 * CreateLandmarkComponent, which ConfigureSpawnedShip calls after the base configuration.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships;
using Garvetix.Ships.Special;
using Garvetix.Simulation.Stasis;
using Garvetix.Gui;
using Garvetix.Game.Gui;
using Garvetix.Modes.Creative.SelectionStates;
using Halfling.Serialization.Generic;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Scene2D;
using System.Collections.Generic;

namespace Garvetix.Simulation.Doodads
{
	[ReflectiveSerialization(Explicit=true), ReflectivePortableHashing(Explicit=true)]
	[SerialDerivedType("Landmark")]
	class LandmarkDoodadRules : ShipDoodadRules
	{
		[ReflectiveSerialization(Explicit=true), ReflectivePortableHashing(Explicit=true)]
		[SerialDerivedType("Landmark")]
		public new class Parameters : ShipDoodadRules.Parameters
		{
			[Serialize(Optional=true), PortableHash]
			public bool HideUntilDiscovered = false;
		}

		[Serialize(Optional=true), PortableHash]
		public bool IsFtlPoint = false;

		[GenericConstructor]
		public LandmarkDoodadRules(GenericSerialReader reader, ProgressTracker pt) : base(reader, pt) {}

		#region Overrides

		public override DoodadParameters ReadParameters(GenericSerialReader reader) =>
			reader.Read<Parameters>();

		public override IEnumerable<SceneComponent> 
		CreateStasisSpawnerComponents(SimRoot sim, StasisDoodadSpawner spawner, DoodadParameters parameters)
		{
			// Null parameters make the ?. yield null, which is not true, so the landmark starts
			// discovered unless HideUntilDiscovered is set. A non-null parameters object of
			// another type makes the cast throw.
			yield return new StasisLandmark(spawner, DescriptionKey, null, IsFtlPoint)
			{
				IsDiscovered = ((LandmarkDoodadRules.Parameters)parameters)?.HideUntilDiscovered != true
			};
		}

		public override ISelectionState CreateSpawnerSelectionState(GameRoot game) =>
			new PlaceSpecialShipState(game, Ship, DescriptionKey, list=>
				list.Add(new Landmark(ID))
			)
			{
				Allegiance=this.Allegiance
			};

		protected override void ConfigureSpawnedShip(SimRoot sim, Ship ship, Rand rand, DoodadParameters parameters)
		{
			base.ConfigureSpawnedShip(sim, ship, rand, parameters);

			// Runs after the base configuration, so the override sees the ship as ShipDoodadRules
			// configured it. The discovered flag set next replaces whatever the created component
			// had.
			Landmark landmark = CreateLandmarkComponent(sim, ship, parameters);
			landmark.IsDiscovered = ((LandmarkDoodadRules.Parameters)parameters)?.HideUntilDiscovered != true;

			ship.AddSpecialComponent(landmark);
		}

		protected virtual Landmark CreateLandmarkComponent(SimRoot sim, Ship ship, DoodadParameters parameters) =>
			new Landmark(ID);
		#endregion
	}
}
