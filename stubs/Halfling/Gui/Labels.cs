// Stands in for the missing Halfling engine: the display widgets of the GUI core (Halfling.Gui): Label, Image,
// ProgressBar, ScrollBar, ToolTipLabel, the text edit fields and SceneViewportWidget.
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Scene2D;
using Halfling.Serialization;

namespace Halfling.Gui;

/// <summary>A text in a (usually invisible) nine-slice; auto-size fits it to the text.</summary>
[ReflectiveSerialization(Explicit = true)]
public class Label : StaticWidget
{
	static Label? s_default;
	public static new Label Default => s_default ??= new Label((Label?)null);

	public Label() : this(Default) { }

	public Label(Label? template) : base((StaticWidget?)null)
	{
		TextRenderer = new WidgetTextRenderer(new ComputedRect(() => NineSlice.InnerScreenRect));
		Components.Add(TextRenderer);
		if (template != null)
			CopySettingsFrom(template);
		else
		{
			// The bare template: no frame, sized to its text.
			NineSlice.Flags = NineSliceFlags.None;
			AutoSize.AutoWidthMode = AutoSizeMode.Fit;
			AutoSize.AutoHeightMode = AutoSizeMode.Fit;
		}
	}

	[Serialize(Optional = true, ReadContentOnly = true)] public WidgetTextRenderer TextRenderer { get; }

	public ITextProvider? TextProvider
	{
		get => TextRenderer.TextProvider;
		set => TextRenderer.TextProvider = value;
	}

	[Serialize(Optional = true)]
	public string Text
	{
		get => TextRenderer.Text;
		set => TextRenderer.Text = value;
	}

	public override Vector2 GetContentsDesiredSize()
	{
		var text = TextRenderer.DesiredScreenSize;
		var b = NineSlice.Borders;
		var own = base.GetContentsDesiredSize();
		return new Vector2(Math.Max(own.X, text.X + b.Horizontal), Math.Max(own.Y, text.Y + b.Vertical));
	}

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is Label l)
		{
			var provider = TextRenderer.TextProvider;
			TextRenderer.CopySettingsFrom(l.TextRenderer);
			TextRenderer.TextProvider = provider;
		}
	}

	public override string ToString() => $"{base.ToString()}: {Text}";
}

/// <summary>A sprite drawn in a nine-slice's inner rect.</summary>
[ReflectiveSerialization(Explicit = true)]
public class Image : StaticWidget
{
	static Image? s_default;
	public static new Image Default => s_default ??= new Image(null, (Image?)null);

	public Image() : this(null, Default) { }

	public Image(ISprite? sprite) : this(sprite, Default) { }

	public Image(Image? template) : this(null, template) { }

	public Image(ISprite? sprite, Image? template) : base((StaticWidget?)null)
	{
		Sprite = new WidgetSingleSprite(new ComputedRect(() => NineSlice.InnerScreenRect));
		Components.Add(Sprite);
		if (template != null)
			CopySettingsFrom(template);
		if (sprite != null)
			Sprite.CopySpriteFrom(sprite);
	}

	[Serialize(Optional = true, ReadContentOnly = true)] public WidgetSingleSprite Sprite { get; }

	/// <summary>The sprite shown; data may give it whole here, or its texture and shader under Sprite.</summary>
	[Serialize(Optional = true)]
	public ISprite? SpriteAsset
	{
		get => Sprite.Sprite;
		set => Sprite.CopySpriteFrom(value);
	}

	public override Vector2 GetContentsDesiredSize()
	{
		var sprite = Sprite.DesiredScreenSize;
		var b = NineSlice.Borders;
		var own = base.GetContentsDesiredSize();
		return new Vector2(Math.Max(own.X, sprite.X + b.Horizontal), Math.Max(own.Y, sprite.Y + b.Vertical));
	}

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is Image i)
			Sprite.CopySettingsFrom(i.Sprite);
	}
}

/// <summary>How a progress bar's fill grows.</summary>
public class ProgressBarFill
{
	public HorizontalFillMode HorizontalFillMode { get; set; }
}

