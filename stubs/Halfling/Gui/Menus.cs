// Stands in for the missing Halfling engine: menus and drop-downs of the GUI core (Halfling.Gui): menu items,
// categories that open a menu box, context menus, the menu bar, drop buttons, drop lists and tree items.
// Clicking a category (PerformClick) opens or closes its menu box; clicking an item raises its Clicked and
// closes the menu it is in when CloseWhenClicked is on.
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Serialization;

namespace Halfling.Gui;

/// <summary>An entry of a menu: a button that closes its menu when clicked (CloseWhenClicked).</summary>
[ReflectiveSerialization(Explicit = true)]
public class MenuItem : Button
{
	static MenuItem? s_default;
	public static new MenuItem Default => s_default ??= new MenuItem((MenuItem?)null);

	public MenuItem() : this(Default) { }

	public MenuItem(MenuItem? template) : base((Button?)null)
	{
		IconSprite = new WidgetSingleSprite(StateNormalNineSlice);
		Components.Add(IconSprite);
		if (template != null)
			CopySettingsFrom(template);
	}

	public WidgetSingleSprite IconSprite { get; }
	public bool CloseWhenClicked { get; set; } = true;

	protected override void OnClicked()
	{
		base.OnClicked();
		if (CloseWhenClicked)
			MenuItems.CloseMenusAbove(this);
	}

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is MenuItem m)
			CloseWhenClicked = m.CloseWhenClicked;
	}
}

/// <summary>A menu entry that is checked or not (a check mark or a radio choice).</summary>
[ReflectiveSerialization(Explicit = true)]
public class MenuToggleItem : MenuItem, ISelectableWidget
{
	public enum Style
	{
		Checkmark,
		CheckBox = Checkmark,
		Radio,
	}

	static MenuToggleItem? s_check, s_radio;
	public static MenuToggleItem DefaultCheck => s_check ??= new MenuToggleItem(Style.Checkmark, null);
	public static MenuToggleItem DefaultRadio => s_radio ??= new MenuToggleItem(Style.Radio, null);

	readonly SelectableParts _sel;

	public MenuToggleItem() : this(Style.Checkmark) { }

	public MenuToggleItem(Style style) : this(style, style == Style.Radio ? DefaultRadio : DefaultCheck) { }

	MenuToggleItem(Style style, MenuToggleItem? template) : base((MenuItem?)null)
	{
		ItemStyle = style;
		_sel = new SelectableParts(this, UpdateStateComponents);
		_sel.Controller.Selected += (s, e) => Selected?.Invoke(this, e);
		_sel.Controller.Deselected += (s, e) => Deselected?.Invoke(this, e);
		_sel.Controller.SelectionChanged += (s, e) => SelectionChanged?.Invoke(this, e);
		if (style == Style.Radio)
			SelectionController.EnableDeselect = false;
		if (template != null)
			CopySettingsFrom(template);
	}

	public Style ItemStyle { get; }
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

	protected override void OnClicked()
	{
		SelectionController.Toggle();
		base.OnClicked();
	}
}

/// <summary>A line between menu entries.</summary>
[ReflectiveSerialization(Explicit = true)]
public class MenuSeparator : StaticWidget
{
	static MenuSeparator? s_default;
	public static new MenuSeparator Default => s_default ??= new MenuSeparator((MenuSeparator?)null);

	public MenuSeparator() : this(Default) { }

	public MenuSeparator(MenuSeparator? template) : base((StaticWidget?)null)
	{
		if (template == null)
			Height = 2;
		else
			CopySettingsFrom(template);
	}
}

/// <summary>Builds menu entries into a box; shared by categories and context menus.</summary>
static class MenuItems
{
	public static MenuItem AddItem(LayoutBox box, ITextProvider? text, ISprite? icon, EventHandler<EventArgs>? onClick)
	{
		var item = new MenuItem { TextProvider = text };
		if (icon != null)
			item.IconSprite.CopySpriteFrom(icon);
		if (onClick != null)
			item.Clicked += onClick;
		box.AddChild(item);
		return item;
	}

