// Stand-in for the missing Halfling engine: the axis-aligned float rectangle Rect.
using System.Globalization;
using Halfling.Geometry.Containers2D;

namespace Halfling.Geometry;

/// <summary>An axis-aligned rectangle: X/Y is its top-left corner (Y grows downward), Width/Height its size.</summary>
public struct Rect : IEquatable<Rect>, IBounded2DShape
{
	public float X;
	public float Y;
	public float Width;
	public float Height;

	public static Rect Zero;

	public Rect(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
	public Rect(in Vector2 location, in Vector2 size) { X = location.X; Y = location.Y; Width = size.X; Height = size.Y; }
	/// <summary>A rectangle of no size at a point.</summary>
	public Rect(in Vector2 location) { X = location.X; Y = location.Y; Width = 0f; Height = 0f; }

	public float Left { readonly get => X; set { Width += X - value; X = value; } }
	public float Top { readonly get => Y; set { Height += Y - value; Y = value; } }
	public float Right { readonly get => X + Width; set => Width = value - X; }
	public float Bottom { readonly get => Y + Height; set => Height = value - Y; }
	public Vector2 Location { readonly get => new Vector2(X, Y); set { X = value.X; Y = value.Y; } }
	public Vector2 Size { readonly get => new Vector2(Width, Height); set { Width = value.X; Height = value.Y; } }
	public Vector2 Center { readonly get => new Vector2(X + Width / 2f, Y + Height / 2f); set { X = value.X - Width / 2f; Y = value.Y - Height / 2f; } }
	public readonly float Area => Width * Height;
	public readonly bool IsEmpty => Width <= 0f || Height <= 0f;

	public readonly Vector2 TopLeft => new Vector2(X, Y);
	public readonly Vector2 TopRight => new Vector2(X + Width, Y);
	public readonly Vector2 BottomLeft => new Vector2(X, Y + Height);
	public readonly Vector2 BottomRight => new Vector2(X + Width, Y + Height);
	public readonly Vector2 TopLeftCorner => TopLeft;
	public readonly Vector2 TopRightCorner => TopRight;
	public readonly Vector2 BottomLeftCorner => BottomLeft;
	public readonly Vector2 BottomRightCorner => BottomRight;
	public readonly Segment TopEdge => new Segment(TopLeft, TopRight);
	public readonly Segment RightEdge => new Segment(TopRight, BottomRight);
	public readonly Segment BottomEdge => new Segment(BottomRight, BottomLeft);
	public readonly Segment LeftEdge => new Segment(BottomLeft, TopLeft);
	public readonly Rect BoundingRect => this;

	public static Rect FromEdges(float left, float top, float right, float bottom) => new Rect(left, top, right - left, bottom - top);
	public static Rect CenteredOn(in Vector2 center, in Vector2 size) => new Rect(center.X - size.X / 2f, center.Y - size.Y / 2f, size.X, size.Y);
	public static Rect CenteredOn(in Vector2 center, float size) => new Rect(center.X - size / 2f, center.Y - size / 2f, size, size);
	public static Rect BoundRects(in Rect a, in Rect b)
		=> FromEdges(MathF.Min(a.Left, b.Left), MathF.Min(a.Top, b.Top), MathF.Max(a.Right, b.Right), MathF.Max(a.Bottom, b.Bottom));
	public static Rect BoundRectAndPoint(in Rect r, in Vector2 p)
		=> FromEdges(MathF.Min(r.Left, p.X), MathF.Min(r.Top, p.Y), MathF.Max(r.Right, p.X), MathF.Max(r.Bottom, p.Y));
	public static Rect BoundPoints(in Vector2 a, in Vector2 b)
		=> FromEdges(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y));
	public static Rect BoundPoints(IEnumerable<Vector2> points)
	{
		float minX = float.PositiveInfinity, minY = float.PositiveInfinity, maxX = float.NegativeInfinity, maxY = float.NegativeInfinity;
		foreach (var p in points)
		{
			if (p.X < minX) minX = p.X;
			if (p.Y < minY) minY = p.Y;
			if (p.X > maxX) maxX = p.X;
			if (p.Y > maxY) maxY = p.Y;
		}
		return minX > maxX ? Zero : FromEdges(minX, minY, maxX, maxY);
	}
	public static Rect Lerp(in Rect a, in Rect b, float t)
		=> new Rect(Mathx.Lerp(a.X, b.X, t), Mathx.Lerp(a.Y, b.Y, t), Mathx.Lerp(a.Width, b.Width, t), Mathx.Lerp(a.Height, b.Height, t));

