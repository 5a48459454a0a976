using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

// ReSharper disable once CheckNamespace
namespace Garvetix.Ships.Parts.Colliders;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType("PolygonCollider")]
[ReflectivePortableHashing(Explicit = true)]
internal class PolygonColliderRules : BaseColliderRules
{
    [Serialize, PortableHash] public Vector2[] Vertices;

    /// <summary>
    /// Shoelace formula over the closed loop; the modulo joins the last vertex back to the first.
    /// </summary>
    public override float GetWeight()
    {
        float sumXY = 0;
        float sumYX = 0;
        for (var i = 0; i < Vertices.Length; i++)
        {
            Vector2 current = Vertices[i];
            Vector2 next = Vertices[(i + 1) % Vertices.Length];
            sumXY += current.X * next.Y;
            sumYX += current.Y * next.X;
        }

        // The shoelace sum is signed: counterclockwise order gives a positive value, clockwise a negative one,
        // so its magnitude is used. A unit square (0,0),(1,0),(1,1),(0,1) gives 1.
        var area = (sumXY - sumYX) / 2f;
        if (area < 0) area = -area;
        var density = Density ?? PartRules.Density;
        return area * density;
    }

    public override PartComponent CreateComponent() => new PolygonCollider(this);
}
