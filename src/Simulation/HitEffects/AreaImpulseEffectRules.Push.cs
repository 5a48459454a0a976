/*
 * Applies an area push to what lies inside a circle: ship tiles, arc shields, targetable bullets,
 * space crew and nuggets, each through its own method. Each method first asks Filter whether the
 * object may be hit, then computes its push with GetImpulse. GetImpulse returns zero at or past
 * the edge, so nothing outside the circle moves. Ships and shields take the push at a point on
 * their body, so an off-centre push can also turn them. Bullets and crew take it at their body's
 * centre, and nuggets, which have no body, have it added straight to their velocity.
 */
using Garvetix.Bullets.Targeting;
using Garvetix.Crew;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Defenses;
using Halfling;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Physics2D.Collision;
using Halfling.Physics2D.Dynamics;
using Halfling.Pooling;

namespace Garvetix.Simulation.HitEffects
{
    partial class AreaImpulseEffectRules
    {
        /// <summary>
        /// The push at a point: along the effect's direction when UseEffectDirection is set, else
        /// straight away from the centre; its strength falls from 1 at the centre to 0 at the edge,
        /// raised to the falloff power.
        /// </summary>
        private Vector2 GetImpulse(Vector2 point, Circle worldCircle, float impulse, float falloff, Direction direction)
        {
            float distance = point.DistanceTo(worldCircle.Center);
            // Points on or past the edge get no push at all, and the caller skips a zero push.
            if (distance >= worldCircle.Radius)
                return Vector2.Zero;
            Vector2 dir;
            if (UseEffectDirection)
                dir = Vector2.FromAngle(direction);
            else if (distance > 0)
                dir = (point - worldCircle.Center) / distance;
            else
                return Vector2.Zero;
            // Example: radius 4, distance 1, falloff 2 gives InverseLerp 0.75, squared 0.5625, so
            // the push is 0.5625 times the impulse. A falloff of 0 gives full strength everywhere
            // inside.
            return dir * (impulse * Mathx.Pow(Mathx.InverseLerp(worldCircle.Radius, 0, distance), falloff));
        }

        /// <summary>
        /// Each ship tile (its centre in the circle, its part passing the filter) takes its own push
        /// at its centre; shipCircle is the circle in the ship's coordinates.
        /// </summary>
        private void PushShip(Ship ship, Circle shipCircle, Ship sourceShip, int? sourcePlayerIndex, Ship targetShip, HitEffectFlags flags,
            float impulsePerTile, float falloff, Direction direction)
        {
            if (ship.Physics.Body is not Body body)
                return;
            // The tile scan runs in ship coordinates, but GetImpulse compares world points, so the
            // circle is converted too, with its radius scaled by the ship's scale.
            Vector2 worldCenter = ship.DetTransformPointToWorld(shipCircle.Center);
            var worldCircle = new Circle(ref worldCenter, shipCircle.Radius * ship.WorldUniformScale);
            // These bounds cover every tile overlapping the circle's bounding square. Example:
            // centre (2.5, 3.2) and radius 1.5 give x from 1 to 4 and y from 1 to 4. Corner tiles
            // whose centres fall outside the circle get a zero push.
            int left = (int)Mathx.Floor(shipCircle.Center.X - shipCircle.Radius);
            int right = (int)Mathx.Floor(shipCircle.Center.X + shipCircle.Radius);
            int top = (int)Mathx.Floor(shipCircle.Center.Y - shipCircle.Radius);
            int bottom = (int)Mathx.Floor(shipCircle.Center.Y + shipCircle.Radius);
            for (int y = top; y <= bottom; y++)
            {
                for (int x = left; x <= right; x++)
                {
                    // A part spanning several tiles is found once per tile, so it takes one push
                    // for each of its tiles inside the circle.
                    var part = ship.Parts[new IntVector2(x, y), PartRectType.Physical];
                    if (part == null || !Filter.ValidateHitShipAndPart(part, sourceShip, sourcePlayerIndex, targetShip, flags))
                        continue;
                    // Adding 0.5 to the tile's integer corner gives the tile's centre, which is
                    // where its push is applied.
                    Vector2 tileWorldCenter = ship.DetTransformPointToWorld(new Vector2(x + 0.5f, y + 0.5f));
                    Vector2 impulse = GetImpulse(tileWorldCenter, worldCircle, impulsePerTile, falloff, direction);
                    if (!impulse.IsZero)
                        body.ApplyLinearImpulse(impulse, tileWorldCenter);
                }
            }
        }

