// Stands in for the missing Halfling engine: the clickable widgets of the GUI core (Halfling.Gui): Button,
// ImageButton, the selectable buttons (ToggleButton, ToggledImageButton, SelectableButton) and list items.
// There is no pointing device: PerformClick() clicks a button as the mouse would (only while it takes input),
// PerformDoubleClick() double-clicks a list item.
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Input;
using Halfling.Serialization;

namespace Halfling.Gui;

/// <summary>A button: a dynamic widget with a text (one renderer per input state) that raises Clicked.</summary>
[ReflectiveSerialization(Explicit = true)]
public class Button : DynamicWidget
{
	static Button? s_default;
	public static new Button Default => s_default ??= new Button((Button?)null);

	ITextProvider? _textProvider;

	public Button() : this(Default) { }

	public Button(Button? template) : base((DynamicWidget?)null)
	{
		StateNormalTextRenderer = new WidgetTextRenderer(StateNormalNineSlice);
		StateHighlightedTextRenderer = new WidgetTextRenderer(StateHighlightedNineSlice);
		StatePressedTextRenderer = new WidgetTextRenderer(StatePressedNineSlice);
		StateDisabledTextRenderer = new WidgetTextRenderer(StateDisabledNineSlice);
		Components.Add(StateNormalTextRenderer);
		Components.Add(StateHighlightedTextRenderer);
		Components.Add(StatePressedTextRenderer);
		Components.Add(StateDisabledTextRenderer);
		ClickController = new WidgetClickController();
		ClickController.Clicked += (_, e) => RaiseClicked(e);
		Components.Add(ClickController);
		UpdateStateComponents();
		if (template != null)
			CopySettingsFrom(template);
	}

	[Serialize(Optional = true, ReadContentOnly = true)] public WidgetTextRenderer StateNormalTextRenderer { get; }
	[Serialize(Optional = true, ReadContentOnly = true)] public WidgetTextRenderer StateHighlightedTextRenderer { get; }
	[Serialize(Optional = true, ReadContentOnly = true)] public WidgetTextRenderer StatePressedTextRenderer { get; }
	[Serialize(Optional = true, ReadContentOnly = true)] public WidgetTextRenderer StateDisabledTextRenderer { get; }
	public WidgetClickController ClickController { get; }
	public WidgetClickAudio ClickAudio { get; } = new();

	/// <summary>A key that clicks the button when pressed (held by its input state controller).</summary>
	public IInputButton? Hotkey
	{
		get => InputStateController.Hotkey;
		set => InputStateController.Hotkey = value;
	}

	public event EventHandler<EventArgs>? Clicked;

	/// <summary>The text shown, from a provider (set on every state's renderer).</summary>
	public ITextProvider? TextProvider
	{
		get => _textProvider;
		set
		{
			_textProvider = value;
			foreach (var r in TextRenderers)
				r.TextProvider = value;
		}
	}

	[Serialize(Optional = true)]
	public string Text
	{
		get => _textProvider?.Text ?? "";
		set => TextProvider = new SimpleTextProvider(value ?? "");
	}

	public IEnumerable<WidgetTextRenderer> TextRenderers =>
		new[] { StateNormalTextRenderer, StateHighlightedTextRenderer, StatePressedTextRenderer, StateDisabledTextRenderer };

	/// <summary>Clicks the button, as a mouse click would: raises Clicked when it is shown and takes input.</summary>
	public bool PerformClick()
	{
		if (!CanTakeClick)
			return false;
		return ClickController.Click();
	}

	void RaiseClicked(EventArgs e)
	{
		OnClicked();
		Clicked?.Invoke(this, e);
	}

	/// <summary>Runs before Clicked is raised.</summary>
	protected virtual void OnClicked() { }

	protected override void OnInput()
	{
		// One press clicks one button: the close button of a toolbox that its HUD button has just opened on the same
		// key doesn't take it too.
		if (Hotkey != null && Hotkey.WasPressed && !s_hotkeysTaken.Contains(Hotkey) && PerformClick())
			s_hotkeysTaken.Add(Hotkey);
	}

	protected override void UpdateStateComponents()
	{
		base.UpdateStateComponents();
		if (StateNormalTextRenderer == null)
			return;
		int i = StateIndex;
		StateNormalTextRenderer.SelfActive = i == 0;
		StateHighlightedTextRenderer.SelfActive = i == 1;
		StatePressedTextRenderer.SelfActive = i == 2;
		StateDisabledTextRenderer.SelfActive = i == 3;
	}

