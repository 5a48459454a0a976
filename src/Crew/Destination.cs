using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Geometry;

namespace Garvetix.Crew
{
	/// <summary>
	/// Where a crew job sends a crew member. Three kinds: a part of a ship (anywhere in it, or a
	/// specific point in it, whose cell is then ShipCell), a point relative to a ship reached from
	/// outside it, or a point in space. The default value is no destination.
	/// </summary>
	internal readonly struct Destination
	{
		private readonly Ship? _ship;

		/// <summary>
		/// The part to walk to, for a destination inside a ship.
		/// </summary>
		public Part? Part { get; }

		/// <summary>
		/// The ship of the part, or the ship a ship-relative point belongs to.
		/// </summary>
		public Ship? Ship => Part?.Ship ?? _ship;

		/// <summary>
		/// A point in ship coordinates: inside Part, or, without a part, a point next to the ship
		/// reached through space.
		/// </summary>
		public Vector2? SpecificPoint { get; }

		/// <summary>
		/// The cell of SpecificPoint, for a destination inside a part or a point relative to a ship.
		/// </summary>
		public IntVector2? ShipCell => Ship != null && SpecificPoint is { } point ? Ships.Ship.GetCellFromShipLoc(point) : null;

		/// <summary>
		/// A point in world coordinates, for a destination in space.
		/// </summary>
		public Vector2? SpacePoint { get; }

		/// <summary>
		/// The rotation to take on arrival, if any.
		/// </summary>
		public Direction? Rotation { get; }

		/// <summary>
		/// How near a crew member in space must come to a point to have arrived.
		/// </summary>
		public float ArriveDistance { get; }

		public bool HasDestination => Part != null || _ship != null || SpacePoint != null;

		public Destination(Part part)
			: this(part, null)
		{
		}

		public Destination(Part part, Vector2? specificPoint)
		{
			Part = part ?? throw new ArgumentNullException(nameof(part));
			_ship = null;
			SpecificPoint = specificPoint;
			SpacePoint = null;
			Rotation = null;
			ArriveDistance = 0;
		}

		public Destination(Ship ship, Vector2 shipPoint, Direction? rotation = null, float arriveDistance = 0)
		{
			_ship = ship ?? throw new ArgumentNullException(nameof(ship));
			Part = null;
			SpecificPoint = shipPoint;
			SpacePoint = null;
			Rotation = rotation;
			ArriveDistance = arriveDistance;
		}

		public Destination(Vector2 spacePoint, Direction? rotation = null, float arriveDistance = 0)
		{
			_ship = null;
			Part = null;
			SpecificPoint = null;
			SpacePoint = spacePoint;
			Rotation = rotation;
			ArriveDistance = arriveDistance;
		}

		/// <summary>
		/// The world point this destination is at now: the part's centre or specific point on its
		/// ship, the ship-relative point, or the space point. Null for no destination.
		/// </summary>
		public Vector2? DetWorldPoint
		{
			get
			{
				if (SpacePoint is { } spacePoint)
				{
					return spacePoint;
				}
				if (Ship is not { } ship)
				{
					return null;
				}
				return ship.DetTransformPointToWorld(SpecificPoint ?? Part!.LocalPhysicalCenter);
			}
		}

		public bool Equals(Destination other)
		{
			return Part == other.Part && _ship == other._ship && SpecificPoint == other.SpecificPoint && SpacePoint == other.SpacePoint;
		}
	}
}
