/*
 * Serialized setup record for one ship: its data and icon bytes, its name and its cost, stored
 * exactly as passed to the constructor.
 */
using Garvetix.Data;
using Garvetix.Ships;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer;

[ReflectiveSerialization(Explicit = true)]
class MPShipInit
{
	[Serialize]
	public readonly byte[] ShipData;
	[Serialize]
	public readonly byte[] IconData;
	[Serialize]
	public readonly string ShipName;
	[Serialize]
	public readonly int ShipCost;

	public MPShipInit(byte[] shipData, byte[] iconData, string shipName, int shipCost)
	{
		ShipData = shipData;
		IconData = iconData;
		ShipName = shipName;
		ShipCost = shipCost;
	}
}
