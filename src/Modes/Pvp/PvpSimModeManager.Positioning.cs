using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.Pvp;

internal abstract partial class PvpSimModeManager
{
    /// <summary>
    /// Gives up looking for a free spot after this many rings, and uses the last one tried.
    /// </summary>
    private const int MAX_POSITION_RINGS = 100;

    /// <summary>
    /// Places the starting fleets, which are not in the sim yet: one fleet per team, spread evenly
    /// on a circle around the origin whose diameter is the fleet distance (a single team starts at
    /// the origin). Each fleet faces the origin, and its ships are pushed apart so none overlaps
    /// another. Only the sim's random source is used, so every peer places them alike.
    /// </summary>
    protected virtual void PositionStartingShips(List<Ship> ships)
    {
        var teams = ships.Select(s => Game.GetPlayerState(s.Metadata.PlayerIndex).Team).Distinct().OrderBy(t => t).ToList();
        for (int i = 0; i < teams.Count; i++)
        {
            Vector2 fleetCenter = teams.Count > 1
                ? new Direction(MathF.PI * 2f * i / teams.Count).ToVector2() * (Init.FleetDistance / 2f)
                : Vector2.Zero;
            Direction facing = teams.Count > 1 ? fleetCenter.DirectionTo(Vector2.Zero) : Direction.Zero;
            foreach (var ship in ships.Where(s => Game.GetPlayerState(s.Metadata.PlayerIndex).Team == teams[i]))
                PlaceShip(ship, fleetCenter, facing);
        }
        SeparateShips(ships);
    }

    /// <summary>
    /// Places ships that are not in the sim yet as one group, at the first spot on rings around
    /// the origin that is at least minDistanceFromCenter from it and keeps the whole group at least
    /// minDistanceFromOthers away from every ship in the sim that the condition accepts. The rings
    /// are searched outward by distanceIncrement, each in steps of angleIncrement from a random
    /// start, and the group faces the origin.
    /// </summary>
    protected void PositionShipsNearCenter(List<Ship> ships, float minDistanceFromCenter, float minDistanceFromOthers,
        Angle angleIncrement, float distanceIncrement, Func<Ship, bool> considerOther)
    {
        if (ships.Count == 0)
            return;
        // The group is first packed around the origin, to learn how much room it needs.
        foreach (var ship in ships)
            PlaceShip(ship, Vector2.Zero, Direction.Zero);
        SeparateShips(ships);
        float groupRadius = ships.Max(s => s.WorldCenter.Length + s.WorldBoundingRadius);

        var others = Sim.Ships.Where(considerOther).Select(s => s.DetWorldBoundingCircle).ToList();
        Direction startAngle = Sim.Rand.Direction();
        int anglesPerRing = Mathx.Max((int)Mathx.Ceiling(MathF.PI * 2f / Mathx.Max((float)angleIncrement, 0.01f)), 1);
        Vector2 spot = Vector2.Zero;
        bool found = false;
        for (int ring = 0; ring < MAX_POSITION_RINGS && !found; ring++)
        {
            float distance = minDistanceFromCenter + ring * distanceIncrement;
            for (int a = 0; a < anglesPerRing && !found; a++)
            {
                spot = (startAngle + (float)angleIncrement * a).ToVector2() * distance;
                Vector2 candidate = spot;
                found = others.All(c => c.DistanceTo(candidate) - groupRadius >= minDistanceFromOthers);
            }
        }

        Direction facing = spot == Vector2.Zero ? Direction.Zero : spot.DirectionTo(Vector2.Zero);
        foreach (var ship in ships)
        {
            // Each ship keeps its place in the packed group, which is turned to face the origin.
            Vector2 relative = ship.WorldCenter;
            Vector2 turned = relative == Vector2.Zero ? Vector2.Zero : (Vector2.Zero.DirectionTo(relative) + (float)facing).ToVector2() * relative.Length;
            PlaceShip(ship, spot + turned, facing);
        }
    }

    /// <summary>
    /// Moves a ship that is not in the sim so its center is at the location, and turns it so its
    /// flight direction points the given way.
    /// </summary>
    private static void PlaceShip(Ship ship, Vector2 center, Direction facing)
    {
        ship.WorldRotation = facing - (float)ship.FlightDirection;
        ship.WorldLocation += center - ship.WorldCenter;
    }

    /// <summary>
    /// Pushes ships that are not in the sim apart until none overlaps another.
    /// </summary>
    private void SeparateShips(List<Ship> ships)
    {
        Algorithms.SeparateCircles(Sim.Rand, ships.Count, 0, i => ships[i].WorldBoundingCircle,
            (i, center) => ships[i].WorldLocation += center - ships[i].WorldCenter);
    }
}
