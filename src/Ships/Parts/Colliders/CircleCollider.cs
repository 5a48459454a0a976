/*
 * Circle collider that tests a point by comparing its squared distance from the part's ship
 * location with the squared radius; radius 2 covers a point at distance 2 but not one at 2.1. It
 * passes false for rotation sensitivity.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Physics2D;
using Halfling.Physics2D.Common;
using Halfling.Physics2D.Dynamics;

namespace Garvetix.Ships.Parts.Colliders;

internal partial class CircleCollider : BaseCollider
{
    public CircleCollider(CircleColliderRules rules) : base(rules, false)
    {
        Rules = rules;
    }

    public CircleColliderRules Rules { get; }

    public override bool ContainsPoint(Vector2 point) =>
        point.DistanceSquaredTo(ShipLocation) <= Rules.Radius.Squared();

    protected override void RemoveCollider()
    {
        Ship.Physics.RemoveCustomCollider(this);
    }
}