	public override Vector2 GetContentsDesiredSize()
	{
		var text = StateNormalTextRenderer.DesiredScreenSize;
		var b = StateNormalNineSlice.Borders;
		var own = base.GetContentsDesiredSize();
		return new Vector2(Math.Max(own.X, text.X + b.Horizontal), Math.Max(own.Y, text.Y + b.Vertical));
	}

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is Button b)
		{
			StateNormalTextRenderer.CopySettingsFrom(b.StateNormalTextRenderer);
			StateHighlightedTextRenderer.CopySettingsFrom(b.StateHighlightedTextRenderer);
			StatePressedTextRenderer.CopySettingsFrom(b.StatePressedTextRenderer);
			StateDisabledTextRenderer.CopySettingsFrom(b.StateDisabledTextRenderer);
			ClickController.CopySettingsFrom(b.ClickController);
			ClickAudio.CopySettingsFrom(b.ClickAudio);
			Hotkey ??= b.Hotkey;
			if (_textProvider == null && b._textProvider != null)
				TextProvider = b._textProvider;
		}
		UpdateStateComponents();
	}
}

/// <summary>A button with an image in an inner rect (set by ImageRectController) beside its text.</summary>
[ReflectiveSerialization(Explicit = true)]
public class ImageButton : Button
{
	static ImageButton? s_default;
	public static new ImageButton Default => s_default ??= new ImageButton((ImageButton?)null);

	public ImageButton() : this(Default) { }

	public ImageButton(ISprite? sprite) : this(sprite, Default) { }

	public ImageButton(ImageButton? template) : this(null, template) { }

	public ImageButton(ISprite? sprite, ImageButton? template) : base((Button?)null)
	{
		ImageRectController = new WidgetInnerRectController(StateNormalNineSlice);
		ImageSprite = new WidgetSingleSprite(ImageRectController);
		Components.Add(ImageSprite);
		foreach (var r in TextRenderers)
			r.RectProvider = ImageRectController.RemainderRect;
		if (template != null)
			CopySettingsFrom(template);
		if (sprite != null)
			ImageSprite.CopySpriteFrom(sprite);
	}

	public WidgetInnerRectController ImageRectController { get; }
	[Serialize(Optional = true, ReadContentOnly = true)] public WidgetSingleSprite ImageSprite { get; }

	public override Vector2 GetContentsDesiredSize()
	{
		var own = base.GetContentsDesiredSize();
		var inner = ImageRectController.DesiredScreenSize;
		var sprite = ImageSprite.DesiredScreenSize;
		var b = StateNormalNineSlice.Borders;
		return new Vector2(Math.Max(own.X, Math.Max(inner.X, sprite.X) + b.Horizontal), Math.Max(own.Y, Math.Max(inner.Y, sprite.Y) + b.Vertical));
	}

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is ImageButton b)
		{
			ImageRectController.CopySettingsFrom(b.ImageRectController);
			ImageSprite.CopySettingsFrom(b.ImageSprite);
		}
	}
}

/// <summary>
/// The parts a selectable widget shares: its selection controller, the selected-state nine-slice, and the
/// Selected/Deselected/SelectionChanged events.
/// </summary>
sealed class SelectableParts
{
	public readonly WidgetSelectionController Controller;

	public SelectableParts(Widget owner, Action changed)
	{
		Controller = new WidgetSelectionController(owner);
		Controller.SelectionChanged += (_, _) => changed();
		owner.Components.Add(Controller);
		owner.Deactivated += (_, _) =>
		{
			if (Controller.DeselectWhenDeactivated && Controller.IsSelected)
				Controller.SetSelected(false, true);
		};
	}
}

/// <summary>A button that is selected or not; clicking toggles it (as its selection controller allows).</summary>
[ReflectiveSerialization(Explicit = true)]
public class SelectableButton : Button, ISelectableWidget
{
	static SelectableButton? s_default;
	public static new SelectableButton Default => s_default ??= new SelectableButton((SelectableButton?)null);

	readonly SelectableParts _sel;

	public SelectableButton() : this(Default) { }

	public SelectableButton(SelectableButton? template) : base((Button?)null)
	{
		_sel = new SelectableParts(this, OnSelectionChanged);
		_sel.Controller.Selected += (s, e) => Selected?.Invoke(this, e);
		_sel.Controller.Deselected += (s, e) => Deselected?.Invoke(this, e);
		_sel.Controller.SelectionChanged += (s, e) => SelectionChanged?.Invoke(this, e);
		if (template != null)
			CopySettingsFrom(template);
	}

	public WidgetSelectionController SelectionController => _sel.Controller;