	public static MenuToggleItem AddToggleItem(LayoutBox box, MenuToggleItem.Style style, ITextProvider? text, bool isSelected, EventHandler<EventArgs>? onClick, ISprite? icon)
	{
		var item = new MenuToggleItem(style) { TextProvider = text };
		item.IsSelected = isSelected;
		if (icon != null)
			item.IconSprite.CopySpriteFrom(icon);
		if (onClick != null)
			item.Clicked += onClick;
		box.AddChild(item);
		return item;
	}

	public static MenuToggleItem.Style ToMenuStyle(ToggleButton.Style style) =>
		style == ToggleButton.Style.RadioButton ? MenuToggleItem.Style.Radio : MenuToggleItem.Style.Checkmark;

	public static MenuSeparator AddSeparator(LayoutBox box)
	{
		var sep = new MenuSeparator();
		box.AddChild(sep);
		return sep;
	}

	/// <summary>Closes every menu the widget is in (its categories and context menus).</summary>
	public static void CloseMenusAbove(Widget widget)
	{
		for (var w = widget.ParentWidget; w != null; w = w.ParentWidget)
		{
			if (w is MenuCategory c)
				c.CloseMenu();
			else if (w is ContextMenu m)
				m.Close();
		}
	}
}

/// <summary>A button that opens a menu box of entries below it; clicking it again (or an entry) closes it.</summary>
[ReflectiveSerialization(Explicit = true)]
public class MenuCategory : Button
{
	static MenuCategory? s_default;
	public static new MenuCategory Default => s_default ??= new MenuCategory((MenuCategory?)null);

	public MenuCategory() : this(Default) { }

	public MenuCategory(MenuCategory? template) : base((Button?)null)
	{
		MenuBox = new LayoutBox((LayoutBox?)null);
		MenuBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		MenuBox.AutoSize.AutoWidthMode = AutoSizeMode.Fit;
		MenuBox.AutoSize.AutoHeightMode = AutoSizeMode.Fit;
		MenuBox.SelfActive = false;
		MenuBoxRectController = new WidgetRelativeRectController(this);
		MenuBox.Components.Add(MenuBoxRectController);
		Components.Add(new WidgetSingleChild<LayoutBox>(this, MenuBox));
		FocusController = new WidgetMenuFocusController(new FocusedWidgetManager(), MenuBox) { ToggleTrigger = this };
		Components.Add(FocusController);
		DropTargetController = new WidgetDropTargetController(FocusController) { DropTarget = MenuBox };
		Components.Add(DropTargetController);
		IconRectController = new WidgetInnerRectController(StateNormalNineSlice);
		IconSprite = new WidgetSingleSprite(IconRectController);
		Components.Add(IconSprite);
		if (template != null)
			CopySettingsFrom(template);
	}

	public LayoutBox MenuBox { get; }
	public WidgetRelativeRectController MenuBoxRectController { get; }
	public WidgetMenuFocusController FocusController { get; }
	public WidgetDropTargetController DropTargetController { get; }
	public WidgetInnerRectController IconRectController { get; }
	public WidgetSingleSprite IconSprite { get; }

	public bool IsMenuOpen => FocusController.IsFocused;

	public void OpenMenu() => FocusController.Focus();

	public void CloseMenu() => FocusController.RelinquishFocus();

	public MenuItem AddItem(ITextProvider? text, ISprite? icon = null, EventHandler<EventArgs>? clicked = null) => MenuItems.AddItem(MenuBox, text, icon, clicked);
	public MenuItem AddItem(string text, ISprite? icon = null, EventHandler<EventArgs>? clicked = null) => MenuItems.AddItem(MenuBox, new SimpleTextProvider(text), icon, clicked);

	public MenuToggleItem AddToggleItem(MenuToggleItem.Style style, ITextProvider? text, bool isSelected = false, ISprite? icon = null, EventHandler<EventArgs>? onClick = null)
		=> MenuItems.AddToggleItem(MenuBox, style, text, isSelected, onClick, icon);
	public MenuToggleItem AddToggleItem(MenuToggleItem.Style style, string text, bool isSelected = false, ISprite? icon = null, EventHandler<EventArgs>? onClick = null)
		=> MenuItems.AddToggleItem(MenuBox, style, new SimpleTextProvider(text), isSelected, onClick, icon);
	public MenuToggleItem AddToggleItem(ToggleButton.Style style, ITextProvider? text, bool isSelected = false, ISprite? icon = null, EventHandler<EventArgs>? onClick = null)
		=> MenuItems.AddToggleItem(MenuBox, MenuItems.ToMenuStyle(style), text, isSelected, onClick, icon);
	public MenuToggleItem AddToggleItem(ToggleButton.Style style, string text, bool isSelected = false, ISprite? icon = null, EventHandler<EventArgs>? onClick = null)
		=> MenuItems.AddToggleItem(MenuBox, MenuItems.ToMenuStyle(style), new SimpleTextProvider(text), isSelected, onClick, icon);

