// Stands in for the missing Halfling engine: tooltips (Halfling.Gui.Components.ToolTips): the source a tooltip's
// text and rect come from, a widget's own tooltip, and the display that shows one source at a time.
using Halfling.Geometry;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Timing;

namespace Halfling.Gui.Components.ToolTips;

public interface IToolTipSource
{
	ITextProvider TextProvider { get; }
	IRectProvider RectProvider { get; }
	void OnAboutToBeDisplayed();
}

public interface IToolTipDisplay
{
	void SetToolTipSource(IToolTipSource source);
	void ClearToolTipSource(IToolTipSource source);
}

/// <summary>
/// Shows one tooltip source at a time and places the display next to it: the source rect's SourceCorner meets the
/// display's ToolTipCorner, moved by PositionOffset. Displayed and Cleared are raised as the source comes and goes.
/// </summary>
public class ToolTipDisplayController
{
	public Corner SourceCorner { get; set; } = Corner.BottomLeft;
	public Corner ToolTipCorner { get; set; } = Corner.TopLeft;
	public Vector2 PositionOffset { get; set; }
	public float PreferredHorizontalSpace { get; set; }
	public Time Delay { get; set; }

	public IToolTipSource? Source { get; private set; }

	public event EventHandler? Displayed;
	public event EventHandler? Cleared;

	public void SetSource(IToolTipSource source)
	{
		if (ReferenceEquals(Source, source))
			return;
		Source = source ?? throw new ArgumentNullException(nameof(source));
		Displayed?.Invoke(this, EventArgs.Empty);
	}

	public void ClearSource(IToolTipSource source)
	{
		if (!ReferenceEquals(Source, source))
			return;
		Source = null;
		Cleared?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>The text to show now, empty without a source.</summary>
	public string Text => Source?.TextProvider.Text ?? "";

	/// <summary>Where a display of the given size goes for the current source.</summary>
	public Rect GetDisplayRect(Vector2 size)
	{
		if (Source == null)
			return new Rect(0, 0, size.X, size.Y);
		var at = Source.RectProvider.ScreenRect.GetCorner(SourceCorner) + PositionOffset;
		var offset = new Rect(0, 0, size.X, size.Y).GetCorner(ToolTipCorner);
		return new Rect(at.X - offset.X, at.Y - offset.Y, size.X, size.Y);
	}

	public void CopySettingsFrom(ToolTipDisplayController source)
	{
		SourceCorner = source.SourceCorner;
		ToolTipCorner = source.ToolTipCorner;
		PositionOffset = source.PositionOffset;
		PreferredHorizontalSpace = source.PreferredHorizontalSpace;
		Delay = source.Delay;
	}
}
