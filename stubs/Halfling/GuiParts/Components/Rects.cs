// Stands in for the missing Halfling engine: rect providers (Halfling.Gui.Components.Rects) that hand on a
// screen rect, computed from their source each time it is read.
using Halfling.Geometry;

namespace Halfling.Gui.Components.Rects;

public interface IRectProvider
{
	Rect ScreenRect { get; }
}

public enum Corner
{
	TopLeft,
	TopRight,
	BottomLeft,
	BottomRight,
}

public enum InnerRectMode
{
	Stretch,
	Fixed,
	Custom,
	AlwaysCenter,
	AspectRect,
	ScaledParent,
	Relative,
	KeepOriginalSizeCentered,
}

public static class CornerExtensions
{
	public static Vector2 GetCorner(this Rect rect, Corner corner) => corner switch
	{
		Corner.TopLeft => new Vector2(rect.X, rect.Y),
		Corner.TopRight => new Vector2(rect.X + rect.Width, rect.Y),
		Corner.BottomLeft => new Vector2(rect.X, rect.Y + rect.Height),
		_ => new Vector2(rect.X + rect.Width, rect.Y + rect.Height),
	};
}

/// <summary>A rect provider whose rect is set by hand.</summary>
public class SimpleRectProvider : IRectProvider
{
	public SimpleRectProvider(Rect screenRect)
	{
		ScreenRect = screenRect;
	}

	public Rect ScreenRect { get; set; }
}

/// <summary>The source's rect with each edge moved by an offset (positive right/down).</summary>
public class OffsetRectProvider : IRectProvider
{
	public OffsetRectProvider(IRectProvider source, float left, float top, float right, float bottom)
	{
		Source = source ?? throw new ArgumentNullException(nameof(source));
		Left = left;
		Top = top;
		Right = right;
		Bottom = bottom;
	}

	public IRectProvider Source { get; set; }
	public float Left { get; set; }
	public float Top { get; set; }
	public float Right { get; set; }
	public float Bottom { get; set; }

	public Rect ScreenRect
	{
		get
		{
			var r = Source.ScreenRect;
			float x1 = r.X + Left, y1 = r.Y + Top;
			float x2 = r.X + r.Width + Right, y2 = r.Y + r.Height + Bottom;
			return new Rect(x1, y1, x2 - x1, y2 - y1);
		}
	}
}

/// <summary>The source's rect shrunk by a padding on each side.</summary>
public class PaddedRectProvider : IRectProvider
{
	public PaddedRectProvider(IRectProvider source, Borders padding)
	{
		Source = source ?? throw new ArgumentNullException(nameof(source));
		Padding = padding;
	}

	public IRectProvider Source { get; set; }
	public Borders Padding { get; set; }

	public Rect ScreenRect
	{
		get
		{
			var r = Source.ScreenRect;
			var p = Padding;
			return new Rect(r.X + p.Left, r.Y + p.Top, r.Width - p.Left - p.Right, r.Height - p.Top - p.Bottom);
		}
	}
}

/// <summary>
/// Places the widget it is attached to next to a target widget: the target's SourceCorner meets the widget's
/// TargetCorner, moved by PositionOffset. The placement is redone before each frame's input and draw.
/// </summary>
public class WidgetRelativeRectController : WidgetComponent
{
	public WidgetRelativeRectController(Widget relativeTo)
	{
		RelativeTo = relativeTo ?? throw new ArgumentNullException(nameof(relativeTo));
	}

	public Widget RelativeTo { get; set; }
	public Corner SourceCorner { get; set; } = Corner.BottomLeft;
	public Corner TargetCorner { get; set; } = Corner.TopLeft;
	public Vector2 PositionOffset { get; set; }
	public bool RestrictAutoSizeBounds { get; set; }

	/// <summary>The screen location the widget's TargetCorner is put at.</summary>
	public Vector2 TargetLocation => RelativeTo.ScreenRect.GetCorner(SourceCorner) + PositionOffset;

	/// <summary>The widget's screen rect once placed.</summary>
	public Rect ComputeScreenRect(Vector2 size)
	{
		var at = TargetLocation;
		var offset = new Rect(0, 0, size.X, size.Y).GetCorner(TargetCorner);
		return new Rect(at.X - offset.X, at.Y - offset.Y, size.X, size.Y);
	}

	public override void Input() => Place();
	public override void Draw() => Place();

	void Place()
	{
		var widget = Widget;
		if (widget == null)
			return;
		var parentRect = widget.ScreenRect;
		var placed = ComputeScreenRect(new Vector2(parentRect.Width, parentRect.Height));
		if (placed.X != parentRect.X || placed.Y != parentRect.Y)
		{
			var r = widget.Rect;
			widget.Rect = new Rect(r.X + placed.X - parentRect.X, r.Y + placed.Y - parentRect.Y, r.Width, r.Height);
		}
	}

	public override void CopySettingsFrom(WidgetComponent source)
	{
		base.CopySettingsFrom(source);
		if (source is WidgetRelativeRectController c)
		{
			SourceCorner = c.SourceCorner;
			TargetCorner = c.TargetCorner;
			PositionOffset = c.PositionOffset;
			RestrictAutoSizeBounds = c.RestrictAutoSizeBounds;
		}
	}
}
