
namespace Garvetix.Ships.Parts;

/// <summary>
/// A part component that measures a distance, such as a weapon's reach, for distance thresholds.
/// </summary>
internal interface IPartComponentDistance
{
	float Distance { get; }

	/// <summary>
	/// The distance from this component's ship to the target ship, as this component measures it;
	/// false when it cannot be measured.
	/// </summary>
	bool TryGetShipToShipDistance(Ship targetShip, out float distance);
}