	public MenuSeparator AddSeparator() => MenuItems.AddSeparator(MenuBox);

	public MenuSubCategory AddSubCategory(ITextProvider? text, ISprite? icon = null)
	{
		var sub = new MenuSubCategory { TextProvider = text };
		if (icon != null)
			sub.IconSprite.CopySpriteFrom(icon);
		MenuBox.AddChild(sub);
		return sub;
	}

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is MenuCategory m)
		{
			MenuBox.CopySettingsFrom(m.MenuBox);
			MenuBox.SelfActive = false;
			IconRectController.CopySettingsFrom(m.IconRectController);
			IconSprite.CopySettingsFrom(m.IconSprite);
			MenuBoxRectController.CopySettingsFrom(m.MenuBoxRectController);
		}
	}
}

/// <summary>A category inside a menu, opening its own box beside it.</summary>
[ReflectiveSerialization(Explicit = true)]
public class MenuSubCategory : MenuCategory
{
	static MenuSubCategory? s_default;
	public static new MenuSubCategory Default => s_default ??= new MenuSubCategory((MenuSubCategory?)null);

	public MenuSubCategory() : this(Default) { }

	public MenuSubCategory(MenuSubCategory? template) : base((MenuCategory?)null)
	{
		MenuBoxRectController.SourceCorner = Corner.TopRight;
		MenuBoxRectController.TargetCorner = Corner.TopLeft;
		if (template != null)
			CopySettingsFrom(template);
	}
}

/// <summary>The bar of categories along the top of a screen.</summary>
[ReflectiveSerialization(Explicit = true)]
public class MenuBar : LayoutBox
{
	static MenuBar? s_default;
	public static new MenuBar Default => s_default ??= new MenuBar((MenuBar?)null);

	public MenuBar() : this(Default) { }

	public MenuBar(MenuBar? template) : base((LayoutBox?)null)
	{
		if (template == null)
			Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;
		else
			CopySettingsFrom(template);
	}
}

