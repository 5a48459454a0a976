// Stand-in for the missing Halfling engine: Vector2 as a point shape (for GeoTree and the shape tests).
using Halfling.Geometry.Containers2D;

namespace Halfling.Geometry;

public partial struct Vector2 : IBounded2DShape
{
	public readonly Rect BoundingRect => new Rect(X, Y, 0f, 0f);

	public readonly bool Contains(in Vector2 p) => this == p;
	public readonly bool IntersectsWith(in Vector2 p) => this == p;
	public readonly bool IntersectsWith(in Rect r) => r.Contains(this);
	public readonly bool IntersectsWith(in Circle c) => c.Contains(this);
	public readonly bool IntersectsWith(in RotRect r) => r.Contains(this);
	public readonly bool IntersectsWith(in Sector s) => s.Contains(this);
	readonly bool IShapeMethods<Rect>.Contains(in Rect other) => other.Width == 0f && other.Height == 0f && other.Location == this;
	readonly bool IShapeMethods<Circle>.Contains(in Circle other) => other.Radius == 0f && other.Center == this;
	readonly bool IShapeMethods<RotRect>.Contains(in RotRect other) => other.Size == Zero && other.Center == this;
	readonly bool IShapeMethods<IBounded2DShape>.IntersectsWith(in IBounded2DShape other) => other.Contains(this);
	readonly bool IShapeMethods<IBounded2DShape>.Contains(in IBounded2DShape other) => ShapeMath.Contains(this, other);

	public readonly Vector2 Transform(in Vector2 translation, float rotation, float scale) => ShapeMath.TransformPoint(this, translation, rotation, scale);
	public readonly Vector2 InverseTransform(in Vector2 translation, float rotation, float scale) => ShapeMath.InverseTransformPoint(this, translation, rotation, scale);
	readonly IShape IShape.Transform(in Vector2 translation, float rotation, float scale) => Transform(translation, rotation, scale);
	readonly IShape IShape.InverseTransform(in Vector2 translation, float rotation, float scale) => InverseTransform(translation, rotation, scale);
}