	public readonly Rect Inflate(float amount) => new Rect(X - amount, Y - amount, Width + amount * 2f, Height + amount * 2f);
	/// <summary>Scales the size by <paramref name="scale"/> about the point at <paramref name="uvOrigin"/> (0 to 1 across the rectangle), which stays in place.</summary>
	public readonly Rect ScaleUV(in Vector2 scale, in Vector2 uvOrigin)
	{
		Vector2 size = Size;
		Vector2 newSize = size * scale;
		return new Rect(Location + size * uvOrigin - newSize * uvOrigin, newSize);
	}
	public readonly Rect Inflate(float x, float y) => new Rect(X - x, Y - y, Width + x * 2f, Height + y * 2f);
	public readonly Rect Inflate(in Vector2 amount) => Inflate(amount.X, amount.Y);
	public readonly Rect Offset(in Vector2 offset) => new Rect(X + offset.X, Y + offset.Y, Width, Height);
	public readonly Rect Scale(float scale) => new Rect(X * scale, Y * scale, Width * scale, Height * scale);
	public readonly RotRect RotateAroundCenter(Direction rotation) => new RotRect(Location, Size, rotation);
	public readonly RotRect RotateAroundOrigin(Direction rotation) => ((RotRect)this).RotateAroundOrigin(rotation);
	public readonly RotRect RotateAroundOrigin(float radians) => RotateAroundOrigin(new Direction(radians));

	public readonly Vector2 ClampPoint(in Vector2 p) => new Vector2(Mathx.Clamp(p.X, Left, Right), Mathx.Clamp(p.Y, Top, Bottom));
	public readonly float DistanceTo(in Vector2 p) => ClampPoint(p).DistanceTo(p);
	public readonly float DistanceSquaredTo(in Vector2 p) => ClampPoint(p).DistanceSquaredTo(p);
	public readonly float DistanceTo(in Rect other)
	{
		float dx = MathF.Max(0f, MathF.Max(other.Left - Right, Left - other.Right));
		float dy = MathF.Max(0f, MathF.Max(other.Top - Bottom, Top - other.Bottom));
		return MathF.Sqrt(dx * dx + dy * dy);
	}

	public readonly bool Contains(in Vector2 p) => p.X >= X && p.X <= X + Width && p.Y >= Y && p.Y <= Y + Height;
	public readonly bool Contains(float x, float y) => Contains(new Vector2(x, y));
	public readonly bool Contains(in Rect r) => r.Left >= Left && r.Right <= Right && r.Top >= Top && r.Bottom <= Bottom;
	public readonly bool Contains(in Circle c) => c.Center.X - c.Radius >= Left && c.Center.X + c.Radius <= Right && c.Center.Y - c.Radius >= Top && c.Center.Y + c.Radius <= Bottom;
	public readonly bool Contains(in RotRect r) => Contains(r.BoundingRect);
	public readonly bool Contains(in IBounded2DShape s) => ShapeMath.Contains(this, s);
	public readonly bool IntersectsWith(in Vector2 p) => Contains(p);
	public readonly bool IntersectsWith(in Rect r) => r.Left <= Right && r.Right >= Left && r.Top <= Bottom && r.Bottom >= Top;
	public readonly bool IntersectsWith(in Circle c) => DistanceSquaredTo(c.Center) <= c.Radius * c.Radius;
	public readonly bool IntersectsWith(in RotRect r) => r.IntersectsWith(this);
	public readonly bool IntersectsWith(in Segment s) => s.IntersectsWith(this);
	public readonly bool IntersectsWith(in IBounded2DShape s) => s.IntersectsWith(this);