	public bool IsSelected
	{
		get => SelectionController.IsSelected;
		set => SelectionController.SetSelected(value, true);
	}

	public event EventHandler<EventArgs>? Selected;
	public event EventHandler<EventArgs>? Deselected;
	public event EventHandler<EventArgs>? SelectionChanged;

	ISelectionManager ISelectableWidget.SelectionManager { set => SelectionController.SelectionManager = value; }

	protected override void OnClicked() => SelectionController.Toggle();

	protected virtual void OnSelectionChanged() => UpdateStateComponents();

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is SelectableButton b)
			SelectionController.CopySettingsFrom(b.SelectionController);
	}
}

/// <summary>A check box, radio button or expander: a selectable button drawn by its style.</summary>
[ReflectiveSerialization(Explicit = true)]
public class ToggleButton : Button, ISelectableWidget
{
	public enum Style
	{
		Normal,
		Button = Normal,
		Toggle,
		AutoToggle = Toggle,
		CheckBox,
		Checkbox = CheckBox,
		Check = CheckBox,
		RadioButton,
		Radio = RadioButton,
		Expander,
		Expand = Expander,
		CategoryBox,
		SimpleMedium,
		OnOffMedium,
	}

	static ToggleButton? s_defaultCheck, s_defaultRadio, s_defaultExpander, s_default;
	public static ToggleButton DefaultCheck => s_defaultCheck ??= new ToggleButton(Style.CheckBox, null);
	public static ToggleButton DefaultRadio => s_defaultRadio ??= new ToggleButton(Style.RadioButton, null);
	public static ToggleButton DefaultExpander => s_defaultExpander ??= new ToggleButton(Style.Expander, null);
	public static new ToggleButton Default => s_default ??= new ToggleButton(Style.Normal, null);

	/// <summary>The template of a style.</summary>
	public static ToggleButton GetDefault(Style style) => style switch
	{
		Style.RadioButton => DefaultRadio,
		Style.Expander => DefaultExpander,
		Style.CheckBox => DefaultCheck,
		_ => Default,
	};

	readonly SelectableParts _sel;

	public ToggleButton() : this(Style.CheckBox) { }

	public ToggleButton(Style style) : this(style, GetDefault(style)) { }

	public ToggleButton(ToggleButton? template) : this(template?.ButtonStyle ?? Style.CheckBox, template) { }

	ToggleButton(Style style, ToggleButton? template) : base((Button?)null)
	{
		ButtonStyle = style;
		DeselectedNineSlice = new WidgetNineSlice(this);
		SelectedNineSlice = new WidgetNineSlice(this);
		DeselectedDisabledNineSlice = new WidgetNineSlice(this);
		SelectedDisabledNineSlice = new WidgetNineSlice(this);
		Components.Add(DeselectedNineSlice);
		Components.Add(SelectedNineSlice);
		Components.Add(DeselectedDisabledNineSlice);
		Components.Add(SelectedDisabledNineSlice);
		ToggleRectController = new WidgetInnerRectController(StateNormalNineSlice);
		_sel = new SelectableParts(this, OnSelectionChanged);
		_sel.Controller.Selected += (s, e) => Selected?.Invoke(this, e);
		_sel.Controller.Deselected += (s, e) => Deselected?.Invoke(this, e);
		_sel.Controller.SelectionChanged += (s, e) => SelectionChanged?.Invoke(this, e);
		if (style == Style.RadioButton)
			SelectionController.EnableDeselect = false;
		UpdateStateComponents();
		if (template != null)
			CopySettingsFrom(template);
	}

	public Style ButtonStyle { get; }
	public WidgetNineSlice DeselectedNineSlice { get; }
	public WidgetNineSlice SelectedNineSlice { get; }
	public WidgetNineSlice DeselectedDisabledNineSlice { get; }
	public WidgetNineSlice SelectedDisabledNineSlice { get; }
	public WidgetInnerRectController ToggleRectController { get; }
	public WidgetSelectionController SelectionController => _sel.Controller;

	public bool IsSelected
	{
		get => SelectionController.IsSelected;
		set => SelectionController.SetSelected(value, true);
	}

	public event EventHandler<EventArgs>? Selected;
	public event EventHandler<EventArgs>? Deselected;
	public event EventHandler<EventArgs>? SelectionChanged;

	ISelectionManager ISelectableWidget.SelectionManager { set => SelectionController.SelectionManager = value; }

	protected override void OnClicked() => SelectionController.Toggle();

	void OnSelectionChanged()
	{
		UpdateStateComponents();
		ComponentToggles.Apply();
	}

