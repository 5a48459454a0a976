namespace Garvetix;

using System;
using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Physics2D.Common;
using Halfling.Physics2D.Collision;
using Halfling.Physics2D.Dynamics;

internal static class PhysicsExtensions
{
    
    /// <summary>
    /// Thread-static so the callbacks can read per-call state without capturing locals; each method
    /// clears these fields before returning so a later call on the same thread starts empty.
    /// </summary>
    [ThreadStatic] private static Func<Halfling.Physics2D.Dynamics.Fixture, Halfling.Geometry.Vector2, bool>? s_condition;
    [ThreadStatic] private static Halfling.Physics2D.Dynamics.Fixture? s_hitFixture;
    [ThreadStatic] private static Halfling.Geometry.Vector2 s_hitPoint;
    [ThreadStatic] private static Halfling.Geometry.Vector2 s_hitNormal;
    [ThreadStatic] private static IDictionary<Fixture, (Vector2 Point, Vector2 Normal)>? s_hits;
    

    /// <summary>
    ///     Performs a ray-cast against all colliders in this world and returns true if the ray intersects with a collider.
    /// </summary>
    /// <param name="collisionCategories">Defines the categories to test the ray-cast against.</param>
    /// <param name="condition">An additional condition a (potential) hit must meet in order to count as a hit.</param>
    public static bool RayCast(this World world, Vector2 start, Vector2 end, Category collisionCategories = Category.All, float radius = 0, Func<Fixture, Vector2, bool>? condition = null)
    {
        s_condition = condition;
        
        world.RayCast(
            (Fixture fixture, System.Numerics.Vector2 point, System.Numerics.Vector2 normal, float fraction) =>
            {
                // Returning -1 tells the ray cast to ignore this fixture and keep going, so a hit
                // rejected by the condition never shortens or stops the ray.
                if (s_condition is null || s_condition(fixture, point))
                {
                    s_hitFixture = fixture;
                    // Returning 0 ends the ray cast at the first accepted hit; only whether
                    // something was hit matters here, not which fixture is closest.
                    return 0;
                }
                return -1;
            },
            start,
            end,
            collisionCategories,
            radius);

        // Read before clearing, since the field must be null again before the next call on this
        // thread.
        bool hit = s_hitFixture is not null;
        s_condition = null;
        s_hitFixture = null;
        return hit;
    }
        

    /// <summary>
    ///     Performs a ray-cast against all colliders in this world and returns the closest collider hit by the ray.
    /// </summary>
    /// <param name="hitPoint">The world position at which the closest collider was hit.</param>
    /// <param name="collisionCategories">Defines the categories to test the ray-cast against.</param>
    public static Fixture RayCastFirst(this World world, Vector2 start, Vector2 end, out Vector2 hitPoint, out Vector2 hitNormal, 
        Category collisionCategories = Category.All, float radius = 0, Func<Fixture, Vector2, bool>? condition = null)
    {
        s_condition = condition;
        
        world.RayCast(
            (Fixture fixture, System.Numerics.Vector2 point, System.Numerics.Vector2 normal, float fraction) =>
            {
                if (s_condition is null || s_condition(fixture, point))
                {
                    s_hitFixture = fixture;
                    s_hitNormal = normal;
                    s_hitPoint = point;
                    // Returning the fraction clips the ray to this hit, so later callbacks only
                    // report closer fixtures and the last stored values belong to the closest
                    // accepted hit.
                    return fraction;
                }
                return -1;
            },
            start,
            end,
            collisionCategories,
            radius);

        // Null when nothing was hit; in that case hitPoint and hitNormal come back as zero
        // vectors, because the previous call reset them.
        Fixture hitFixture = s_hitFixture!;
        hitPoint = s_hitPoint;
        hitNormal = s_hitNormal;
        s_condition = null;
        s_hitFixture = null;
        s_hitPoint = Vector2.Zero;
        s_hitNormal = Vector2.Zero;
        return hitFixture;
    }
    

