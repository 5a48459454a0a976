/*
 * Walks every cell of the ship's part bounding rectangle and, for both door orientations, emits an
 * add-door command where a door may go. A door is added only if the two cells it would join have
 * no path between them, or a path at least MinTravelDistance long. The door type falls back to the
 * ship rules' default door, and the code throws if there is none.
 */
using Garvetix.Ships;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Data;
using Halfling.Developer.Editing;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization.Generic;
using Halfling.Serialization;

namespace Garvetix.Generators.Ships.Stages
{
	internal class PlaceDoorsStage : GeneratorStage
	{
		[Serialize(Optional = true)]
		[PortableHash]
		[Editable]
		public ID<DoorRules> Door;
		
		[Serialize(Optional = true)]
		[PortableHash]
		[Editable, Ranged(2, 20, HasSlider = true, SliderInterval = 1)]
		public int MinTravelDistance = 16;

		public PlaceDoorsStage()
		{
			Door = (Generator.ShipRules.DefaultDoor
				?? throw new Exception("Ship has no default door type.")).ID;
		}

		[GenericConstructor]
		protected PlaceDoorsStage(GenericSerialReader reader)
			: base(reader)
		{
			if (Door == default)
			{
				Door = (Generator.ShipRules.DefaultDoor
					?? throw new Exception("Ship has no default door type.")).ID;
			}
		}

		public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
		{
			var boundingBox = currentShip.Parts.BoundingRect.Value;
			foreach (var cell in boundingBox)
			{
				// Contiguity is refreshed before each check so that each check sees the ship as it
				// stands after any door yielded earlier.
				currentShip.PathContiguity.UpdateContiguity();
				var doorLocHorizontal = new DoorLocation(cell, DoorOrientation.Horizontal);
				if (ShouldAddDoorAt(currentShip, doorLocHorizontal))
					yield return AddDoor(Door, doorLocHorizontal);

				currentShip.PathContiguity.UpdateContiguity();
				var doorLocVertical = new DoorLocation(cell, DoorOrientation.Vertical);
				if (ShouldAddDoorAt(currentShip, doorLocVertical))
					yield return AddDoor(Door, doorLocVertical);
			}
		}

		private bool ShouldAddDoorAt(Ship ship, DoorLocation doorLoc)
		{
			if (!ship.Doors.CanAddDoorAt(doorLoc))
				return false;

			var path = ship.Paths.FindPath(doorLoc.Cell, doorLoc.OppositeCell, false);
			// No path means the two sides are not linked, so a door is wanted. With
			// MinTravelDistance 16, a 10-long detour means no door is added, while a 16-long
			// detour means one is added.
			return path == null || path.TotalLength >= MinTravelDistance;
		}
	}
}