/// <summary>
/// A bar filled to Value (0 to 1): the ProgressNineSlice covers that fraction of the inner rect, from the left
/// or the right (Fill.HorizontalFillMode). EmptyValue marks a second fraction (a goal) on the bar.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class ProgressBar : StaticWidget
{
	static ProgressBar? s_default;
	public static new ProgressBar Default => s_default ??= new ProgressBar((ProgressBar?)null);

	float _value;

	public ProgressBar() : this(Default) { }

	public ProgressBar(ProgressBar? template) : base((StaticWidget?)null)
	{
		ProgressNineSlice = new WidgetNineSlice(new ComputedRect(() => FillScreenRect));
		Components.Add(ProgressNineSlice);
		if (template != null)
			CopySettingsFrom(template);
	}

	[Serialize(Optional = true, ReadContentOnly = true)] public WidgetNineSlice ProgressNineSlice { get; }
	public ProgressBarFill Fill { get; } = new();

	/// <summary>The filled fraction, kept within 0 to 1.</summary>
	[Serialize(Optional = true)]
	public float Value
	{
		get => _value;
		set => _value = value < 0 ? 0 : value > 1 ? 1 : value;
	}

	[Serialize(Optional = true)]
	public float EmptyValue { get; set; }

	/// <summary>The screen rect of the filled part.</summary>
	public Rect FillScreenRect
	{
		get
		{
			var inner = NineSlice.InnerScreenRect;
			float w = inner.Width * _value;
			float x = Fill.HorizontalFillMode == HorizontalFillMode.RightToLeft ? inner.X + inner.Width - w : inner.X;
			return new Rect(x, inner.Y, w, inner.Height);
		}
	}

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is ProgressBar p)
		{
			ProgressNineSlice.CopySettingsFrom(p.ProgressNineSlice);
			Fill.HorizontalFillMode = p.Fill.HorizontalFillMode;
		}
	}
}

/// <summary>A scroll bar or slider: a value between MinValue and MaxValue, raising ValueChanged when it moves.</summary>
[ReflectiveSerialization(Explicit = true)]
public class ScrollBar : StaticWidget
{
	static ScrollBar? s_vertical, s_horizontal, s_slider;
	public static ScrollBar DefaultVertical => s_vertical ??= new ScrollBar(true, null);
	public static ScrollBar DefaultHorizontal => s_horizontal ??= new ScrollBar(false, null);
	public static ScrollBar DefaultHorizontalSlider => s_slider ??= new ScrollBar(false, null);

	float _value, _min, _max = 1;

	public ScrollBar() : this(DefaultVertical) { }

	public ScrollBar(ScrollBar? template) : this(template?.IsVertical ?? true, template) { }

	ScrollBar(bool vertical, ScrollBar? template) : base((StaticWidget?)null)
	{
		IsVertical = vertical;
		if (vertical)
			Width = 16;
		else
			Height = 16;
		if (template != null)
			CopySettingsFrom(template);
	}

	public bool IsVertical { get; private set; }

	public event EventHandler<ValueChangedEventArgs<float>>? ValueChanged;

	public float MinValue
	{
		get => _min;
		set
		{
			_min = value;
			Value = _value;
		}
	}

	public float MaxValue
	{
		get => _max;
		set
		{
			_max = value;
			Value = _value;
		}
	}

	/// <summary>The value, kept between MinValue and MaxValue.</summary>
	public float Value
	{
		get => _value;
		set
		{
			float v = Math.Max(_min, Math.Min(value, Math.Max(_min, _max)));
			if (v == _value)
				return;
			var old = _value;
			_value = v;
			ValueChanged?.Invoke(this, new ValueChangedEventArgs<float>(old, v));
		}
	}

	public float IncrementAmount { get; set; } = 1;
	public float PageSize { get; set; } = 10;

	/// <summary>Steps the value by IncrementAmount (a click on an arrow).</summary>
	public void Increment() => Value += IncrementAmount;
	public void Decrement() => Value -= IncrementAmount;

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is ScrollBar s)
		{
			IsVertical = s.IsVertical;
			IncrementAmount = s.IncrementAmount;
			PageSize = s.PageSize;
		}
	}
}

/// <summary>A label that shows the tooltip of one source at a time (a tooltip display).</summary>
[ReflectiveSerialization(Explicit = true)]
public class ToolTipLabel : Label, IToolTipDisplay
{
	static ToolTipLabel? s_default;
	public static new ToolTipLabel Default => s_default ??= new ToolTipLabel((ToolTipLabel?)null);

	public ToolTipLabel() : this(Default) { }

	public ToolTipLabel(ToolTipLabel? template) : base((Label?)null)
	{
		ToolTipDisplayController = new ToolTipDisplayController();
		SelfActive = false;
		if (template != null)
			CopySettingsFrom(template);
		SelfActive = false;
	}

	public ToolTipDisplayController ToolTipDisplayController { get; }

	public IToolTipSource? ToolTipSource => ToolTipDisplayController.Source;

	/// <summary>Shows a source's tooltip: its text, placed by the display controller next to the source's rect.</summary>
	public void SetToolTipSource(IToolTipSource source)
	{
		source.OnAboutToBeDisplayed();
		ToolTipDisplayController.SetSource(source);
		TextProvider = source.TextProvider;
		var size = AutoSize.DesiredScreenSize;
		ScreenRect = ToolTipDisplayController.GetDisplayRect(size);
		SelfActive = true;
	}

