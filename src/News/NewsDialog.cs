/*
 * Builds a window with a list of article titles on the left and a scrolling pane on the right
 * holding the title, body and read-more button of the chosen article. Each list item's Selected
 * handler calls ShowArticle, which fills that pane and adds the article's ID to the read set. The
 * constructor selects the first item, so the first article is shown and marked read as soon as the
 * dialog is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Steamworks;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;

namespace Garvetix.News;

/// <summary>
/// Shows news articles, newest as given first: their titles in a list and the chosen one beside
/// it. An article counts as read once it has been shown.
/// </summary>
internal class NewsDialog : DialogBase
{
	private const int DEFAULT_WIDTH = 900;
	private const int DEFAULT_HEIGHT = 600;

	private readonly Label _titleLbl;
	private readonly Label _textLbl;
	private readonly Button _linkBtn;
	private NewsArticle? _shown;

	public NewsDialog(IEnumerable<NewsArticle> articles)
	{
		if (articles == null)
			throw new ArgumentNullException(nameof(articles));
		List<NewsArticle> list = articles.ToList();

		var window = new WindowBox();
		window.Size = new IntVector2(DEFAULT_WIDTH, DEFAULT_HEIGHT);
		// With MinSize set to the starting size, the window can grow beyond 900 by 600 but never
		// shrink below it.
		window.ResizeController.MinSize = window.Size;
		window.BoundsProvider = RootWidget;
		window.TitleTextProvider = Strings.KeyString("News/Title");
		window.AutoClose = false;
		window.CloseButton.Clicked += (_, _) => Close();
		AddChild(window);

		var articlesList = new ListBox();
		articlesList.PercentileRect = new Rect(0, 0, 30, 100);
		window.AddChild(articlesList);

		var articleBox = new ScrollBox();
		articleBox.PercentileRect = new Rect(30, 0, 70, 100);
		articleBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		articleBox.Children.BorderPadding = new Borders(10f);
		articleBox.Children.WidgetPadding = new Vector2(10f);
		window.AddChild(articleBox);

		_titleLbl = new Label();
		_titleLbl.TextRenderer.FontSize = 28;
		_titleLbl.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
		articleBox.AddChild(_titleLbl);

		_textLbl = new Label();
		_textLbl.TextRenderer.XmlFormatting = true;
		_textLbl.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
		articleBox.AddChild(_textLbl);

		_linkBtn = new Button(WidgetRules.Instance.GoodButton);
		_linkBtn.TextProvider = Strings.KeyString("News/ReadMore");
		_linkBtn.Height = 40f;
		_linkBtn.Clicked += (_, _) =>
		{
			// Does nothing when no article has been shown yet or the shown one has no URL.
			if (_shown?.URL is string url)
				Steam.OpenURL(url, out _);
		};
		articleBox.AddChild(_linkBtn);

		var closeBtn = new Button();
		closeBtn.DockMode = DockMode.Bottom;
		closeBtn.Height = 40f;
		closeBtn.TextProvider = Strings.KeyString("Misc/Close");
		closeBtn.Hotkey = Inputs.General.Cancel;
		closeBtn.Clicked += (_, _) => Close();
		window.DockedChildren.Add(closeBtn);

		foreach (NewsArticle article in list)
		{
			var item = new ListItem { Text = article.Title };
			NewsArticle shown = article;
			item.Selected += (_, _) => ShowArticle(shown);
			articlesList.AddChild(item);
		}
		// Selecting the first item shows that article through its Selected handler. With no
		// articles, ShowArticle never runs, so the read-more button is hidden here instead.
		if (articlesList.Children.Count > 0)
			articlesList.Children[0].IsSelected = true;
		else
			_linkBtn.SelfActive = false;
	}

	private void ShowArticle(NewsArticle article)
	{
		_shown = article;
		_titleLbl.Text = article.Title;
		_textLbl.Text = article.Text;
		// A null or empty URL hides the read-more button.
		_linkBtn.SelfActive = !string.IsNullOrEmpty(article.URL);
		// This set is what NewsArticle.IsUnread checks, so from here on the article no longer
		// counts as unread.
		Settings.ReadNewsArticles.Add(article.ID);
	}
}
