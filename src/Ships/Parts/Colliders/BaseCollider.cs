/*
 * Base for part colliders that attach a fixture to the ship's physics body while operational and
 * keep the ship's extra mass in step. Every instance is registered in a per-part list, so static
 * queries can test whether any toggle-operational collider of a part covers a ship or world point.
 * If the ship has no body yet, the collider waits for CreatedBody; when the body is destroyed, it
 * drops its fixture and waits for the next body. Location changes rebuild the fixture by removing
 * and re-adding it, and so do rotation changes for rotation-sensitive subclasses.
 */
using System.Runtime.CompilerServices;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Physics2D.Common;
using Halfling.Physics2D.Dynamics;

namespace Garvetix.Ships.Parts.Colliders;

internal abstract class BaseCollider : OperationalChainablePartComponent
{
    /// <summary>
    /// Weak keys let a part's list be collected along with the part; entries are added in
    /// OnAddedToPart3 and removed in OnRemovedFromPart3.
    /// </summary>
    private static readonly ConditionalWeakTable<Part, List<BaseCollider>> s_partColliders = new();
    private readonly bool _rotationSensitive;
    /// <summary>
    /// True only while a fixture exists, so movement rebuilds skip colliders that have none.
    /// </summary>
    private bool _hasCollider;

    protected BaseCollider(BaseColliderRules rules, bool rotationSensitive) : base(rules)
    {
        _rotationSensitive = rotationSensitive;
    }

    public BaseColliderRules Rules => (BaseColliderRules)base.Rules;

    public abstract bool ContainsPoint(Vector2 point);

    protected abstract void AddCollider();
    protected abstract void RemoveCollider();

    public static IEnumerable<BaseCollider> GetAllOnPart(Part part)
    {
        if (part == null)
        {
            throw new ArgumentNullException(nameof(part));
        }

        // Only colliders with ToggleOperational set are returned; a part with no registered
        // collider gives an empty sequence.
        return s_partColliders.TryGetValue(part, out var colliders)
            ? colliders.Where(c => c.ToggleOperational)
            : Enumerable.Empty<BaseCollider>();
    }

    public static bool PartHasColliderAtShipPoint(Part part, Vector2 shipPoint)
    {
        if (s_partColliders.TryGetValue(part, out var colliders))
        {
            foreach (var collider in colliders)
            {
                if (collider.ToggleOperational && collider.ContainsPoint(shipPoint))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public static bool PartHasColliderAtWorldPoint(Part part, Vector2 worldPoint)
    {
        if (part == null)
        {
            throw new ArgumentNullException(nameof(part));
        }

        var shipPoint = part.Ship.TransformPointFromWorld(worldPoint);
        return PartHasColliderAtShipPoint(part, shipPoint);
    }

    public static bool PartHasColliderAtDetWorldPoint(Part part, Vector2 worldPoint)
    {
        if (part == null)
        {
            throw new ArgumentNullException(nameof(part));
        }

        // Same as the world-point overload, but converts with DetTransformPointFromWorld.
        var shipPoint = part.Ship.DetTransformPointFromWorld(worldPoint);
        return PartHasColliderAtShipPoint(part, shipPoint);
    }

    protected sealed override void OnAddedToPart3(Part part)
    {
        var colliders = s_partColliders.GetValue(part, _ => new List<BaseCollider>());
        colliders.Add(this);
    }

    protected sealed override void OnRemovedFromPart3(Part part)
    {
        // Removing a collider that was never registered throws instead of being ignored.
        if (!s_partColliders.TryGetValue(part, out var colliders) || !colliders.Remove(this))
        {
            throw new InvalidOperationException("Was not associated with a part.");
        }
    }

    protected sealed override void OnOperational()
    {
        if (Ship.Physics.Body is not null)
        {
            AddCollider();
            _hasCollider = true;
            // DestroyingBody is subscribed only once the fixture exists, so the fixture is removed
            // before its body goes away.
            Ship.Physics.PhysicsWrapper.DestroyingBody += OnDestroyingBody;
        }
        else
        {
            Ship.Physics.PhysicsWrapper.CreatedBody += OnCreatedBody;
        }

        // Mass added is the rules' weight times the ship's uniform scale squared, so weight 4 at
        // scale 2 adds 16; OnNonOperational subtracts with the scale current at that time.
        Ship.Parts.AddArbitraryMass(Rules.GetWeight() * Ship.UniformScale.Squared());
    }

    protected sealed override void OnNonOperational()
    {
        // Which handler to detach depends on whether a body exists now, matching the state set up
        // by OnOperational or the body event handlers.
        if (Ship.Physics.Body is not null)
        {
            Ship.Physics.PhysicsWrapper.DestroyingBody -= OnDestroyingBody;
            RemoveCollider();
            _hasCollider = false;
        }
        else
        {
            Ship.Physics.PhysicsWrapper.CreatedBody -= OnCreatedBody;
        }

        Ship.Parts.AddArbitraryMass(-Rules.GetWeight() * Ship.UniformScale.Squared());
    }

    /// <summary>
    /// The two handlers hand off to each other, so only one of CreatedBody or DestroyingBody is
    /// subscribed at a time while operational.
    /// </summary>
    private void OnCreatedBody(object? sender, EventArgs e)
    {
        Ship.Physics.PhysicsWrapper.CreatedBody -= OnCreatedBody;
        AddCollider();
        _hasCollider = true;
        Ship.Physics.PhysicsWrapper.DestroyingBody += OnDestroyingBody;
    }

    private void OnDestroyingBody(object? sender, EventArgs e)
    {
        Ship.Physics.PhysicsWrapper.DestroyingBody -= OnDestroyingBody;
        RemoveCollider();
        _hasCollider = false;
        Ship.Physics.PhysicsWrapper.CreatedBody += OnCreatedBody;
    }

    protected sealed override void OnLocationChanged()
    {
        OnLocationRotationChanged();
    }

    /// <summary>
    /// Subclasses built with rotationSensitive false, such as the circle collider, are not rebuilt
    /// on rotation.
    /// </summary>
    protected sealed override void OnRotationChanged()
    {
        if (_rotationSensitive)
        {
            OnLocationRotationChanged();
        }
    }

    private void OnLocationRotationChanged()
    {
        if (_hasCollider)
        {
            RemoveCollider();
            AddCollider();
        }
    }

    /// <summary>
    /// The collider's own density overrides the part's.
    /// </summary>
    protected float GetDensity() => Rules.Density ?? Part.Rules.Density;

    protected Category GetCollisionCategories() =>
        CollisionCategories.GetCollisionCategoriesFor(Part.Rules, Rules.IsHigh);
}