	/// <summary>The part of the segment that lies inside this rect, or null if none does.</summary>
	public readonly Segment? FindIntersection(in Segment s)
	{
		// Liang–Barsky clipping.
		float t0 = 0f, t1 = 1f;
		float dx = s.Point2.X - s.Point1.X, dy = s.Point2.Y - s.Point1.Y;
		if (!Clip(-dx, s.Point1.X - Left, ref t0, ref t1) || !Clip(dx, Right - s.Point1.X, ref t0, ref t1)
			|| !Clip(-dy, s.Point1.Y - Top, ref t0, ref t1) || !Clip(dy, Bottom - s.Point1.Y, ref t0, ref t1))
			return null;
		return new Segment(new Vector2(s.Point1.X + dx * t0, s.Point1.Y + dy * t0), new Vector2(s.Point1.X + dx * t1, s.Point1.Y + dy * t1));

		static bool Clip(float p, float q, ref float t0, ref float t1)
		{
			if (p == 0f)
				return q >= 0f;
			float r = q / p;
			if (p < 0f)
			{
				if (r > t1) return false;
				if (r > t0) t0 = r;
			}
			else
			{
				if (r < t0) return false;
				if (r < t1) t1 = r;
			}
			return true;
		}
	}

	public readonly IShape Transform(in Vector2 translation, float rotation, float scale) => ((RotRect)this).Transform(translation, rotation, scale).BoundingRect;
	public readonly IShape InverseTransform(in Vector2 translation, float rotation, float scale) => ((RotRect)this).InverseTransform(translation, rotation, scale).BoundingRect;
	readonly float IShape.DistanceTo(in Vector2 point) => DistanceTo(point);
	readonly bool I2DShape.Contains(in Vector2 point) => Contains(point);
	readonly bool IShapeMethods<Vector2>.IntersectsWith(in Vector2 other) => Contains(other);
	readonly bool IShapeMethods<Vector2>.Contains(in Vector2 other) => Contains(other);
	readonly bool IShapeMethods<Rect>.IntersectsWith(in Rect other) => IntersectsWith(other);
	readonly bool IShapeMethods<Rect>.Contains(in Rect other) => Contains(other);
	readonly bool IShapeMethods<Circle>.IntersectsWith(in Circle other) => IntersectsWith(other);
	readonly bool IShapeMethods<Circle>.Contains(in Circle other) => Contains(other);
	readonly bool IShapeMethods<RotRect>.IntersectsWith(in RotRect other) => IntersectsWith(other);
	readonly bool IShapeMethods<RotRect>.Contains(in RotRect other) => Contains(other);
	readonly bool IShapeMethods<IBounded2DShape>.IntersectsWith(in IBounded2DShape other) => ShapeMath.Intersects(this, other);
	readonly bool IShapeMethods<IBounded2DShape>.Contains(in IBounded2DShape other) => ShapeMath.Contains(this, other);

	public static bool operator ==(Rect a, Rect b) => a.Equals(b);
	public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
	public static explicit operator IntRect(Rect r) => new IntRect((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
	public static implicit operator RotRect(Rect r) => new RotRect(r.Location, r.Size, Direction.Zero);

	public readonly bool Equals(Rect o) => X == o.X && Y == o.Y && Width == o.Width && Height == o.Height;
	public override readonly bool Equals(object? obj) => obj is Rect r && Equals(r);
	public override readonly int GetHashCode() => HashMix.Combine(X, Y, Width, Height);
	public override readonly string ToString() => string.Format(CultureInfo.InvariantCulture, "(X:{0} Y:{1} W:{2} H:{3})", X, Y, Width, Height);
}
