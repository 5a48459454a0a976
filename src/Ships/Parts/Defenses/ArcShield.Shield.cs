using Garvetix.Data;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Physics2D.Collision;
using Halfling.Physics2D.Collision.Shapes;
using Halfling.Physics2D.Dynamics;
using Halfling.Scene2D;

namespace Garvetix.Ships.Parts.Defenses;

internal partial class ArcShield
{
    /// <summary>
    /// Puts the shield on the ship's body: a sensor circle of the shield's radius at its place, in
    /// the shields' category, which the arc and the blockers then narrow in OnCollision. Blocking
    /// parts of its own ship are gathered now and followed as they come and go.
    /// </summary>
    protected sealed override void OnOperational()
    {
        if (Rules.Radius >= SHIELD_RADIUS_THRESHOLD && Ship.Physics.Body is { } body)
        {
            float scale = Ship.UniformScale;
            var shape = new CircleShape(Rules.Radius * scale, 0f) { Position = ShipLocation * scale };
            var fixture = new Fixture(shape)
            {
                IsSensor = true,
                CollisionCategories = Category.Cat9,
                UserData = this,
            };
            fixture.OnCollision += OnCollision;
            _fixture = fixture;
            // Added in the same deterministic order as the removal in OnNonOperational.
            Sim.EnqueueDeterministic(Ship.UniqueID, (body, fixture), static data =>
            {
                var (b, f) = ((Body, Fixture))data;
                b.Add(f);
            });
        }

        if (Rules.BlockedByOperationalParts || Rules.BlockedByStructuralParts)
        {
            Ship.Physics.FixtureAdded += OnSelfFixtureAdded;
            Ship.Physics.FixtureRemoved += OnSelfFixtureRemoved;
            if (Ship.Physics.Body is not null)
            {
                AddAllSelfBlockingFixtures();
            }
        }
    }

    /// <summary>
    /// Takes a hit of damage at the world point: the shield's resistance to the damage type lessens
    /// it, and what is left drains the linked storage by ResourceDrainPerDamage for each point.
    /// The hit effects play where it struck.
    /// </summary>
    public void OnHit(Vector2 worldPoint, int damage, ID<DamageType>? damageType = null)
    {
        if (damage <= 0)
        {
            return;
        }

        float resistance = damageType is { } type ? GetDamageResistance(type) : 0f;
        int finalDamage = (int)Mathx.Ceiling(damage * (1 - resistance));
        if (finalDamage > 0 && ResourceStorage != null)
        {
            ResourceStorage.AddResources(-(int)Mathx.Ceiling(finalDamage * Rules.ResourceDrainPerDamage.GetValue(Part)));
        }

        if (Rules.HitMediaEffects != null && Sim is { } sim)
        {
            var node = MultiMediaEffectNode.Alloc(Rules.HitMediaEffects, sim, worldPoint,
                Ship.DetTransformPointToWorld(ShipLocation).DirectionTo(worldPoint), Ship.WorldUniformScale);
            node.Parameters.FrameOfReference = Ship.Physics.Body.GetLinearVelocityFromWorldPoint(worldPoint);
            node.Parameters.WorldVelocity = node.Parameters.FrameOfReference;
            node.Parameters.HitShip = Ship;
            node.Parameters.HitShield = this;
            node.Parameters.Intensity = ResourceStorage?.Value ?? 1f;
            node.PlayOneShot();
        }
    }

    /// <summary>
    /// Decides what the shield's circle stops. Its own ship passes, and so does anything outside
    /// the shield's arc or behind a blocker. Parts of other ships that reach into the shield block
    /// the arc they cover for as long as they stay (checked each tick). What is left, such as a
    /// bullet, hits the shield.
    /// </summary>
    private bool OnCollision(Fixture sender, Fixture other, Contact contact)
    {
        if (Ship is null || other.Body?.UserData == Ship)
        {
            return false;
        }

        Vector2 worldPoint = contact.WorldPoint;
        var shipPoint = Ship.DetTransformPointFromWorld(worldPoint);
        if (!ShipArc.Contains(ShipLocation.DirectionTo(shipPoint)) || CheckBlocked(worldPoint))
        {
            return false;
        }

        if (_othersBlockedArcs != null && other.Body?.UserData is Ship
            && ((Rules.BlockedByOperationalParts && (other.CollisionCategories & CollisionCategories.OperationalPart) != 0)
                || (Rules.BlockedByStructuralParts && (other.CollisionCategories & CollisionCategories.StructuralPart) != 0)))
        {
            if (GetBlockedArc(other) is Arc blocked)
            {
                bool isNew = !_othersBlockedArcs.ContainsKey(other);
                _othersBlockedArcs[other] = (blocked, Sim.Tick, true);
                if (isNew)
                {
                    SetNeedsRefreshShieldEffects();
                }
                if (!_fixedUpdateRegistered)
                {
                    Ship.Parts.RegisterFixedUpdateCallback(FixedUpdateOrder.Tick, OnUpdateShieldArcs);
                    _fixedUpdateRegistered = true;
                }
            }
            return false;
        }

        return true;
    }

    /// <summary>
    /// The angle the fixture takes up as seen from the shield, in radians: twice the widest turn
    /// from the direction of its center to a corner of its bounds.
    /// </summary>
    private float DetermineArcWidth(Fixture f)
    {
        var aabb = f.GetAABB();
        Vector2 lower = aabb.LowerBound;
        Vector2 upper = aabb.UpperBound;
        var center = Ship.DetTransformPointFromWorld((lower + upper) / 2f);
        var centerDir = ShipLocation.DirectionTo(center);
        float halfWidth = 0f;
        foreach (var corner in new[] { lower, new Vector2(upper.X, lower.Y), upper, new Vector2(lower.X, upper.Y) })
        {
            var cornerDir = ShipLocation.DirectionTo(Ship.DetTransformPointFromWorld(corner));
            halfWidth = Mathx.Max(halfWidth, centerDir.AngularDistanceTo(cornerDir).Radians);
        }
        return Mathx.Min(halfWidth * 2f, Mathx.PI * 2f);
    }

    /// <summary>
    /// The corner of the fixture's bounds, in the world, that lies farthest along the ship-space
    /// direction.
    /// </summary>
    private Vector2 DetermineFarthestPoint(Fixture f, Direction shipDirection)
    {
        var aabb = f.GetAABB();
        Vector2 lower = aabb.LowerBound;
        Vector2 upper = aabb.UpperBound;
        var dir = Vector2.FromAngle(Ship.DetTransformRotationToWorld(shipDirection));
        Vector2 farthest = lower;
        foreach (var corner in new[] { new Vector2(upper.X, lower.Y), upper, new Vector2(lower.X, upper.Y) })
        {
            if (corner.Dot(dir) > farthest.Dot(dir))
            {
                farthest = corner;
            }
        }
        return farthest;
    }
}
