// Stands in for the missing Halfling engine: tab boxes (Halfling.Gui.Components.Children): a list of tab buttons
// docked at the top and one page per tab, of which only the selected tab's page is on.
using Halfling.Gui.Components.Text;
using Halfling.Serialization;

namespace Halfling.Gui.Components.Children;

[ReflectiveSerialization(Explicit = true)]
public class TabBox<T> : LayoutBox<T> where T : Widget
{
	readonly Dictionary<ListItem, T> _pages = new();

	public TabBox() : this(null) { }

	public TabBox(TabBox<T>? template) : base((LayoutBox<T>?)null)
	{
		TabsListBox = new ListBox<ListItem>((ListBox<ListItem>?)null) { DockMode = DockMode.Top, Height = 40 };
		DockedChildren.Add(TabsListBox);
		TabsListBox.SelectionManager.WidgetSelected += (_, e) => ShowPageOf(e.Widget as ListItem);
		if (template != null)
			CopySettingsFrom(template);
	}

	/// <summary>The tab buttons.</summary>
	[Serialize(Optional = true, ReadContentOnly = true)]
	public ListBox<ListItem> TabsListBox { get; }

	/// <summary>The pages, in the order their tabs were added.</summary>
	public IEnumerable<T> Pages => _pages.Values;

	/// <summary>The page of the selected tab, if any.</summary>
	public T? SelectedPage => TabsListBox.SelectedWidget is ListItem tab && _pages.TryGetValue(tab, out var page) ? page : null;

	/// <summary>Adds a tab button and its page; the first tab added is selected.</summary>
	public void AddTab(ListItem tabButton, T page)
	{
		if (tabButton == null)
			throw new ArgumentNullException(nameof(tabButton));
		if (page == null)
			throw new ArgumentNullException(nameof(page));
		_pages[tabButton] = page;
		TabsListBox.AddChild(tabButton);
		AddChild(page);
		if (_pages.Count == 1)
		{
			tabButton.IsSelected = true;
			ShowPageOf(tabButton);
		}
		else
			page.SelfActive = ReferenceEquals(TabsListBox.SelectedWidget, tabButton);
	}

	/// <summary>Adds a tab with the text, made from the default tab button.</summary>
	public void AddTab(ITextProvider text, T page, out ListItem tabButton)
	{
		tabButton = new ListItem(TabBox.DefaultTabButton) { TextProvider = text };
		AddTab(tabButton, page);
	}

	/// <summary>Shows the tab's page and hides the others.</summary>
	public void ShowPageOf(ListItem? tab)
	{
		if (tab == null || !_pages.ContainsKey(tab))
			return;
		foreach (var pair in _pages)
			pair.Value.SelfActive = ReferenceEquals(pair.Key, tab);
	}

	protected override void CopySettings(Widget source)
	{
		base.CopySettings(source);
		if (source is TabBox<T> t)
			TabsListBox.CopySettingsFrom(t.TabsListBox);
	}
}

/// <summary>A tab box whose pages are scroll boxes.</summary>
[ReflectiveSerialization(Explicit = true)]
public class TabBox : TabBox<ScrollBox>
{
	static TabBox? s_default;
	static ListItem? s_defaultTabButton;
	static ScrollBox? s_defaultPageBox;

	public static new TabBox Default => s_default ??= new TabBox((TabBox?)null);

	/// <summary>The template of tab buttons.</summary>
	public static ListItem DefaultTabButton => s_defaultTabButton ??= new ListItem((ListItem?)null);

	/// <summary>The template of tab pages.</summary>
	public static ScrollBox DefaultPageBox => s_defaultPageBox ??= new ScrollBox((ScrollBox?)null) { AnchorRect = AnchorPresets.Fill };

	public TabBox() : this(Default) { }

	public TabBox(TabBox? template) : base((TabBox<ScrollBox>?)null)
	{
		if (template != null)
			CopySettingsFrom(template);
	}

	/// <summary>Adds a tab with the text and a new page, made from the given templates (the defaults when null); returns the page.</summary>
	public ScrollBox AddTab(ITextProvider text, out ListItem tabButton, ListItem? tabButtonTemplate = null, ScrollBox? pageTemplate = null)
	{
		tabButton = new ListItem(tabButtonTemplate ?? DefaultTabButton) { TextProvider = text };
		var page = new ScrollBox(pageTemplate ?? DefaultPageBox);
		AddTab(tabButton, page);
		return page;
	}
}
