/*
 * Polygon collider built from PolygonColliderRules; it passes true for rotation sensitivity, so
 * rotating the part rebuilds its fixture, and removal goes through the ship's custom collider
 * registry.
 */
using Halfling.Geometry;
using Halfling.Physics2D;
using Halfling.Physics2D.Common;
using Halfling.Physics2D.Dynamics;

namespace Garvetix.Ships.Parts.Colliders;

internal partial class PolygonCollider : BaseCollider
{
    private Vertices _vertices;
    private float _shipScale;

    public PolygonCollider(PolygonColliderRules rules) : base(rules, true)
    {
        Rules = rules;
    }

    public PolygonColliderRules Rules { get; }

    protected override void RemoveCollider()
    {
        Ship.Physics.RemoveCustomCollider(this);
    }
}
