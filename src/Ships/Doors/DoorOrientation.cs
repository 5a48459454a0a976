namespace Garvetix.Ships.Doors;

/// <summary>
/// Which edge of its cell a door lies on (see DoorLocation): a horizontal door on the top edge, a
/// vertical door on the left edge.
/// </summary>
internal enum DoorOrientation
{
	Horizontal,
	Vertical,
}
