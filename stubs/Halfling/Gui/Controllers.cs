// Stands in for the missing Halfling engine: the smaller parts the GUI core's widgets carry (Halfling.Gui):
// click and input-state audio, scroll bar rules, inner image rects and text edit rules.
using Halfling.Audio;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui.Components;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Input;

namespace Halfling.Gui;

/// <summary>The sound played when a button is clicked, and the audio group it plays in.</summary>
public class WidgetClickAudio
{
	public Sound? Sound { get; set; }
	public AudioGroup? AudioGroup { get; set; }

	public void CopySettingsFrom(WidgetClickAudio source)
	{
		Sound = source.Sound;
		AudioGroup = source.AudioGroup;
	}
}

/// <summary>The sounds played when a dynamic widget changes input state.</summary>
public class WidgetInputStateAudio
{
	public Sound? HighlightedSound { get; set; }
	public Sound? PressedSound { get; set; }
	public AudioGroup? AudioGroup { get; set; }

	public void CopySettingsFrom(WidgetInputStateAudio source)
	{
		HighlightedSound = source.HighlightedSound;
		PressedSound = source.PressedSound;
		AudioGroup = source.AudioGroup;
	}
}

/// <summary>When a scroll box shows its scroll bars.</summary>
public class WidgetScrollBarController
{
	public ScrollBarShowMode ShowVertical { get; set; } = ScrollBarShowMode.Auto;
	public ScrollBarShowMode ShowHorizontal { get; set; } = ScrollBarShowMode.Never;
	public ScrollBar? VerticalScrollBar { get; set; }
	public ScrollBar? HorizontalScrollBar { get; set; }

	internal static bool Shows(ScrollBarShowMode mode, float contents, float view) => mode switch
	{
		ScrollBarShowMode.Always => true,
		ScrollBarShowMode.Auto => contents > view,
		_ => false,
	};

	public void CopySettingsFrom(WidgetScrollBarController source)
	{
		ShowVertical = source.ShowVertical;
		ShowHorizontal = source.ShowHorizontal;
	}
}

/// <summary>Scrolls a scroll box with the mouse wheel (there is no wheel here: Scroll does it).</summary>
public class WidgetScrollWheelController
{
	public bool SelfActive { get; set; } = true;
	public float ScrollAmount { get; set; } = 30;

	/// <summary>How far one wheel step scrolls (negative: the other way).</summary>
	public float IncrementAmount { get => ScrollAmount; set => ScrollAmount = value; }
}

/// <summary>
/// Splits a widget's area into an inner rect (for an image or icon) and the remainder (for the text):
/// the inner rect is InnerRectSize at the left, or the whole area, as InnerRectMode says.
/// </summary>
public class WidgetInnerRectController : IRectProvider, IDesiredSizeProvider
{
	readonly IRectProvider _source;

	public WidgetInnerRectController(IRectProvider source)
	{
		_source = source;
		RemainderRect = new FuncRect(() => ComputeRemainder());
	}

	public InnerRectMode InnerRectMode { get; set; } = InnerRectMode.Stretch;
	public Vector2 InnerRectSize { get; set; }
	public Borders BorderPadding { get; set; }
	public Borders RemainderPadding { get; set; }

	/// <summary>What the remainder's contents (the text) want, added beside the inner rect in the desired size.</summary>
	public IDesiredSizeProvider? RemainderContentsDesiredSizeProvider { get; set; }

	/// <summary>The rect beside the inner rect.</summary>
	public IRectProvider RemainderRect { get; }

	/// <summary>The inner rect on screen.</summary>
	public Rect ScreenRect
	{
		get
		{
			var area = BorderPadding.ShrinkRect(_source.ScreenRect);
			switch (InnerRectMode)
			{
				case InnerRectMode.Fixed:
				case InnerRectMode.Custom:
					return new Rect(area.X, area.Y + (area.Height - InnerRectSize.Y) / 2, InnerRectSize.X, InnerRectSize.Y);
				case InnerRectMode.AlwaysCenter:
				case InnerRectMode.KeepOriginalSizeCentered:
					return new Rect(area.X + (area.Width - InnerRectSize.X) / 2, area.Y + (area.Height - InnerRectSize.Y) / 2, InnerRectSize.X, InnerRectSize.Y);
				case InnerRectMode.AspectRect:
				case InnerRectMode.ScaledParent:
				{
					float side = Math.Min(area.Width, area.Height);
					return new Rect(area.X + (area.Width - side) / 2, area.Y + (area.Height - side) / 2, side, side);
				}
				default:
					return area;
			}
		}
	}

	Rect ComputeRemainder()
	{
		var area = BorderPadding.ShrinkRect(_source.ScreenRect);
		if (InnerRectMode is InnerRectMode.Fixed or InnerRectMode.Custom)
			area = new Rect(area.X + InnerRectSize.X, area.Y, area.Width - InnerRectSize.X, area.Height);
		return RemainderPadding.ShrinkRect(area);
	}

	public Vector2 DesiredScreenSize
	{
		get
		{
			var inner = InnerRectSize;
			var rest = RemainderContentsDesiredSizeProvider?.DesiredScreenSize ?? default;
			float w = BorderPadding.Horizontal + inner.X + (rest.X > 0 ? rest.X + RemainderPadding.Horizontal : 0);
			float h = BorderPadding.Vertical + Math.Max(inner.Y, rest.Y > 0 ? rest.Y + RemainderPadding.Vertical : 0);
			return new Vector2(w, h);
		}
	}

	public void CopySettingsFrom(WidgetInnerRectController source)
	{
		InnerRectMode = source.InnerRectMode;
		InnerRectSize = source.InnerRectSize;
		BorderPadding = source.BorderPadding;
		RemainderPadding = source.RemainderPadding;
	}

	sealed class FuncRect : IRectProvider
	{
		readonly Func<Rect> _get;
		public FuncRect(Func<Rect> get) => _get = get;
		public Rect ScreenRect => _get();
	}
}

/// <summary>How a text field edits: the characters it takes.</summary>
public class WidgetTextEditController
{
	public CharFilter? CharFilter { get; set; }
	public bool MultiLine { get; set; }
	public bool Password { get; set; }
	public bool WrapText { get; set; }

	/// <summary>Keeps only the characters the filter allows.</summary>
	public string Filter(string text)
	{
		if (CharFilter == null)
			return text;
		var sb = new System.Text.StringBuilder(text.Length);
		foreach (var c in text)
		{
			var kept = CharFilter(c);
			if (kept != '\0')
				sb.Append(kept);
		}
		return sb.ToString();
	}

	public void CopySettingsFrom(WidgetTextEditController source)
	{
		CharFilter = source.CharFilter;
		MultiLine = source.MultiLine;
		Password = source.Password;
		WrapText = source.WrapText;
	}
}