    /// <summary>
    ///     Performs a ray-cast against all colliders in this world and adds all the colliders the ray hits to the hits dictionary.
    /// </summary>
    /// <param name="hits">A dictionary to be filled with all the colliders the ray-cast hit and the position at which the ray-cast hit the colliders and the surface normal.</param>
    /// <param name="collisionCategories">Defines the categories to test the ray-cast against.</param>
    public static void RayCastAll(this World world, Vector2 start, Vector2 end, 
        IDictionary<Fixture, (Vector2 Point, Vector2 Normal)> hits, Category collisionCategories = Category.All, float radius = 0, 
        Func<Fixture, Vector2, bool>? condition = null)
    {
        if (hits is null)
            throw new ArgumentNullException(nameof(hits));

        // Stored in a field so the callback can reach the caller's dictionary; entries already in
        // it are kept, not cleared.
        s_hits = hits;
        s_condition = condition;
        
        world.RayCast(
            (Fixture fixture, System.Numerics.Vector2 point, System.Numerics.Vector2 normal, float fraction) =>
            {
                if (s_condition is null || s_condition(fixture, point))
                {
                    s_hits[fixture] = (point, normal);
                    // Returning 1 keeps the full ray length so every fixture along it is reported;
                    // a fixture reported twice overwrites its earlier entry.
                    return 1;
                }
                return -1;
            },
            start,
            end,
            collisionCategories,
            radius);
        
        s_condition = null;
        // Cleared so the thread-static field does not keep the caller's dictionary alive after the
        // call.
        s_hits = null;
    }


    /// <summary>
    ///     Performs a ray-cast against all colliders in this world and returns a collider hit by the ray (not possible to specify which).
    /// </summary>
    /// <param name="hitPoint">The world position at which the collider was hit.</param>
    /// <param name="collisionCategories">Defines the categories to test the ray-cast against.</param>
    public static Fixture RayCastAny(this World world, Vector2 start, Vector2 end,
        out Vector2 hitPoint, out Vector2 hitNormal, Category collisionCategories = Category.All, float radius = 0, Func<Fixture, Vector2, bool>? condition = null)
    {
        s_condition = condition;
        
        world.RayCast(
            (Fixture fixture, System.Numerics.Vector2 point, System.Numerics.Vector2 normal, float fraction) =>
            {
                if (s_condition is null || s_condition(fixture, point))
                {
                    s_hitFixture = fixture;
                    s_hitPoint = point;
                    s_hitNormal = normal;
                    // Ends the ray cast at the first accepted hit in whatever order it is
                    // reported, which need not be the closest.
                    return 0;
                }
                return -1;
            },
            start,
            end,
            collisionCategories,
            radius);

        // Null when nothing was hit, with zero point and normal.
        Fixture hitFixture = s_hitFixture!;
        hitPoint = s_hitPoint;
        hitNormal = s_hitNormal;
        s_condition = null;
        s_hitFixture = null;
        s_hitPoint = Vector2.Zero;
        s_hitNormal = Vector2.Zero;
        return hitFixture;
    }


    /// <summary>
    /// Tree-level callback: userData must be a Body, and proxyId indexes that body's fixture tree.
    /// </summary>
    internal static float RayCastAnyCallback(RayCastInput input, Category categories, int proxyId, object userData)
    {
        Body body = (Body)userData;
        BodyFixtureProxy proxy = body.FixtureTree.GetUserData(proxyId);
        Fixture fixture = proxy.Fixture;
        // The identity transform tests the shape in the frame of input as given, so the input
        // points must already be in that frame.
        Halfling.Physics2D.Common.Transform transform = Halfling.Physics2D.Common.Transform.Identity;
        if (proxy.Fixture.Shape.RayCast(out RayCastOutput output, ref input, ref transform, proxy.ChildIndex))
        {
            // Hit point along the segment; for example, Point1 (0,0), Point2 (10,0) and fraction
            // 0.3 give (3,0).
            System.Numerics.Vector2 numericsPoint = input.Point1 + (input.Point2 - input.Point1) * output.Fraction;
            Vector2 point = numericsPoint;
            if (s_condition is null || s_condition(fixture, point))
            {
                s_hitFixture = fixture;
                return 0;
            }
        }
        // A missed shape or a rejected hit both return -1, so the search goes on.
        return -1;
    }


    internal static float RayCastFirstCallback(RayCastInput input, Category categories, int proxyId, object userData)
    {
        Body body = (Body)userData;
        BodyFixtureProxy proxy = body.FixtureTree.GetUserData(proxyId);
        Fixture fixture = proxy.Fixture;
        Halfling.Physics2D.Common.Transform transform = Halfling.Physics2D.Common.Transform.Identity;
        if (proxy.Fixture.Shape.RayCast(out RayCastOutput output, ref input, ref transform, proxy.ChildIndex))
        {
            System.Numerics.Vector2 numericsPoint = input.Point1 + (input.Point2 - input.Point1) * output.Fraction;
            Vector2 point = numericsPoint;
            if (s_condition is null || s_condition(fixture, point))
            {
                s_hitFixture = fixture;
                s_hitPoint = point;
                s_hitNormal = output.Normal;
                // The fraction clips the search to closer hits, as in RayCastFirst.
                return output.Fraction;
            }
        }
        return -1;
    }
}
