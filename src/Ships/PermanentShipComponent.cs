/*
 * Base for ship components that hold one non-null owning Ship, given at construction and never
 * reassigned.
 */
using Garvetix.Ships;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships
{
	[ReflectiveSerialization(Explicit = true)]
	abstract class PermanentShipComponent : ShipComponent
	{
		public Ship Ship { get; }

		protected PermanentShipComponent(Ship ship)
		{
			if (ship is null)
				throw new ArgumentNullException(nameof(ship));

			this.Ship = ship;
		}
	}
}
