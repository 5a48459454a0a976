// Stands in for the missing Halfling engine: the plain value types of the GUI core (Halfling.Gui): nine-slice
// flags, auto-size modes, docking, input blocking, sprite scaling, anchor presets and borders.
// Several names of one enum mean the same rule: the game's files use them interchangeably.
using Halfling.Geometry;

namespace Halfling.Gui;

/// <summary>Which pieces of a nine-slice are drawn (and a few drawing options).</summary>
[Flags]
public enum NineSliceFlags
{
	None = 0,
	Without = None,
	TopLeft = 1 << 0,
	Top = 1 << 1,
	TopRight = 1 << 2,
	Left = 1 << 3,
	Center = 1 << 4,
	Right = 1 << 5,
	BottomLeft = 1 << 6,
	Bottom = 1 << 7,
	BottomRight = 1 << 8,
	Edges = Top | Left | Right | Bottom,
	Border = Edges,
	HasCorners = TopLeft | TopRight | BottomLeft | BottomRight,
	All = Edges | Center,
	NoFill = Edges,
	NoTop = All & ~Top,
	NoBottom = All & ~Bottom,
	WithoutTop = NoTop,
	WithoutRight = All & ~Right,
	WithoutTopRight = All & ~(Top | Right),
	SideLines = Left | Right,
	HorzLine = Top | Bottom,
	StretchHorizontalCenter = 1 << 9,
	Blurred = 1 << 10,
	BlockInputOnTransparent = 1 << 11,
	ROpacity = 1 << 12,
	Corner112233 = 1 << 13,
	GridTopLeft = 1 << 14,
	GridTopRight = 1 << 15,
	GridBottomLeft = 1 << 16,
	GridBottomRight = 1 << 17,
	GridInnerLeft = 1 << 18,
	GridInnerTop = 1 << 19,
	GridInnerRight = 1 << 20,
	GridInnerBottom = 1 << 21,
	GridInnerCenter = 1 << 22,
}

/// <summary>
/// How auto-size sets a widget's width or height from its contents: not at all, to the contents (growing
/// and shrinking), only growing to fit the contents, or filling the parent's area.
/// </summary>
public enum AutoSizeMode
{
	None = 0,
	Disabled = None,

	Fit = 1,
	Enable = Fit,
	Enabled = Fit,
	Auto = Fit,
	Both = Fit,
	FitWidget = Fit,
	Shrink = Fit,
	AutoShrink = Fit,
	ShrinkToFit = Fit,
	ShrinkHeight = Fit,
	GrowAndShrink = Fit,
	ShrinkAndGrow = Fit,
	Children = Fit,
	Captions = Fit,
	Content = Fit,
	ContentSize = Fit,
	ToContent = Fit,
	FitToChildren = Fit,
	FillContents = Fit,
	AutoSizeToContents = Fit,
	Measure = Fit,
	Wrap = Fit,
	WrapContents = Fit,
	Immediate = Fit,
	OnLayoutDownAndResizing = Fit,

	Grow = 2,
	AllowGrow = Grow,
	OnlyGrow = Grow,
	GrowOnly = Grow,
	Expand = Grow,
	ExpandToFitChildren = Grow,
	GrowToFitChildren = Grow,
	NormalAndGrow = Grow,
	EnclosePositiveSize = Grow,
	IncludeWithBounds = Grow,

	FillParent = 3,
	Fill = FillParent,
	STRETCH = FillParent,
	ResizeParent = FillParent,
}

/// <summary>Which edge of its parent's area a docked child sticks to.</summary>
public enum DockMode
{
	None,
	Left,
	Top,
	Right,
	Bottom,
	Fill,
}

/// <summary>Whether a widget stops input from reaching what lies under it.</summary>
public enum InputBlockMode
{
	Normal,
	Block = Normal,
	Blocking = Normal,
	Blocker = Normal,
	All,
	BlockInputAndEvents = All,
	BlocksInputFromChildren,
	None,
	Never = None,
	PassThru = None,
}