/// <summary>
/// A menu shown over a GUI root next to the cursor or a rect (ShowNearCursor, ShowNear) until an entry is
/// clicked or it is closed.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class ContextMenu : LayoutBox
{
	static ContextMenu? s_default;
	public static new ContextMenu Default => s_default ??= new ContextMenu((ContextMenu?)null);

	public ContextMenu() : this(Default) { }

	public ContextMenu(ContextMenu? template) : base((LayoutBox?)null)
	{
		Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		AutoSize.AutoWidthMode = AutoSizeMode.Fit;
		AutoSize.AutoHeightMode = AutoSizeMode.Fit;
		FocusController = new WidgetMouseFocusController();
		FocusController.Defocused += (_, _) => Close();
		Components.Add(FocusController);
		if (template != null)
			CopySettingsFrom(template);
	}

	/// <summary>Focused while the menu is shown; losing the focus (a click elsewhere) closes it.</summary>
	public WidgetFocusController FocusController { get; }

	public bool IsShown => Parent != null && SelfActive;

	public event EventHandler? Closed;

	public MenuItem AddItem(ITextProvider? text, ISprite? icon = null, EventHandler<EventArgs>? clicked = null) => MenuItems.AddItem(this, text, icon, clicked);
	public MenuItem AddItem(string text, ISprite? icon = null, EventHandler<EventArgs>? clicked = null) => MenuItems.AddItem(this, new SimpleTextProvider(text), icon, clicked);

	public MenuToggleItem AddToggleItem(MenuToggleItem.Style style, ITextProvider? text, bool isSelected = false, ISprite? icon = null, EventHandler<EventArgs>? onClick = null)
		=> MenuItems.AddToggleItem(this, style, text, isSelected, onClick, icon);
	public MenuToggleItem AddToggleItem(MenuToggleItem.Style style, string text, bool isSelected = false, ISprite? icon = null, EventHandler<EventArgs>? onClick = null)
		=> MenuItems.AddToggleItem(this, style, new SimpleTextProvider(text), isSelected, onClick, icon);
	public MenuToggleItem AddToggleItem(ToggleButton.Style style, ITextProvider? text, bool isSelected = false, ISprite? icon = null, EventHandler<EventArgs>? onClick = null)
		=> MenuItems.AddToggleItem(this, MenuItems.ToMenuStyle(style), text, isSelected, onClick, icon);
	public MenuToggleItem AddToggleItem(ToggleButton.Style style, string text, bool isSelected = false, ISprite? icon = null, EventHandler<EventArgs>? onClick = null)
		=> MenuItems.AddToggleItem(this, MenuItems.ToMenuStyle(style), new SimpleTextProvider(text), isSelected, onClick, icon);

	public MenuSeparator AddSeparator() => MenuItems.AddSeparator(this);

	/// <summary>Shows the menu over the root with its top-left corner at the mouse.</summary>
	public void ShowNearCursor(IGuiRoot root)
	{
		var at = root.UIMouseLocation;
		Show(root, new Rect(at.X, at.Y, 0, 0), Corner.TopLeft, Corner.TopLeft);
	}

	/// <summary>Shows the menu over the root with its menuCorner on the rect's sourceCorner.</summary>
	public void ShowNear(IGuiRoot root, Rect screenRect, Corner sourceCorner, Corner menuCorner) => Show(root, screenRect, sourceCorner, menuCorner);

	void Show(IGuiRoot root, Rect near, Corner sourceCorner, Corner menuCorner)
	{
		if (Parent == null)
			root.AddDropTarget(this);
		SelfActive = true;
		PerformLayout();
		var size = AutoSize.DesiredScreenSize;
		var at = near.GetCorner(sourceCorner);
		var offset = new Rect(0, 0, size.X, size.Y).GetCorner(menuCorner);
		ScreenRect = new Rect(at.X - offset.X, at.Y - offset.Y, size.X, size.Y);
		FocusController.Focus();
	}

	/// <summary>Hides the menu and takes it off the root.</summary>
	public void Close()
	{
		if (_closing)
			return;
		_closing = true;
		try
		{
			SelfActive = false;
			FocusController.RelinquishFocus();
			Parent?.RemoveChild(this);
			Closed?.Invoke(this, EventArgs.Empty);
		}
		finally
		{
			_closing = false;
		}
	}

	bool _closing;
}

/// <summary>A button that shows a drop target (a list, a menu) below it while it is focused; clicking toggles it.</summary>
[ReflectiveSerialization(Explicit = true)]
public class DropButton : Button
{
	static DropButton? s_default;
	public static new DropButton Default => s_default ??= new DropButton((DropButton?)null);

	public DropButton() : this(Default) { }

	public DropButton(DropButton? template) : base((Button?)null)
	{
		DropTargetRect = new ComputedRect(() => DropTargetController?.DropTarget?.ScreenRect ?? ScreenRect);
		FocusController = new WidgetMenuFocusController(new FocusedWidgetManager(), DropTargetRect) { ToggleTrigger = this };
		Components.Add(FocusController);
		DropTargetController = new WidgetDropTargetController(FocusController);
		Components.Add(DropTargetController);
		if (template != null)
			CopySettingsFrom(template);
	}

	IRectProvider DropTargetRect { get; }
	public WidgetMenuFocusController FocusController { get; }
	public WidgetDropTargetController DropTargetController { get; }
}

