/*
 * A weapon whose coverage is a fixed 90° wedge centred on its ship-space direction. It decides
 * whether to fire, tests whether a point or circle lies within its range and arc, and measures how
 * far its line of fire runs before meeting its own ship. Coverage uses the targeting emitter's
 * standard ranges, converted from world units to ship-local units by dividing by the ship's world
 * scale, and can confirm line of sight with a physics raycast. The decision to fire combines the
 * base Weapon decision, direct-control input and an auto-target check, which an optional toggle
 * component can narrow to the confirmed target.
 */
using System;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.Physics2D.Dynamics;
using Halfling.Serialization;
using Halfling.Timing;
using Steamworks;
using Halfling;

namespace Garvetix.Ships.Parts.Weapons;

partial class FixedWeapon(FixedWeaponRules rules) : Weapon(rules)
{
    public FixedWeaponRules Rules => rules;

    public const float DEFAULT_RAYCAST_RADIUS = 0.001f;

    /// <summary>
    /// Resolved in OnAddedToPart4 only when AutoTarget.Toggle is configured, and null otherwise.
    /// </summary>
    private IPartComponentToggle? _autoTargetToggle;

    protected sealed override void OnAddedToPart4(Part part)
    {
        if (Rules.AutoTarget.Toggle is { } toggleAsset)
        {
            _autoTargetToggle = part.GetComponent<IPartComponentToggle>(toggleAsset);
        }
    }

    protected sealed override void OnRemovedFromPart4(Part part)
    {
        _autoTargetToggle = null;
    }

    protected override bool WantsToFire()
    {
        if (base.WantsToFire())
        {
            return true;
        }

        // Under direct control, the weapon fires while the binding is held or an enemy is in
        // sights with onlyIfChained set. Otherwise any enemy in sights is enough.
        return IsUnderDirectControl ? IsDirectControlBindingPressed || IsEnemyInSights(onlyIfChained: true) : IsEnemyInSights(onlyIfChained: false);
    }

    /// <summary>
    /// Used by auto-target to see if an enemy is in this weapon's firing range and arc.
    /// </summary>
    private bool IsEnemyInSights(bool onlyIfChained)
    {
        // This branch is taken when there is no toggle or the toggle is on, and any enemy part in
        // sights then counts. With the toggle off, only the explicitly confirmed target counts.
        if (_autoTargetToggle is not { IsToggleOn: false })
        {
            return GetEnemyPartInSights(out _, true, onlyIfChained) != null;
        }
        ITarget? confirmedTarget = ExplicitTargets.CurConfirmedTarget?.Target;
        if (confirmedTarget == null)
        {
            return false;
        }

        Part? partInSights = GetEnemyPartInSights(out _, true, onlyIfChained);
        // The part in sights must belong to the confirmed target's ship. When the confirmed target
        // is itself a part, that exact part must also be in sights.
        return partInSights != null
            && partInSights.Ship == confirmedTarget.Ship
            && (confirmedTarget is not Part confirmedAsPart || HasSpecificPartInSights(confirmedAsPart));
    }

    public override bool IsInCoverage(Vector2 localPoint, bool checkLOS, float? radiusForIdealRange)
    {
        IEmitter emitter = GetTargetingEmitter();
        // The wedge starts at ShipDirection minus a quarter of pi and spans half of pi. Range is
        // divided by WorldUniformScale because localPoint is in ship space, so a range of 40 at
        // scale 2 gives a radius of 20.
        if (
            !new Sector(
                ShipLocation,
                (
                    radiusForIdealRange is { } r
                        ? emitter.GetStandardIdealRange(r)
                        : emitter.GetStandardRange()
                )
                / Ship.WorldUniformScale,
                ShipDirection - (Angle)Trig.HalfPI / 2,
                (Angle)Trig.HalfPI
            ).Contains(localPoint)
        )
        {
            return false;
        }
        if (checkLOS)
        {
            Segment fireSeg = GetWorldFireSegment(radiusForIdealRange);
            Fixture? raycast = Sim.PhysicsWorld.RayCastFirst(
                fireSeg.Point1,
                fireSeg.Point2,
                out _,
                out _,
                Category.Cat1,
                emitter.GetEmittedRadius() ?? DEFAULT_RAYCAST_RADIUS,
                _raycastForTarget
            );
            // The point is covered when the raycast hits nothing, or when its first hit belongs to
            // something other than this ship. The ray tests only Cat1 fixtures and is swept with
            // the emitted radius or the small default.
            return raycast?.Body.UserData != Ship;
        }

        return true;
    }

