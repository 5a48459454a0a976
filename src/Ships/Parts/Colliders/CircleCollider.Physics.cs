using Halfling.Geometry;

namespace Garvetix.Ships.Parts.Colliders;

internal partial class CircleCollider
{
    /// <summary>
    /// The circle goes to the ship's body in the body's units: ship space times the ship's scale.
    /// </summary>
    protected override void AddCollider()
    {
        float scale = Ship.UniformScale;
        var bodyCircle = new Circle(ShipLocation * scale, Rules.Radius * scale);
        Ship.Physics.AddCustomCollider(this, bodyCircle, GetDensity(), GetCollisionCategories(), Part);
    }
}