	protected override void UpdateStateComponents()
	{
		base.UpdateStateComponents();
		if (SelectedNineSlice == null || _sel == null)
			return;
		bool selected = IsSelected, enabled = SelfInputActive;
		DeselectedNineSlice.SelfActive = enabled && !selected;
		SelectedNineSlice.SelfActive = enabled && selected;
		DeselectedDisabledNineSlice.SelfActive = !enabled && !selected;
		SelectedDisabledNineSlice.SelfActive = !enabled && selected;
	}

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is ToggleButton b)
		{
			DeselectedNineSlice.CopySettingsFrom(b.DeselectedNineSlice);
			SelectedNineSlice.CopySettingsFrom(b.SelectedNineSlice);
			DeselectedDisabledNineSlice.CopySettingsFrom(b.DeselectedDisabledNineSlice);
			SelectedDisabledNineSlice.CopySettingsFrom(b.SelectedDisabledNineSlice);
			ToggleRectController.CopySettingsFrom(b.ToggleRectController);
			SelectionController.CopySettingsFrom(b.SelectionController);
		}
	}
}

/// <summary>An image button that stays selected or not, with a nine-slice per input state while selected.</summary>
[ReflectiveSerialization(Explicit = true)]
public class ToggledImageButton : ImageButton, ISelectableWidget
{
	static ToggledImageButton? s_default;
	public static new ToggledImageButton Default => s_default ??= new ToggledImageButton(null, (ToggledImageButton?)null);

	readonly SelectableParts _sel;

	public ToggledImageButton() : this(null, Default) { }

	public ToggledImageButton(ISprite? sprite) : this(sprite, Default) { }

	public ToggledImageButton(ToggledImageButton? template) : this(null, template) { }

	public ToggledImageButton(ISprite? sprite, ToggledImageButton? template) : base(null, (ImageButton?)null)
	{
		StateNormalSelectedNineSlice = new WidgetNineSlice(this);
		StateHighlightedSelectedNineSlice = new WidgetNineSlice(this);
		StatePressedSelectedNineSlice = new WidgetNineSlice(this);
		StateDisabledSelectedNineSlice = new WidgetNineSlice(this);
		Components.Add(StateNormalSelectedNineSlice);
		Components.Add(StateHighlightedSelectedNineSlice);
		Components.Add(StatePressedSelectedNineSlice);
		Components.Add(StateDisabledSelectedNineSlice);
		_sel = new SelectableParts(this, OnSelectionChanged);
		_sel.Controller.Selected += (s, e) => Selected?.Invoke(this, e);
		_sel.Controller.Deselected += (s, e) => Deselected?.Invoke(this, e);
		_sel.Controller.SelectionChanged += (s, e) => SelectionChanged?.Invoke(this, e);
		UpdateStateComponents();
		if (template != null)
			CopySettingsFrom(template);
		if (sprite != null)
			ImageSprite.CopySpriteFrom(sprite);
	}

	public WidgetNineSlice StateNormalSelectedNineSlice { get; }
	public WidgetNineSlice StateHighlightedSelectedNineSlice { get; }
	public WidgetNineSlice StatePressedSelectedNineSlice { get; }
	public WidgetNineSlice StateDisabledSelectedNineSlice { get; }
	public WidgetSelectionController SelectionController => _sel.Controller;

	public bool IsSelected
	{
		get => SelectionController.IsSelected;
		set => SelectionController.SetSelected(value, true);
	}

	public event EventHandler<EventArgs>? Selected;
	public event EventHandler<EventArgs>? Deselected;
	public event EventHandler<EventArgs>? SelectionChanged;

	ISelectionManager ISelectableWidget.SelectionManager { set => SelectionController.SelectionManager = value; }

	protected override void OnClicked() => SelectionController.Toggle();

	void OnSelectionChanged()
	{
		UpdateStateComponents();
		ComponentToggles.Apply();
	}