	public void ClearToolTipSource(IToolTipSource source)
	{
		if (!ReferenceEquals(ToolTipDisplayController.Source, source))
			return;
		ToolTipDisplayController.ClearSource(source);
		SelfActive = false;
	}

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is ToolTipLabel t)
			ToolTipDisplayController.CopySettingsFrom(t.ToolTipDisplayController);
	}
}

/// <summary>The selection (caret and range) of a text field.</summary>
public class TextSelection
{
	readonly TextEditField _field;

	internal TextSelection(TextEditField field)
	{
		_field = field;
	}

	public int CaretIndex { get; set; }
	public int SelectionStart { get; set; }
	public int SelectionLength { get; set; }

	public void PutCaretAtEndOfText()
	{
		CaretIndex = _field.Text.Length;
		SelectionStart = CaretIndex;
		SelectionLength = 0;
	}

	public void SelectAll()
	{
		SelectionStart = 0;
		SelectionLength = _field.Text.Length;
		CaretIndex = SelectionLength;
	}
}

/// <summary>The text shown inside a text field, with its renderers for enabled and disabled states.</summary>
public class InternalTextField
{
	internal InternalTextField(IRectProvider rect)
	{
		StateEnabledTextRenderer = new WidgetTextRenderer(rect);
		StateDisabledTextRenderer = new WidgetTextRenderer(rect);
	}

	public WidgetTextRenderer StateEnabledTextRenderer { get; }
	public WidgetTextRenderer StateDisabledTextRenderer { get; }
}

/// <summary>
/// A text entry field. There is no keyboard here: Text is set, or TypeText types (through the char filter and
/// the length limit), raising TextChanged.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class TextEditField : LayoutBox
{
	public enum Style
	{
		SingleLine,
		Password,
		MultiLine,
		Multiline = MultiLine,
		MultiLineWrapped,
		ModernDetail,
		MonoFont,
	}

	static TextEditField? s_single, s_password, s_multi, s_wrapped;
	public static TextEditField DefaultSingleLine => s_single ??= new TextEditField(Style.SingleLine, null);
	public static TextEditField DefaultSingleLinePassword => s_password ??= new TextEditField(Style.Password, null);
	public static TextEditField DefaultMultiLine => s_multi ??= new TextEditField(Style.MultiLine, null);
	public static TextEditField DefaultMultiLineWrapped => s_wrapped ??= new TextEditField(Style.MultiLineWrapped, null);

	public static TextEditField GetDefault(Style style) => style switch
	{
		Style.Password => DefaultSingleLinePassword,
		Style.MultiLine => DefaultMultiLine,
		Style.MultiLineWrapped => DefaultMultiLineWrapped,
		_ => DefaultSingleLine,
	};

	readonly SimpleTextProvider _text = new("");

	public TextEditField() : this(Style.SingleLine) { }

	public TextEditField(Style style) : this(style, GetDefault(style)) { }

	public TextEditField(TextEditField? template) : this(template?.FieldStyle ?? Style.SingleLine, template) { }

	TextEditField(Style style, TextEditField? template) : base((LayoutBox?)null)
	{
		FieldStyle = style;
		var inner = new ComputedRect(() => RemainderScreenRect);
		InternalTextField = new InternalTextField(inner);
		Components.Add(InternalTextField.StateEnabledTextRenderer);
		Components.Add(InternalTextField.StateDisabledTextRenderer);
		InternalTextField.StateEnabledTextRenderer.TextProvider = _text;
		InternalTextField.StateDisabledTextRenderer.TextProvider = _text;
		TextEditController = new WidgetTextEditController
		{
			MultiLine = style is Style.MultiLine or Style.MultiLineWrapped,
			WrapText = style == Style.MultiLineWrapped,
			Password = style == Style.Password,
		};
		FocusController = new WidgetMouseFocusController();
		Components.Add(FocusController);
		// The text scrolls in the field when it is longer than the field: the scroll bars hold where.
		ScrollBarController = new WidgetScrollBarController
		{
			VerticalScrollBar = new ScrollBar(ScrollBar.DefaultVertical),
			HorizontalScrollBar = new ScrollBar(ScrollBar.DefaultHorizontal),
		};
		TextSelection = new TextSelection(this);
		_text.TextChanged += (_, e) => TextChanged?.Invoke(this, e);
		SelfInputActivated += (_, _) => UpdateRenderers();
		SelfInputDeactivated += (_, _) => UpdateRenderers();
		UpdateRenderers();
		if (template != null)
			CopySettingsFrom(template);
	}

	public Style FieldStyle { get; }
	public InternalTextField InternalTextField { get; }
	public WidgetTextEditController TextEditController { get; }
	public WidgetMouseFocusController FocusController { get; }
	public WidgetScrollBarController ScrollBarController { get; }
	public TextSelection TextSelection { get; }
	public WidgetTextRenderer StateEnabledTextRenderer => InternalTextField.StateEnabledTextRenderer;
	public WidgetTextRenderer StateDisabledTextRenderer => InternalTextField.StateDisabledTextRenderer;

	/// <summary>The longest text the field takes (0: no limit).</summary>
	public int MaxTextLength { get; set; }

	public bool BlockOtherInputWhileFocused { get; set; }

	public event EventHandler<ValueChangedEventArgs<string>>? TextChanged;

	/// <summary>The text; setting it cuts it to MaxTextLength.</summary>
	public string Text
	{
		get => _text.Text;
		set
		{
			value ??= "";
			if (MaxTextLength > 0 && value.Length > MaxTextLength)
				value = value.Substring(0, MaxTextLength);
			_text.Text = value;
		}
	}

	/// <summary>Types text at the end, as the keyboard would: through the char filter and the length limit.</summary>
	public void TypeText(string typed)
	{
		if (!CanTakeClick)
			return;
		Text += TextEditController.Filter(typed ?? "");
		TextSelection.PutCaretAtEndOfText();
	}

	void UpdateRenderers()
	{
		StateEnabledTextRenderer.SelfActive = SelfInputActive;
		StateDisabledTextRenderer.SelfActive = !SelfInputActive;
	}

	public override Vector2 GetContentsDesiredSize()
	{
		var text = StateEnabledTextRenderer.DesiredScreenSize;
		var own = base.GetContentsDesiredSize();
		return new Vector2(Math.Max(own.X, text.X), Math.Max(own.Y, text.Y));
	}

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is TextEditField t)
		{
			StateEnabledTextRenderer.CopySettingsFrom(t.StateEnabledTextRenderer);
			StateDisabledTextRenderer.CopySettingsFrom(t.StateDisabledTextRenderer);
			StateEnabledTextRenderer.TextProvider = _text;
			StateDisabledTextRenderer.TextProvider = _text;
			TextEditController.CopySettingsFrom(t.TextEditController);
			ScrollBarController.CopySettingsFrom(t.ScrollBarController);
			MaxTextLength = t.MaxTextLength;
			BlockOtherInputWhileFocused = t.BlockOtherInputWhileFocused;
		}
		UpdateRenderers();
	}
}