    public override bool IsInCoverage(Circle localCircle, bool checkLOS, float? radiusForIdealRange)
    {
        // Circle coverage tests the fire segment instead of the sector, so only circles that cross
        // the line of fire count.
        if (!localCircle.IntersectsWith(GetLocalFireSegment(radiusForIdealRange)))
        {
            return false;
        }

        if (checkLOS)
        {
            Segment fireSeg = GetWorldFireSegment(radiusForIdealRange);
            Fixture? raycast = Sim.PhysicsWorld.RayCastFirst(
                fireSeg.Point1,
                fireSeg.Point2,
                out _,
                out _,
                Category.Cat1,
                GetTargetingEmitter().GetEmittedRadius() ?? DEFAULT_RAYCAST_RADIUS,
                _raycastForTarget
            );
            return raycast?.Body.UserData != Ship;
        }

        return true;
    }

    /// <summary>
    ///  In local space.
    /// </summary>
    private Sector GetLocalTargetingSector(float? radiusForIdealRange)
    {
        IEmitter emitter = GetTargetingEmitter();
        // A TargetingRange in the rules overrides the range outright. Otherwise the current range
        // is scaled by the ship's default factor: range 100 with factor 1.2 at world scale 2 gives
        // 60 local units.
        float radius =
            Rules.TargetingRange?.GetValue(Part)
            ?? (
                (
                    radiusForIdealRange is { } r
                        ? emitter.GetCurrentIdealRange(r)
                        : emitter.GetCurrentRange()
                ) * Ship.Rules.DefaultTargetingRangeFactor
            );
        radius /= Ship.WorldUniformScale;
        Circle circle = new(ShipLocation, radius);
        // The arc is centred on ShipDirection, so a 60° targeting arc runs from the direction
        // minus 30° to the direction plus 30°.
        Angle halfArc = Rules.TargetingArc.Value.GetValue(Part) / 2;
        Arc arc = new(ShipDirection - halfArc, halfArc * 2);
        return new Sector(circle, arc);
    }

    /// <summary>
    /// In world space.
    /// </summary>
    private Sector GetWorldTargetingSector(float? radiusForIdealRange)
    {
        return Ship.DetTransformShapeToWorld(GetLocalTargetingSector(radiusForIdealRange));
    }

    /// <summary>
    /// Returns how far the line of fire runs before this ship's own fixtures block it. The given
    /// length comes back unchanged when nothing of this ship is hit or when both friendly-ship
    /// checks are disabled.
    /// </summary>
    private float GetLengthOfLOSBlock(float length)
    {
        // Cat4 and Cat5 are each included unless the matching low or high LOS ignore rule is set.
        Category collisionFilter = Category.None;
        if (!Rules.IgnoreFriendlyShipLowLOSChecks)
        {
            collisionFilter |= Category.Cat4;
        }

        if (!Rules.IgnoreFriendlyShipHighLOSChecks)
        {
            collisionFilter |= Category.Cat5;
        }

        if (collisionFilter == Category.None)
        {
            return length;
        }

        Segment fireSeg = GetWorldFireSegment(null, false);
        // The callback keeps only this ship's fixtures, and it also drops Cat3 fixtures when
        // IgnoreFriendlyStructureLOSChecks is set.
        Fixture? raycast = Sim.PhysicsWorld.RayCastFirst(
            fireSeg.Point1,
            fireSeg.Point2,
            out Vector2 point,
            out _,
            collisionFilter,
            GetTargetingEmitter().GetEmittedRadius() ?? DEFAULT_RAYCAST_RADIUS,
            (f, _) => f.Body.UserData == Ship && ((f.CollisionCategories & Category.Cat3) == 0 || !Rules.IgnoreFriendlyStructureLOSChecks)
        );
        if (raycast?.Body?.UserData == Ship)
        {
            // On a hit, the length becomes the distance from the segment start to the hit point,
            // whatever value was passed in.
            length = fireSeg.Point1.DistanceTo(point);
        }

        return length;
    }
}
