// Stand-in for the missing Halfling engine: the integer grid rectangle IntRect (Right and Bottom are exclusive).
using System.Collections;

namespace Halfling.Geometry;

/// <summary>An axis-aligned rectangle of grid cells: X/Y is its top-left cell; Right and Bottom are exclusive.
/// Enumerating it yields its cells row by row.</summary>
public struct IntRect : IEquatable<IntRect>, IEnumerable<IntVector2>
{
	public int X;
	public int Y;
	public int Width;
	public int Height;

	public static IntRect Zero;

	public IntRect(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
	public IntRect(in IntVector2 location, in IntVector2 size) { X = location.X; Y = location.Y; Width = size.X; Height = size.Y; }

	public int Left { readonly get => X; set { Width += X - value; X = value; } }
	public int Top { readonly get => Y; set { Height += Y - value; Y = value; } }
	public int Right { readonly get => X + Width; set => Width = value - X; }
	public int Bottom { readonly get => Y + Height; set => Height = value - Y; }
	public IntVector2 Location { readonly get => new IntVector2(X, Y); set { X = value.X; Y = value.Y; } }
	public IntVector2 Size { readonly get => new IntVector2(Width, Height); set { Width = value.X; Height = value.Y; } }
	public readonly int Area => Width * Height;
	public readonly bool IsEmpty => Width <= 0 || Height <= 0;
	public readonly Vector2 Center => new Vector2(X + Width / 2f, Y + Height / 2f);
	/// <summary>The cell at the middle (rounded toward the top-left).</summary>
	public readonly IntVector2 IntCenter => new IntVector2(X + (Width - 1) / 2, Y + (Height - 1) / 2);
	public readonly IntVector2 TopLeft => new IntVector2(X, Y);
	public readonly IntVector2 TopRight => new IntVector2(X + Width, Y);
	public readonly IntVector2 BottomLeft => new IntVector2(X, Y + Height);
	public readonly IntVector2 BottomRight => new IntVector2(X + Width, Y + Height);
	/// <summary>The columns covered, Min inclusive and Max exclusive.</summary>
	public readonly Range<int> XRange => new Range<int>(Left, Right);
	/// <summary>The rows covered, Min inclusive and Max exclusive.</summary>
	public readonly Range<int> YRange => new Range<int>(Top, Bottom);

	public static IntRect FromEdges(int left, int top, int right, int bottom) => new IntRect(left, top, right - left, bottom - top);
	public static IntRect BoundRects(in IntRect a, in IntRect b)
	{
		if (a.IsEmpty) return b;
		if (b.IsEmpty) return a;
		return FromEdges(Math.Min(a.Left, b.Left), Math.Min(a.Top, b.Top), Math.Max(a.Right, b.Right), Math.Max(a.Bottom, b.Bottom));
	}
	public readonly IntRect Inflate(int amount) => new IntRect(X - amount, Y - amount, Width + amount * 2, Height + amount * 2);
	public readonly IntRect Inflate(int x, int y) => new IntRect(X - x, Y - y, Width + x * 2, Height + y * 2);
	public readonly IntRect Offset(in IntVector2 offset) => new IntRect(X + offset.X, Y + offset.Y, Width, Height);
	public readonly bool Contains(in IntVector2 cell) => cell.X >= X && cell.X < X + Width && cell.Y >= Y && cell.Y < Y + Height;
	public readonly bool Contains(int x, int y) => x >= X && x < X + Width && y >= Y && y < Y + Height;
	public readonly bool Contains(in IntRect r) => r.Left >= Left && r.Right <= Right && r.Top >= Top && r.Bottom <= Bottom;
	public readonly bool IntersectsWith(in IntRect r) => r.Left < Right && r.Right > Left && r.Top < Bottom && r.Bottom > Top;

	/// <summary>The cell of this rect nearest to the given cell.</summary>
	public readonly IntVector2 ClampPoint(in IntVector2 cell)
		=> new IntVector2(Math.Min(Math.Max(cell.X, Left), Right - 1), Math.Min(Math.Max(cell.Y, Top), Bottom - 1));
	/// <summary>The fewest orthogonal steps from any cell of this rect to the given cell.</summary>
	public readonly int ManhattanDistanceTo(in IntVector2 cell)
	{
		var c = ClampPoint(cell);
		return Math.Abs(c.X - cell.X) + Math.Abs(c.Y - cell.Y);
	}
	/// <summary>The fewest orthogonal steps between a cell of this rect and a cell of the other.</summary>
	public readonly int ManhattanDistanceTo(in IntRect other)
	{
		int dx = Math.Max(0, Math.Max(other.Left - (Right - 1), Left - (other.Right - 1)));
		int dy = Math.Max(0, Math.Max(other.Top - (Bottom - 1), Top - (other.Bottom - 1)));
		return dx + dy;
	}

	/// <summary>The cells on the inside border of the rect, clockwise from the top-left cell.</summary>
	public readonly IEnumerable<IntVector2> GetBorderCells()
	{
		if (IsEmpty)
			yield break;
		for (int x = Left; x < Right; x++)
			yield return new IntVector2(x, Top);
		for (int y = Top + 1; y < Bottom; y++)
			yield return new IntVector2(Right - 1, y);
		if (Height > 1)
			for (int x = Right - 2; x >= Left; x--)
				yield return new IntVector2(x, Bottom - 1);
		if (Width > 1)
			for (int y = Bottom - 2; y > Top; y--)
				yield return new IntVector2(Left, y);
	}

	/// <summary>The ring of cells just outside the rect, clockwise from the top-left; corners only if asked for.</summary>
	public readonly IEnumerable<IntVector2> GetAdjacentCells(bool includeCorners)
	{
		int left = Left, top = Top, right = Right, bottom = Bottom;
		if (includeCorners) yield return new IntVector2(left - 1, top - 1);
		for (int x = left; x < right; x++) yield return new IntVector2(x, top - 1);
		if (includeCorners) yield return new IntVector2(right, top - 1);
		for (int y = top; y < bottom; y++) yield return new IntVector2(right, y);
		if (includeCorners) yield return new IntVector2(right, bottom);
		for (int x = right - 1; x >= left; x--) yield return new IntVector2(x, bottom);
		if (includeCorners) yield return new IntVector2(left - 1, bottom);
		for (int y = bottom - 1; y >= top; y--) yield return new IntVector2(left - 1, y);
	}

	public readonly Enumerator GetEnumerator() => new Enumerator(this);
	readonly IEnumerator<IntVector2> IEnumerable<IntVector2>.GetEnumerator() => GetEnumerator();
	readonly IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

	/// <summary>Walks the cells row by row, left to right.</summary>
	public struct Enumerator : IEnumerator<IntVector2>
	{
		readonly IntRect _rect;
		int _x, _y;

		public Enumerator(IntRect rect)
		{
			_rect = rect;
			_x = rect.X - 1;
			_y = rect.Y;
		}

		public readonly IntVector2 Current => new IntVector2(_x, _y);
		readonly object IEnumerator.Current => Current;

		public bool MoveNext()
		{
			if (_rect.Width <= 0 || _rect.Height <= 0)
				return false;
			_x++;
			if (_x >= _rect.Right)
			{
				_x = _rect.X;
				_y++;
			}
			return _y < _rect.Bottom;
		}

		public void Reset()
		{
			_x = _rect.X - 1;
			_y = _rect.Y;
		}

		public readonly void Dispose() { }
	}

	public static bool operator ==(IntRect a, IntRect b) => a.Equals(b);
	public static bool operator !=(IntRect a, IntRect b) => !a.Equals(b);
	public static implicit operator Rect(IntRect r) => new Rect(r.X, r.Y, r.Width, r.Height);
	public static implicit operator RotRect(IntRect r) => new RotRect(new Vector2(r.X, r.Y), new Vector2(r.Width, r.Height), Direction.Zero);

	public readonly bool Equals(IntRect o) => X == o.X && Y == o.Y && Width == o.Width && Height == o.Height;
	public override readonly bool Equals(object? obj) => obj is IntRect r && Equals(r);
	public override readonly int GetHashCode() => HashMix.Combine(X, Y, Width, Height);
	public override readonly string ToString() => "(X:" + X + " Y:" + Y + " W:" + Width + " H:" + Height + ")";
}
