// Stands in for the missing Halfling engine: the parts every widget carries (Halfling.Gui): auto-size and
// render settings and tooltips.
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;

namespace Halfling.Gui;

public partial class Widget
{
	/// <summary>How a widget is drawn: a color multiplied in, and a transform around an anchor.</summary>
	public class WidgetRenderSettings
	{
		public Color ColorScale { get; set; } = new Color(1f, 1f, 1f, 1f);

		/// <summary>The point (fractions of the widget's rect) that scaling and rotation keep in place.</summary>
		public Vector2 TransformAnchor { get; set; } = new Vector2(0.5f, 0.5f);

		public Vector2 ScaleFactor { get; set; } = new Vector2(1f, 1f);
		public float Rotation { get; set; }
		public RenderPerformanceMode PerformanceMode { get; set; }

		public void CopySettingsFrom(WidgetRenderSettings source)
		{
			ColorScale = source.ColorScale;
			TransformAnchor = source.TransformAnchor;
			ScaleFactor = source.ScaleFactor;
			Rotation = source.Rotation;
			PerformanceMode = source.PerformanceMode;
		}
	}
}

/// <summary>
/// Sets a widget's width and height from the size its contents want (the DesiredSizeProvider, or the
/// widget's own contents), plus padding, within the min and max, keeping the Anchor point in place.
/// It is itself a desired-size provider: the size it would give the widget.
/// </summary>
public class WidgetAutoSize : IDesiredSizeProvider
{
	readonly Widget _widget;

	public WidgetAutoSize(Widget widget)
	{
		_widget = widget;
	}

	public Widget Widget => _widget;
	public AutoSizeMode AutoWidthMode { get; set; }
	public AutoSizeMode AutoHeightMode { get; set; }
	public float WidthPadding { get; set; }
	public float HeightPadding { get; set; }
	public float MinWidth { get; set; }
	public float MinHeight { get; set; }
	public float MaxWidth { get; set; } = float.MaxValue;
	public float MaxHeight { get; set; } = float.MaxValue;

	/// <summary>The point (fractions of the rect) that stays in place when the size changes.</summary>
	public Vector2 Anchor { get; set; }

	/// <summary>Where the contents' wanted size comes from; when null, the widget's own contents.</summary>
	public IDesiredSizeProvider? DesiredSizeProvider { get; set; }

	/// <summary>The area the widget is kept inside when it grows (null: no limit).</summary>
	public IRectProvider? Bounds { get; set; }

	/// <summary>Leaves this widget out of its parent's auto-size.</summary>
	public bool IgnoreForParentAutoSize { get; set; }

	public bool IsEnabled => AutoWidthMode != AutoSizeMode.None || AutoHeightMode != AutoSizeMode.None;

	/// <summary>The contents' size plus padding, within the min and max.</summary>
	public Vector2 DesiredScreenSize
	{
		get
		{
			var provider = DesiredSizeProvider;
			var contents = provider != null && !ReferenceEquals(provider, this) && !ReferenceEquals(provider, _widget)
				? provider.DesiredScreenSize
				: _widget.GetContentsDesiredSize();
			float w = Clamp(contents.X + WidthPadding, MinWidth, MaxWidth);
			float h = Clamp(contents.Y + HeightPadding, MinHeight, MaxHeight);
			return new Vector2(w, h);
		}
	}

	public float DesiredScreenWidth => DesiredScreenSize.X;
	public float DesiredScreenHeight => DesiredScreenSize.Y;

	static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;

