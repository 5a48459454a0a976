// Stand-in for the missing Halfling engine: IShapeMethods<T> and IBounded2DShape, the shape tests GeoTree queries use.
namespace Halfling.Geometry.Containers2D;

/// <summary>
/// Intersection and containment tests of this shape against shapes of type <typeparamref name="T"/>.
/// <see cref="Contains"/> means the other shape lies wholly inside this one.
/// </summary>
public interface IShapeMethods<T>
{
	bool IntersectsWith(in T other);
	bool Contains(in T other);
}

/// <summary>Any bounded shape that can be tested against every other shape (what a mixed-shape GeoTree stores).</summary>
public interface IBounded2DShape : I2DShape, IShapeMethods<Vector2>, IShapeMethods<Rect>, IShapeMethods<Circle>, IShapeMethods<RotRect>, IShapeMethods<IBounded2DShape>
{
}
