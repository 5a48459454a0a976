// Stand-in for the missing Halfling engine: the rotated rectangle RotRect.
using System.Globalization;
using Halfling.Geometry.Containers2D;

namespace Halfling.Geometry;

/// <summary>
/// A rectangle of the given Location (top-left before rotating) and Size, turned by Rotation about its center.
/// Left/Top/Right/Bottom are its edges before rotating; Corner1..4 are its rotated corners, clockwise from the top-left.
/// </summary>
public struct RotRect : IEquatable<RotRect>, IBounded2DShape
{
	public Vector2 Location;
	public Vector2 Size;
	public Direction Rotation;

	public RotRect(in Vector2 location, in Vector2 size, Direction rotation) { Location = location; Size = size; Rotation = rotation; }
	public RotRect(in Rect rect, Direction rotation) { Location = rect.Location; Size = rect.Size; Rotation = rotation; }

	public static RotRect CenteredOn(in Vector2 center, in Vector2 size, Direction rotation) => new RotRect(center - size / 2f, size, rotation);

	public Vector2 Center { readonly get => Location + Size / 2f; set => Location = value - Size / 2f; }
	public readonly float Width => Size.X;
	public readonly float Height => Size.Y;
	public readonly float Left => Location.X;
	public readonly float Top => Location.Y;
	public readonly float Right => Location.X + Size.X;
	public readonly float Bottom => Location.Y + Size.Y;
	public readonly Rect UnrotatedRect => new Rect(Location, Size);
	public readonly Vector2 Corner1 => Corner(Location);
	public readonly Vector2 Corner2 => Corner(new Vector2(Location.X + Size.X, Location.Y));
	public readonly Vector2 Corner3 => Corner(Location + Size);
	public readonly Vector2 Corner4 => Corner(new Vector2(Location.X, Location.Y + Size.Y));
	public readonly Rect BoundingRect
	{
		get
		{
			return ShapeMath.BoundPoints(Corners());
		}
	}

	readonly Vector2 Corner(in Vector2 unrotated) => Rotation.Radians == 0f ? unrotated : unrotated.RotateAround(Center, Rotation.Radians);

	/// <summary>The four rotated corners, clockwise from the top-left.</summary>
	public readonly Vector2[] Corners() => new[] { Corner1, Corner2, Corner3, Corner4 };

	public readonly RotRect Inflate(float x, float y) => new RotRect(new Vector2(Location.X - x, Location.Y - y), new Vector2(Size.X + x * 2f, Size.Y + y * 2f), Rotation);
	public readonly RotRect Inflate(float amount) => Inflate(amount, amount);
	/// <summary>Turns the whole rect about the origin.</summary>
	public readonly RotRect RotateAroundOrigin(float radians) => CenteredOn(Center.RotateAroundOrigin(radians), Size, Rotation + radians);
	public readonly RotRect RotateAroundOrigin(Direction rotation) => RotateAroundOrigin(rotation.Radians);
	public readonly RotRect RotateAround(in Vector2 point, float radians) => CenteredOn(Center.RotateAround(point, radians), Size, Rotation + radians);
	public readonly RotRect Offset(in Vector2 offset) => new RotRect(Location + offset, Size, Rotation);

	/// <summary>The point in this rect's own unrotated frame.</summary>
	readonly Vector2 ToLocal(in Vector2 p) => Rotation.Radians == 0f ? p : p.RotateAround(Center, -Rotation.Radians);

	public readonly bool Contains(in Vector2 p) => UnrotatedRect.Contains(ToLocal(p));
	public readonly bool Contains(in Rect r) => Contains(r.TopLeft) && Contains(r.TopRight) && Contains(r.BottomLeft) && Contains(r.BottomRight);
	public readonly bool Contains(in Circle c)
	{
		var local = new Circle(ToLocal(c.Center), c.Radius);
		return UnrotatedRect.Contains(local);
	}
	public readonly bool Contains(in RotRect r) => Contains(r.Corner1) && Contains(r.Corner2) && Contains(r.Corner3) && Contains(r.Corner4);
	public readonly bool IntersectsWith(in Vector2 p) => Contains(p);
	public readonly bool IntersectsWith(in Circle c) => UnrotatedRect.IntersectsWith(new Circle(ToLocal(c.Center), c.Radius));
	public readonly bool IntersectsWith(in Rect r) => IntersectsWith((RotRect)r);
	public readonly bool IntersectsWith(in RotRect r)
	{
		return ShapeMath.PolygonsIntersect(Corners(), r.Corners());
	}
	public readonly bool IntersectsWith(in Segment s) => s.IntersectsWith(this);
	public readonly float DistanceTo(in Vector2 p) => UnrotatedRect.DistanceTo(ToLocal(p));
	public readonly Vector2 ClampPoint(in Vector2 p)
	{
		var local = UnrotatedRect.ClampPoint(ToLocal(p));
		return Rotation.Radians == 0f ? local : local.RotateAround(Center, Rotation.Radians);
	}

	public readonly RotRect Transform(in Vector2 translation, float rotation, float scale)
		=> CenteredOn(ShapeMath.TransformPoint(Center, translation, rotation, scale), Size * scale, Rotation + rotation);
	public readonly RotRect InverseTransform(in Vector2 translation, float rotation, float scale)
		=> CenteredOn(ShapeMath.InverseTransformPoint(Center, translation, rotation, scale), Size / scale, Rotation - rotation);
	readonly IShape IShape.Transform(in Vector2 translation, float rotation, float scale) => Transform(translation, rotation, scale);
	readonly IShape IShape.InverseTransform(in Vector2 translation, float rotation, float scale) => InverseTransform(translation, rotation, scale);
	readonly bool IShapeMethods<IBounded2DShape>.IntersectsWith(in IBounded2DShape other) => ShapeMath.Intersects(this, other);
	readonly bool IShapeMethods<IBounded2DShape>.Contains(in IBounded2DShape other) => ShapeMath.Contains(this, other);

	public static bool operator ==(RotRect a, RotRect b) => a.Equals(b);
	public static bool operator !=(RotRect a, RotRect b) => !a.Equals(b);

	public readonly bool Equals(RotRect o) => Location == o.Location && Size == o.Size && Rotation == o.Rotation;
	public override readonly bool Equals(object? obj) => obj is RotRect r && Equals(r);
	public override readonly int GetHashCode() => HashMix.Combine(Location, Size, Rotation);
	public override readonly string ToString() => string.Format(CultureInfo.InvariantCulture, "(Location:{0} Size:{1} Rotation:{2})", Location, Size, Rotation);
}
