namespace Garvetix.Ships
{
	/// <summary>
	/// The way a ship's design faces when it flies, one of eight. The values go round clockwise
	/// from up-left, so adding one (mod 8) turns by an eighth: ThrusterManager indexes its
	/// acceleration table by the value.
	/// </summary>
	internal enum ShipFlightDirection
	{
		UpLeft,
		Up,
		UpRight,
		Right,
		DownRight,
		Down,
		DownLeft,
		Left,
	}
}
