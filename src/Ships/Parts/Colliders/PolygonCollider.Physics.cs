using Halfling.Geometry;
using Halfling.Physics2D.Common;

namespace Garvetix.Ships.Parts.Colliders;

internal partial class PolygonCollider
{
    /// <summary>
    /// Whether the ship-space point lies in the polygon as it was last given to the body; false
    /// while it has no shape.
    /// </summary>
    public override bool ContainsPoint(Vector2 point)
    {
        if (_vertices is null)
            return false;

        // Even-odd rule: a ray from the point crosses the edges an odd number of times when the
        // point is inside.
        Vector2 p = point * _shipScale;
        bool inside = false;
        for (int i = 0, j = _vertices.Count - 1; i < _vertices.Count; j = i++)
        {
            Vector2 a = _vertices[i];
            Vector2 b = _vertices[j];
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// The vertices are in the component's frame: placed at its location and turned by its
    /// rotation in the part's rules space, then taken to ship space and to the body's units (ship
    /// space times the ship's scale).
    /// </summary>
    protected override void AddCollider()
    {
        _shipScale = Ship.UniformScale;
        _vertices = new Vertices();
        foreach (Vector2 v in Rules.Vertices)
        {
            Vector2 rulesPoint = RulesLocation + v.RotateAroundOrigin(RulesRotation);
            _vertices.Add(Part.TransformPointFromRules(rulesPoint) * _shipScale);
        }
        Ship.Physics.AddCustomCollider(this, _vertices, GetDensity(), GetCollisionCategories(), Part);
    }
}