/// <summary>
/// A drop-down list: a drop button whose list box of items opens below it; selecting an item shows its text on
/// the button, makes it SelectedWidget and closes the list.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class DropList<T> : DropButton where T : Widget
{
	public DropList() : this(null) { }

	public DropList(DropList<T>? template) : base((DropButton?)null)
	{
		ListBox = new ListBox<T>((ListBox<T>?)null);
		ListBox.CopySettingsFrom(Halfling.Gui.ListBox.Default);
		ListBox.AutoSize.AutoHeightMode = AutoSizeMode.Fit;
		ListBox.Components.Add(new WidgetRelativeRectController(this));
		Components.Add(new WidgetSingleChild<ListBox<T>>(this, ListBox));
		DropTargetController.DropTarget = ListBox;
		ListBox.SelectionManager.WidgetSelected += (_, e) => OnItemSelected(e.Widget);
		if (template != null)
			CopySettingsFrom(template);
	}

	public ListBox<T> ListBox { get; }

	/// <summary>The selected item; setting it selects it (and shows its text) as a click would.</summary>
	public T? SelectedWidget
	{
		get => ListBox.SelectedWidget;
		set => ListBox.SelectedWidget = value;
	}

	public event EventHandler<EventArgs>? SelectionChanged;

	public void AddChild(T item) => ListBox.AddChild(item);

	/// <summary>Selects an item of the list, as a click on it would.</summary>
	public void Select(T item)
	{
		if (item is ListItem li)
			li.IsSelected = true;
		else
			ListBox.SelectionManager.SetSelectedWidget(item);
	}

	void OnItemSelected(Widget item)
	{
		if (item is Button b)
			TextProvider = b.TextProvider;
		FocusController.RelinquishFocus();
		SelectionChanged?.Invoke(this, EventArgs.Empty);
	}

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is DropList<T> d)
			ListBox.CopySettingsFrom(d.ListBox);
	}
}

[ReflectiveSerialization(Explicit = true)]
public class DropList : DropList<SelectableButton>
{
	static DropList? s_default;
	public static new DropList Default => s_default ??= new DropList((DropList?)null);

	public DropList() : this(Default) { }

	public DropList(DropList? template) : base((DropList<SelectableButton>?)null)
	{
		if (template != null)
			CopySettingsFrom(template);
	}
}

/// <summary>An item of a tree: a list item with child items shown while its expander (ShowToggle) is selected.</summary>
[ReflectiveSerialization(Explicit = true)]
public class TreeItem<T> : ListItem where T : Widget
{
	bool _manualShowToggle;

	public TreeItem() : this(null) { }

	public TreeItem(TreeItem<T>? template) : base((ListItem?)null)
	{
		ShowToggle = new ToggleButton(ToggleButton.Style.Expander) { DockMode = DockMode.Left };
		ChildBox = new LayoutBox<T>((LayoutBox<T>?)null);
		ChildBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		ChildBox.AutoSize.AutoHeightMode = AutoSizeMode.Fit;
		ChildBox.SelfActive = false;
		Components.Add(new WidgetSingleChild<ToggleButton>(this, ShowToggle));
		Components.Add(new WidgetSingleChild<LayoutBox<T>>(this, ChildBox));
		ShowToggle.SelectionChanged += (_, _) => ChildBox.SelfActive = ShowToggle.IsSelected;
		Children.ChildAdded += (_, _) => UpdateToggle();
		Children.ChildRemoved += (_, _) => UpdateToggle();
		UpdateToggle();
		if (template != null)
			CopySettingsFrom(template);
	}

	public ToggleButton ShowToggle { get; }

	/// <summary>The clickable row of the item (here the tree item itself, which is the list item).</summary>
	public ListItem Item => this;

	/// <summary>The box the child items are laid out in.</summary>
	public LayoutBox<T> ChildBox { get; }

	public WidgetLayoutChildren<T> Children => ChildBox.Children;

	/// <summary>When on, the expander stays shown with no children (the game fills them on expanding).</summary>
	public bool ManualShowToggle
	{
		get => _manualShowToggle;
		set
		{
			_manualShowToggle = value;
			UpdateToggle();
		}
	}

	public bool IsExpanded
	{
		get => ShowToggle.IsSelected;
		set => ShowToggle.IsSelected = value;
	}

	public void AddChild(T child) => Children.Add(child);

	void UpdateToggle() => ShowToggle.SelfActive = _manualShowToggle || Children.Count > 0;
}

[ReflectiveSerialization(Explicit = true)]
public class TreeItem : TreeItem<TreeItem>
{
	static TreeItem? s_default;
	public static new TreeItem Default => s_default ??= new TreeItem((TreeItem?)null);

	public TreeItem() : this(Default) { }

	public TreeItem(TreeItem? template) : base((TreeItem<TreeItem>?)null)
	{
		if (template != null)
			CopySettingsFrom(template);
	}
}