/// <summary>A text field holding a whole number between MinValue and MaxValue.</summary>
[ReflectiveSerialization(Explicit = true)]
public class IntEditField : TextEditField
{
	int _value;

	public IntEditField() : base(DefaultSingleLine)
	{
		TextEditController.CharFilter = c => char.IsDigit(c) || c == '-' ? c : '\0';
		TextChanged += (_, _) =>
		{
			if (int.TryParse(Text, out var v))
				SetValue(Math.Max(MinValue, Math.Min(MaxValue, v)));
		};
		Text = "0";
	}

	public int MinValue { get; set; } = int.MinValue;
	public int MaxValue { get; set; } = int.MaxValue;

	/// <summary>Raised when the value changes, typed or set.</summary>
	public event EventHandler<ValueChangedEventArgs<int>>? ValueChanged;

	public int Value
	{
		get => _value;
		set
		{
			SetValue(Math.Max(MinValue, Math.Min(MaxValue, value)));
			Text = _value.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}
	}

	void SetValue(int value)
	{
		if (_value == value)
			return;
		var old = _value;
		_value = value;
		ValueChanged?.Invoke(this, new ValueChangedEventArgs<int>(old, value));
	}
}

/// <summary>How a viewport widget draws its scene.</summary>
public class ViewportController
{
	public bool UseRenderTarget { get; set; }
	public bool RenderTargetDepthStencil { get; set; }
	public bool EnableViewportInput { get; set; } = true;
}

/// <summary>
/// A widget that shows a scene viewport; its screen rect is the viewport's area. Each frame it gives the
/// viewport that rect (in pixels) and draws it, from a renderer among its components (so components added
/// before or after it draw under or over the scene), and passes it the input while EnableViewportInput.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class SceneViewportWidget : StaticWidget
{
	public SceneViewportWidget() : this(null) { }

	public SceneViewportWidget(SceneViewport? viewport) : base(StaticWidget.Default)
	{
		Viewport = viewport;
		Components.Add(new WidgetDelegatedRenderer(OnDrawViewport, this));
	}

	public SceneViewport? Viewport { get; set; }
	public ViewportController ViewportController { get; } = new();

	/// <summary>The widget's screen rect in pixels.</summary>
	IntRect PixelScreenRect => (IntRect)(Root?.TransformToPixels(ScreenRect) ?? ScreenRect);

	void OnDrawViewport(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
	{
		if (Viewport == null)
			return;
		Viewport.ScreenRect = pixelRect;
		Viewport.Draw();
	}

	protected override void OnInput()
	{
		if (Viewport == null || !ViewportController.EnableViewportInput)
			return;
		Viewport.ScreenRect = PixelScreenRect;
		Viewport.Input();
	}
}
