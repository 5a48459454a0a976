/*
 * Builds the codex window, with every codex page from the game rules listed on the left and a
 * scrolling title and formatted text on the right. Selecting a list item shows that page and
 * records it as seen in the settings. The constructor preselects the requested page, or the first
 * page when none is given. The static title and text helpers let other code, such as the HUD, use
 * the same string keys.
 */
using System;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;

namespace Garvetix.Codex
{
	/// <summary>
	/// The codex: the list of its pages on the left, the chosen page on the right. A page counts as
	/// seen once it has been shown here. The text of page X is under the string keys Codex/X/Title
	/// and Codex/X/Text.
	/// </summary>
	internal class CodexDialog : DialogBase
	{
		private const int DEFAULT_WIDTH = 900;
		private const int DEFAULT_HEIGHT = 600;

		private readonly WindowBox _window;
		private readonly ListBox _pagesList;
		private readonly Label _titleLbl;
		private readonly Label _textLbl;

		public CodexDialog(CodexPageRules? page = null)
		{
			_window = new WindowBox();
			_window.Size = new IntVector2(DEFAULT_WIDTH, DEFAULT_HEIGHT);
			// The starting size is also the minimum size, so the window can grow but never shrinks
			// below 900 by 600.
			_window.ResizeController.MinSize = _window.Size;
			_window.BoundsProvider = RootWidget;
			_window.TitleTextProvider = Strings.KeyString("Codex/Title");
			_window.AutoClose = false;
			_window.CloseButton.Clicked += (_, _) => Close();
			AddChild(_window);

			_pagesList = new ListBox();
			// Percentages of the window: the list takes the left 30 and the page box the remaining
			// 70.
			_pagesList.PercentileRect = new Rect(0, 0, 30, 100);
			_window.AddChild(_pagesList);

			var pageBox = new ScrollBox();
			pageBox.PercentileRect = new Rect(30, 0, 70, 100);
			pageBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			pageBox.Children.BorderPadding = new Borders(10f);
			pageBox.Children.WidgetPadding = new Vector2(10f);
			_window.AddChild(pageBox);

			_titleLbl = new Label();
			_titleLbl.TextRenderer.FontSize = 28;
			// With growing heights, long page text makes the labels taller and the scroll box
			// scrolls them.
			_titleLbl.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
			pageBox.AddChild(_titleLbl);

			_textLbl = new Label();
			_textLbl.TextRenderer.XmlFormatting = true;
			_textLbl.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
			pageBox.AddChild(_textLbl);

			var closeBtn = new Button();
			closeBtn.DockMode = DockMode.Bottom;
			closeBtn.Height = 40f;
			closeBtn.TextProvider = Strings.KeyString("Misc/Close");
			closeBtn.Hotkey = Inputs.General.Cancel;
			closeBtn.Clicked += (_, _) => Close();
			_window.DockedChildren.Add(closeBtn);

			ListItem? toSelect = null;
			foreach (CodexPageRules p in GameApp.Rules.Codex.CodexPages)
			{
				var item = new ListItem(WidgetRules.Instance.CodexItem) { TextProvider = GetTitle(p) };
				CodexPageRules shown = p;
				item.Selected += (_, _) => ShowPage(shown);
				_pagesList.AddChild(item);
				// With no page given, only the first item is chosen, because toSelect must still
				// be null. A given page not in the rules leaves nothing selected.
				if (p == page || (page == null && toSelect == null))
					toSelect = item;
			}
			// Pages are shown only through the Selected handlers, so an empty page list leaves the
			// title and text blank.
			if (toSelect != null)
				toSelect.IsSelected = true;
		}

		public static ITextProvider GetTitle(CodexPageRules page) => Strings.KeyString($"Codex/{page.ID}/Title");

		public static ITextProvider GetText(CodexPageRules page) => Strings.KeyString($"Codex/{page.ID}/Text");

		/// <summary>
		/// Marks the page as seen, keeping whether it was hidden.
		/// </summary>
		public static void MarkSeen(CodexPageRules page)
		{
			// For an unknown ID, state stays 0 (no flags), so a first visit stores only Seen. A
			// page stored as Hidden becomes Hidden | Seen.
			Settings.CodexPageStates.TryGetValue(page.ID, out CodexPageState state);
			Settings.CodexPageStates[page.ID] = state | CodexPageState.Seen;
		}

		private void ShowPage(CodexPageRules page)
		{
			_titleLbl.TextProvider = GetTitle(page);
			_textLbl.TextProvider = GetText(page);
			MarkSeen(page);
		}
	}
}