        /// <summary>
        /// A shield in the circle pushes its ship at the point of its arc nearest the centre, by
        /// one tile's push per unit of arc length.
        /// </summary>
        private void PushShields(SimRoot sim, Circle worldCircle, Ship sourceShip, int? sourcePlayerIndex, Ship targetShip,
            float impulsePerTile, float falloff, Direction direction)
        {
            AABB aabb = worldCircle.BoundingRect;
            // The query visits only Cat9 fixtures whose boxes overlap the circle's box, and of
            // those only arc shields are pushed.
            sim.PhysicsWorld.QueryAABB(fixture =>
            {
                if (fixture.UserData is ArcShield shield && shield.Ship?.Physics.Body is Body body
                    && Filter.ValidateHitShield(shield, sourceShip, sourcePlayerIndex, targetShip))
                {
                    var sector = shield.DetWorldSector;
                    var toCenter = sector.Circle.Center.DirectionTo(worldCircle.Center);
                    var nearEnd = sector.Circle.FindPointAtDirection(sector.Arc.NearEdge);
                    var farEnd = sector.Circle.FindPointAtDirection(sector.Arc.FarEdge);
                    // The push lands where the arc faces the circle's centre. When the centre lies
                    // outside the arc's span, it lands on whichever end of the arc is nearer.
                    var point = sector.Arc.Contains(toCenter) ? sector.Circle.FindPointAtDirection(toCenter) : worldCircle.Center.FindClosest(ref nearEnd, ref farEnd);
                    // Example: an arc 3 units long takes three tiles' worth of push.
                    Vector2 impulse = GetImpulse(point, worldCircle, impulsePerTile * sector.ArcLength, falloff, direction);
                    if (!impulse.IsZero)
                        body.ApplyLinearImpulse(impulse, point);
                }
                // Returning true keeps the query going over every overlapping fixture.
                return true;
            }, ref aabb, Category.Cat9);
        }

        private void PushBullets(SimRoot sim, Circle worldCircle, Ship sourceShip, float impulsePerTile, float falloff, Direction direction)
        {
            using var bullets = TempList<Geo<BulletTargetable, Vector2>>.Alloc();
            // The position paired with each bullet by the spatial query is the point its push is
            // computed at.
            sim.Bullets.TargetableBullets.FindIntersectsWith(worldCircle, bullets);
            foreach (var (targetable, bulletPos) in bullets)
            {
                if (!Filter.ValidateHitBullet(targetable, sourceShip))
                    continue;
                Vector2 impulse = GetImpulse(bulletPos, worldCircle, impulsePerTile, falloff, direction);
                if (!impulse.IsZero)
                    targetable.Bullet.Physics?.Body?.ApplyLinearImpulse(impulse);
            }
        }

        private void PushCrew(SimRoot sim, Circle worldCircle, Ship sourceShip, int? sourcePlayerIndex, Ship targetShip,
            float impulsePerTile, float falloff, Direction direction)
        {
            using var crew = TempList<SpaceCrew>.Alloc();
            sim.Crew.DetFindSpaceCrewIntersectingWith(worldCircle, crew);
            foreach (var c in crew)
            {
                if (!Filter.ValidateHitCrew(c, sourceShip, sourcePlayerIndex, targetShip))
                    continue;
                Vector2 impulse = GetImpulse(c.DetWorldLocation, worldCircle, impulsePerTile, falloff, direction);
                if (!impulse.IsZero)
                    c.Physics.Body?.ApplyLinearImpulse(impulse);
            }
        }

        /// <summary>
        /// Nuggets have no body; a push of one tile's worth changes a nugget's velocity by the same
        /// amount.
        /// </summary>
        private void PushNuggets(SimRoot sim, Circle worldCircle, float impulsePerTile, float falloff, Direction direction)
        {
            using var nuggets = TempList<Nugget>.Alloc();
            // The filter runs inside the query, so rejected nuggets never enter the list.
            sim.Nuggets.FindIntersectingWith(worldCircle, nuggets, n => Filter.ValidateHitNugget(n));
            foreach (var nugget in nuggets)
            {
                Vector2 impulse = GetImpulse(nugget.DetWorldLocation, worldCircle, impulsePerTile, falloff, direction);
                if (!impulse.IsZero)
                    nugget.FixedDet(nugget.DetWorldLocation, nugget.LinearVelocity + impulse);
            }
        }
    }
}