/// <summary>How a sprite is fitted into the rect it is drawn in.</summary>
public enum SpriteScaleMode
{
	Stretch,
	Full = Stretch,
	NonUniformToFit = Stretch,
	CEGUIStyle = Stretch,
	Fit,
	FitInside = Fit,
	ContainInside = Fit,
	MaxFit = Fit,
	FitOutside,
	AspectFill = FitOutside,
	FitAspectFill = FitOutside,
	UniformMax = FitOutside,
}

public enum HorizontalFillMode
{
	LeftToRight,
	RightToLeft,
}

/// <summary>Anchor rects (fractions of the parent's area: x, y, width, height) for the usual placements.</summary>
public static class AnchorPresets
{
	public static Rect TopLeft => new Rect(0, 0, 0, 0);
	public static Rect TopCenter => new Rect(0.5f, 0, 0, 0);
	public static Rect TopRight => new Rect(1, 0, 0, 0);
	public static Rect CenterLeft => new Rect(0, 0.5f, 0, 0);
	public static Rect Center => new Rect(0.5f, 0.5f, 0, 0);
	public static Rect CenterRight => new Rect(1, 0.5f, 0, 0);
	public static Rect BottomLeft => new Rect(0, 1, 0, 0);
	public static Rect BottomCenter => new Rect(0.5f, 1, 0, 0);
	public static Rect BottomRight => new Rect(1, 1, 0, 0);
	public static Rect TopStretch => new Rect(0, 0, 1, 0);
	public static Rect BottomStretch => new Rect(0, 1, 1, 0);
	public static Rect LeftStretch => new Rect(0, 0, 0, 1);
	public static Rect RightStretch => new Rect(1, 0, 0, 1);
	public static Rect Fill => new Rect(0, 0, 1, 1);
}

/// <summary>Widths of the four sides of a frame: padding, bleed, borders.</summary>
public struct Borders : IEquatable<Borders>
{
	public float Left;
	public float Top;
	public float Right;
	public float Bottom;

	public Borders(float all) : this(all, all, all, all) { }

	public Borders(float left, float top, float right, float bottom)
	{
		Left = left;
		Top = top;
		Right = right;
		Bottom = bottom;
	}

	public static Borders Zero => default;

	public float Horizontal => Left + Right;
	public float Vertical => Top + Bottom;
	public Vector2 Size => new Vector2(Left + Right, Top + Bottom);

	/// <summary>The rect shrunk by these borders.</summary>
	public Rect ShrinkRect(Rect r) => new Rect(r.X + Left, r.Y + Top, r.Width - Left - Right, r.Height - Top - Bottom);

	/// <summary>The rect grown by these borders.</summary>
	public Rect ExtendRect(Rect r) => new Rect(r.X - Left, r.Y - Top, r.Width + Left + Right, r.Height + Top + Bottom);

	public static Borders operator +(Borders a, Borders b) => new Borders(a.Left + b.Left, a.Top + b.Top, a.Right + b.Right, a.Bottom + b.Bottom);
	public static Borders operator -(Borders a, Borders b) => new Borders(a.Left - b.Left, a.Top - b.Top, a.Right - b.Right, a.Bottom - b.Bottom);
	public static Borders operator -(Borders a) => new Borders(-a.Left, -a.Top, -a.Right, -a.Bottom);
	public static Borders operator *(Borders a, float f) => new Borders(a.Left * f, a.Top * f, a.Right * f, a.Bottom * f);
	public static Borders operator *(float f, Borders a) => a * f;
	public static Borders operator /(Borders a, float f) => new Borders(a.Left / f, a.Top / f, a.Right / f, a.Bottom / f);
	public static bool operator ==(Borders a, Borders b) => a.Equals(b);
	public static bool operator !=(Borders a, Borders b) => !a.Equals(b);

	public bool Equals(Borders o) => Left == o.Left && Top == o.Top && Right == o.Right && Bottom == o.Bottom;
	public override bool Equals(object? obj) => obj is Borders b && Equals(b);
	public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);
	public override string ToString() => $"({Left}, {Top}, {Right}, {Bottom})";
}