	protected override void UpdateStateComponents()
	{
		base.UpdateStateComponents();
		if (StateNormalSelectedNineSlice == null || _sel == null)
			return;
		bool selected = IsSelected;
		int i = StateIndex;
		StateNormalNineSlice.SelfActive = !selected && i == 0;
		StateHighlightedNineSlice.SelfActive = !selected && i == 1;
		StatePressedNineSlice.SelfActive = !selected && i == 2;
		StateDisabledNineSlice.SelfActive = !selected && i == 3;
		StateNormalSelectedNineSlice.SelfActive = selected && i == 0;
		StateHighlightedSelectedNineSlice.SelfActive = selected && i == 1;
		StatePressedSelectedNineSlice.SelfActive = selected && i == 2;
		StateDisabledSelectedNineSlice.SelfActive = selected && i == 3;
	}

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is ToggledImageButton b)
		{
			StateNormalSelectedNineSlice.CopySettingsFrom(b.StateNormalSelectedNineSlice);
			StateHighlightedSelectedNineSlice.CopySettingsFrom(b.StateHighlightedSelectedNineSlice);
			StatePressedSelectedNineSlice.CopySettingsFrom(b.StatePressedSelectedNineSlice);
			StateDisabledSelectedNineSlice.CopySettingsFrom(b.StateDisabledSelectedNineSlice);
			SelectionController.CopySettingsFrom(b.SelectionController);
		}
	}
}

/// <summary>An item of a list box: a selectable button with a selected look, that can be double-clicked.</summary>
[ReflectiveSerialization(Explicit = true)]
public class ListItem : SelectableButton
{
	static ListItem? s_default;
	public static new ListItem Default => s_default ??= new ListItem((ListItem?)null);

	public ListItem() : this(Default) { }

	public ListItem(ListItem? template) : base((SelectableButton?)null)
	{
		SelectedNineSlice = new WidgetNineSlice(this);
		SelectedTextRenderer = new WidgetTextRenderer(SelectedNineSlice);
		Components.Add(SelectedNineSlice);
		Components.Add(SelectedTextRenderer);
		SelectionController.EnableDeselect = false;
		UpdateStateComponents();
		if (template != null)
			CopySettingsFrom(template);
	}

	public WidgetNineSlice SelectedNineSlice { get; }
	public WidgetTextRenderer SelectedTextRenderer { get; }

	public event EventHandler<EventArgs>? DoubleClicked;

	/// <summary>Double-clicks the item, as the mouse would: clicks it, then raises DoubleClicked.</summary>
	public bool PerformDoubleClick()
	{
		if (!PerformClick())
			return false;
		DoubleClicked?.Invoke(this, EventArgs.Empty);
		return true;
	}

	protected override void UpdateStateComponents()
	{
		base.UpdateStateComponents();
		if (SelectedNineSlice == null || SelectedTextRenderer == null)
			return;
		bool selected = IsSelected;
		SelectedNineSlice.SelfActive = selected;
		SelectedTextRenderer.SelfActive = selected;
		if (selected)
		{
			StateNormalNineSlice.SelfActive = StateHighlightedNineSlice.SelfActive = StatePressedNineSlice.SelfActive = false;
			StateNormalTextRenderer.SelfActive = StateHighlightedTextRenderer.SelfActive = StatePressedTextRenderer.SelfActive = false;
		}
	}

	protected override void OnSelectionChanged()
	{
		if (SelectedTextRenderer != null)
			SelectedTextRenderer.TextProvider = TextProvider;
		base.OnSelectionChanged();
	}

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is ListItem li)
		{
			SelectedNineSlice.CopySettingsFrom(li.SelectedNineSlice);
			SelectedTextRenderer.CopySettingsFrom(li.SelectedTextRenderer);
		}
		SelectedTextRenderer.TextProvider = TextProvider;
	}
}

/// <summary>A list item with an image in an inner rect beside its text.</summary>
[ReflectiveSerialization(Explicit = true)]
public class ImageListItem : ListItem
{
	static ImageListItem? s_default;
	public static new ImageListItem Default => s_default ??= new ImageListItem(null, (ImageListItem?)null);

	public ImageListItem() : this(null, Default) { }

	public ImageListItem(ISprite? sprite) : this(sprite, Default) { }

	public ImageListItem(ImageListItem? template) : this(null, template) { }

	public ImageListItem(ISprite? sprite, ImageListItem? template) : base((ListItem?)null)
	{
		ImageRectController = new WidgetInnerRectController(StateNormalNineSlice);
		ImageSprite = new WidgetSingleSprite(ImageRectController);
		Components.Add(ImageSprite);
		foreach (var r in TextRenderers)
			r.RectProvider = ImageRectController.RemainderRect;
		SelectedTextRenderer.RectProvider = ImageRectController.RemainderRect;
		if (template != null)
			CopySettingsFrom(template);
		if (sprite != null)
			ImageSprite.CopySpriteFrom(sprite);
	}

	public WidgetInnerRectController ImageRectController { get; }
	public WidgetSingleSprite ImageSprite { get; }

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is ImageListItem b)
		{
			ImageRectController.CopySettingsFrom(b.ImageRectController);
			ImageSprite.CopySettingsFrom(b.ImageSprite);
		}
	}
}
