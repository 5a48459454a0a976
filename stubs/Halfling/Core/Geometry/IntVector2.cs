// Stand-in for the missing Halfling engine: the 2D integer vector IntVector2.
namespace Halfling.Geometry;

/// <summary>A 2D vector of ints (grid cells, pixel sizes).</summary>
public struct IntVector2 : IEquatable<IntVector2>, IComparable<IntVector2>, Halfling.Developer.Editing.IEditable
{
	public int X;
	public int Y;

	/// <summary>Fields (not properties) so that callers can pass them by ref.</summary>
	public static IntVector2 Zero;
	public static IntVector2 One = new IntVector2(1, 1);

	public IntVector2(int x, int y) { X = x; Y = y; }
	public IntVector2(int value) { X = value; Y = value; }

	public readonly int Area => X * Y;
	public readonly float Length => MathF.Sqrt(X * X + Y * Y);
	public readonly int LengthSquared => X * X + Y * Y;
	public readonly IntVector2 Abs => new IntVector2(Math.Abs(X), Math.Abs(Y));
	public readonly IntVector2 Sign => new IntVector2(Math.Sign(X), Math.Sign(Y));
	public readonly Vector2 Center => new Vector2(X + 0.5f, Y + 0.5f);
	public readonly Vector2 ToVector2() => new Vector2(X, Y);

	public readonly int ManhattanDistanceTo(in IntVector2 other) => Math.Abs(other.X - X) + Math.Abs(other.Y - Y);
	/// <summary>The fewest orthogonal steps from this cell to any cell of the rect.</summary>
	public readonly int ManhattanDistanceTo(in IntRect rect) => rect.ManhattanDistanceTo(this);
	public readonly float DistanceTo(in IntVector2 other) => MathF.Sqrt(DistanceSquaredTo(other));
	public readonly int DistanceSquaredTo(in IntVector2 other)
	{
		int dx = other.X - X, dy = other.Y - Y;
		return dx * dx + dy * dy;
	}

	/// <summary>Rotates by a whole number of quarter turns (positive: X toward Y).</summary>
	public readonly IntVector2 Rotate90(int quarterTurns = 1)
	{
		switch (((quarterTurns % 4) + 4) % 4)
		{
			case 1: return new IntVector2(-Y, X);
			case 2: return new IntVector2(-X, -Y);
			case 3: return new IntVector2(Y, -X);
			default: return this;
		}
	}
	public readonly IntVector2 Rotate90Around(in IntVector2 center, int quarterTurns) => (this - center).Rotate90(quarterTurns) + center;
	public readonly IntVector2 Clamp(in IntVector2 min, in IntVector2 max) => new IntVector2(Math.Min(Math.Max(X, min.X), max.X), Math.Min(Math.Max(Y, min.Y), max.Y));

	public static IntVector2 Min(IntVector2 a, IntVector2 b) => new IntVector2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y));
	public static IntVector2 Max(IntVector2 a, IntVector2 b) => new IntVector2(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

	public static IntVector2 operator +(IntVector2 a, IntVector2 b) => new IntVector2(a.X + b.X, a.Y + b.Y);
	public static IntVector2 operator -(IntVector2 a, IntVector2 b) => new IntVector2(a.X - b.X, a.Y - b.Y);
	public static IntVector2 operator -(IntVector2 a) => new IntVector2(-a.X, -a.Y);
	public static IntVector2 operator *(IntVector2 a, IntVector2 b) => new IntVector2(a.X * b.X, a.Y * b.Y);
	public static IntVector2 operator *(IntVector2 a, int s) => new IntVector2(a.X * s, a.Y * s);
	public static IntVector2 operator *(int s, IntVector2 a) => new IntVector2(a.X * s, a.Y * s);
	public static Vector2 operator *(IntVector2 a, float s) => new Vector2(a.X * s, a.Y * s);
	public static Vector2 operator *(float s, IntVector2 a) => new Vector2(a.X * s, a.Y * s);
	public static IntVector2 operator /(IntVector2 a, int s) => new IntVector2(a.X / s, a.Y / s);
	public static IntVector2 operator /(IntVector2 a, IntVector2 b) => new IntVector2(a.X / b.X, a.Y / b.Y);
	public static Vector2 operator /(IntVector2 a, float s) => new Vector2(a.X / s, a.Y / s);
	public static IntVector2 operator %(IntVector2 a, int s) => new IntVector2(a.X % s, a.Y % s);
	public static bool operator ==(IntVector2 a, IntVector2 b) => a.X == b.X && a.Y == b.Y;
	public static bool operator !=(IntVector2 a, IntVector2 b) => !(a == b);

	public static implicit operator Vector2(IntVector2 v) => new Vector2(v.X, v.Y);
	public static implicit operator IntVector2((int X, int Y) t) => new IntVector2(t.X, t.Y);

	public readonly void Deconstruct(out int x, out int y) { x = X; y = Y; }
	public readonly bool Equals(IntVector2 other) => X == other.X && Y == other.Y;
	public override readonly bool Equals(object? obj) => obj is IntVector2 v && Equals(v);
	public override readonly int GetHashCode() => unchecked(X * 73856093 ^ Y * 19349663);
	/// <summary>Orders by Y, then X (row-major).</summary>
	public readonly int CompareTo(in IntVector2 other)
	{
		int c = Y.CompareTo(other.Y);
		return c != 0 ? c : X.CompareTo(other.X);
	}
	readonly int IComparable<IntVector2>.CompareTo(IntVector2 other) => CompareTo(in other);
	public override readonly string ToString() => "(" + X + ", " + Y + ")";

	Halfling.Gui.Quick.EditorFormFactor Halfling.Developer.Editing.IEditable.GetEditorFormFactor(Halfling.Gui.Quick.EditorFactory ef, System.Reflection.MemberInfo? member, string curPath, Halfling.Gui.Quick.EditorFlags flags)
		=> Halfling.Gui.Quick.EditorFormFactor.Inline;

	/// <summary>Edits X and Y as two numbers, side by side, and returns the edited vector.</summary>
	object Halfling.Developer.Editing.IEditable.OnEditorGui(Halfling.Gui.Quick.QuickGui gui, Halfling.Gui.Quick.EditorFactory ef, System.Reflection.MemberInfo? member, string curPath, Halfling.Gui.Quick.EditorFlags flags)
	{
		using (gui.LayoutRegion(Halfling.Gui.LayoutAlgorithms.StretchLeftToRight))
		{
			int x = ef.OnEditorGui(gui, null, X, curPath + ".X", flags, true) is int ex ? ex : X;
			int y = ef.OnEditorGui(gui, null, Y, curPath + ".Y", flags, true) is int ey ? ey : Y;
			return new IntVector2(x, y);
		}
	}
}
