using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Physics2D.Dynamics;

namespace Garvetix.Ships.Parts.Weapons;

partial class FixedWeapon
{
    /// <summary>
    /// The line the weapon fires along, in the world: from the weapon along its facing, as far as
    /// the emitter reaches (its ideal range for a target of the given radius), and with
    /// clipToLOS, no farther than the first of its own ship's fixtures that blocks it.
    /// </summary>
    private Segment GetWorldFireSegment(float? radiusForIdealRange, bool clipToLOS = true)
    {
        IEmitter emitter = GetTargetingEmitter();
        float length = radiusForIdealRange is { } r ? emitter.GetCurrentIdealRange(r) : emitter.GetCurrentRange();
        if (clipToLOS)
        {
            length = GetLengthOfLOSBlock(length);
        }
        var start = DetWorldLocation;
        return new Segment(start, start + Vector2.FromAngle(DetWorldDirection) * length);
    }

    /// <summary>
    /// The fire line in ship space.
    /// </summary>
    private Segment GetLocalFireSegment(float? radiusForIdealRange, bool clipToLOS = true)
    {
        var world = GetWorldFireSegment(radiusForIdealRange, clipToLOS);
        return new Segment(Ship.DetTransformPointFromWorld(world.Point1), Ship.DetTransformPointFromWorld(world.Point2));
    }

    /// <summary>
    /// The first part of an enemy ship or of the ship the weapon targets (its confirmed target's
    /// ship, else its ship's attack order's) on the fire line that the weapon may fire at, and
    /// where the line meets it. Structure counts only when the rules allow enemy structure to be
    /// auto-targeted, and parts in fog only when they allow firing into fog. With onlyIfChained,
    /// only while the chain fire toggle is on.
    /// </summary>
    private Part? GetEnemyPartInSights(out Vector2 hitPoint, bool clipToLOS, bool onlyIfChained)
    {
        hitPoint = default;
        if (onlyIfChained && (Rules.ChainFireToggleComponent is not { } chainToggle || !Part.GetComponent<IPartComponentToggle>(chainToggle).IsToggleOn))
        {
            return null;
        }

        Segment fireSeg = GetWorldFireSegment(null, clipToLOS);
        Fixture? fixture = Sim.PhysicsWorld.RayCastFirst(
            fireSeg.Point1,
            fireSeg.Point2,
            out Vector2 point,
            out _,
            Category.Cat1,
            GetTargetingEmitter().GetEmittedRadius() ?? DEFAULT_RAYCAST_RADIUS,
            (f, _) => f.Body?.UserData is Ship s && s != Ship && (s.IsEnemiesWith(Ship) || s == GetShipTarget(false, true))
        );
        if (fixture?.Body?.UserData is not Ship ship)
        {
            return null;
        }

        Part? part = ship.Physics.GetContactPart(fixture, point, out _);
        if (part is null
            || !((ITarget)part).CanBeAttackedBy(Ship)
            || Rules.IsTargetProhibited(Ship, part)
            || (part.Rules.HealthType == HealthType.Structural && !Rules.AllowEnemyStructureAutoTargeting)
            || (!Rules.AllowFireInFogOfWar && !Sim.Ships.TeamSightCirclesContains(Ship.Metadata.Team, point, true)))
        {
            return null;
        }
        hitPoint = point;
        return part;
    }

    /// <summary>
    /// Whether the fire line meets the given part before anything else of its ship.
    /// </summary>
    private bool HasSpecificPartInSights(Part part)
    {
        if (part.Ship is not { } ship)
        {
            return false;
        }
        Segment fireSeg = GetWorldFireSegment(null);
        Fixture? fixture = Sim.PhysicsWorld.RayCastFirst(
            fireSeg.Point1,
            fireSeg.Point2,
            out Vector2 point,
            out _,
            Category.Cat1,
            GetTargetingEmitter().GetEmittedRadius() ?? DEFAULT_RAYCAST_RADIUS,
            (f, _) => f.Body?.UserData == ship
        );
        return fixture is not null && ship.Physics.GetContactPart(fixture, point, out _) == part;
    }

    /// <summary>
    /// Draws the weapon's fire line, as if its ship's origin stood at shipLoc turned to shipRot,
    /// out to its standard range.
    /// </summary>
    public override void DrawCoverageArea(Vector2 shipLoc, Direction shipRot, Color colorFactor)
    {
        if (Rules.CoverageLine is null)
        {
            return;
        }
        var begin = shipLoc + ShipLocation.RotateAroundOrigin(shipRot);
        var end = begin + Vector2.FromAngle(shipRot + ShipDirection) * GetStandardRange();
        Rules.CoverageLine.Draw(begin, end, colorFactor);
    }
}