	/// <summary>Resizes the widget by the modes; called during layout.</summary>
	public void Apply()
	{
		if (!IsEnabled)
			return;
		var rect = _widget.Rect;
		var desired = DesiredScreenSize;
		var container = _widget.ContainerScreenRect;
		float w = NewSize(AutoWidthMode, rect.Width, desired.X, container.Width - rect.X);
		float h = NewSize(AutoHeightMode, rect.Height, desired.Y, container.Height - rect.Y);
		if (Bounds != null)
		{
			var b = Bounds.ScreenRect;
			w = Math.Min(w, Math.Max(b.Width, 0));
			h = Math.Min(h, Math.Max(b.Height, 0));
		}
		if (w == rect.Width && h == rect.Height)
			return;
		float x = rect.X + (rect.Width - w) * Anchor.X;
		float y = rect.Y + (rect.Height - h) * Anchor.Y;
		_widget.Rect = new Rect(x, y, w, h);
	}

	static float NewSize(AutoSizeMode mode, float current, float desired, float fill) => mode switch
	{
		AutoSizeMode.Fit => desired,
		AutoSizeMode.Grow => Math.Max(current, desired),
		AutoSizeMode.FillParent => Math.Max(fill, 0),
		_ => current,
	};

	public void CopySettingsFrom(WidgetAutoSize source)
	{
		AutoWidthMode = source.AutoWidthMode;
		AutoHeightMode = source.AutoHeightMode;
		WidthPadding = source.WidthPadding;
		HeightPadding = source.HeightPadding;
		MinWidth = source.MinWidth;
		MinHeight = source.MinHeight;
		MaxWidth = source.MaxWidth;
		MaxHeight = source.MaxHeight;
		Anchor = source.Anchor;
		IgnoreForParentAutoSize = source.IgnoreForParentAutoSize;
		Bounds ??= source.Bounds;
	}
}

/// <summary>
/// A widget's tooltip: the text shown over the widget, or the input-disabled text while the widget takes no
/// input (when one is set). It is the tooltip source a tooltip display shows.
/// </summary>
public class WidgetToolTips : IToolTipSource
{
	static readonly SimpleTextProvider s_empty = new("");
	readonly Widget _widget;

	public WidgetToolTips(Widget widget)
	{
		_widget = widget;
	}

	public Widget Widget => _widget;
	public bool SelfActive { get; set; } = true;

	/// <summary>The normal text.</summary>
	public ITextProvider? TextProvider { get; set; }

	/// <summary>The text while the widget takes no input; the normal one when null.</summary>
	public ITextProvider? InputDisabledTextProvider { get; set; }

	public string? Text
	{
		get => TextProvider?.Text;
		set => TextProvider = value == null ? null : new SimpleTextProvider(value);
	}

	public string? InputDisabledText
	{
		get => InputDisabledTextProvider?.Text;
		set => InputDisabledTextProvider = value == null ? null : new SimpleTextProvider(value);
	}

	/// <summary>The text provider in force now.</summary>
	public ITextProvider? CurrentTextProvider =>
		!_widget.CanTakeClick && InputDisabledTextProvider != null ? InputDisabledTextProvider : TextProvider;

	/// <summary>Whether there is a tooltip to show.</summary>
	public bool HasText => SelfActive && !string.IsNullOrEmpty(CurrentTextProvider?.Text);

	public event EventHandler? AboutToBeDisplayed;

	ITextProvider IToolTipSource.TextProvider => CurrentTextProvider ?? s_empty;
	IRectProvider IToolTipSource.RectProvider => _widget;

	public void OnAboutToBeDisplayed() => AboutToBeDisplayed?.Invoke(this, EventArgs.Empty);

	/// <summary>Shows this tooltip on the widget's display (its own, or its root's), as hovering would.</summary>
	public bool Show()
	{
		var display = _widget.ToolTipDisplay ?? _widget.Root?.ToolTipDisplay;
		if (display == null || !HasText)
			return false;
		display.SetToolTipSource(this);
		return true;
	}

	/// <summary>Takes this tooltip off the display.</summary>
	public void Hide()
	{
		var display = _widget.ToolTipDisplay ?? _widget.Root?.ToolTipDisplay;
		display?.ClearToolTipSource(this);
	}

	public void CopySettingsFrom(WidgetToolTips source)
	{
		SelfActive = source.SelfActive;
	}
}
