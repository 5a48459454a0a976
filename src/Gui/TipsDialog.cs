/*
 * Builds a fixed 600 by 400 window showing one tip's title and its XML-formatted text, with an OK
 * button docked at the bottom. Both the OK button and the window's close button close the dialog.
 * The tip is marked seen in the constructor, so creating the dialog counts even before it is
 * shown.
 */
using System;
using Garvetix.Codex;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;

namespace Garvetix.Gui
{
	/// <summary>
	/// Shows one codex tip at startup. The tip counts as seen once shown, so the next start shows
	/// the next unseen tip.
	/// </summary>
	internal class TipsDialog : DialogBase
	{
		private const int DEFAULT_WIDTH = 600;
		private const int DEFAULT_HEIGHT = 400;

		public TipsDialog(CodexPageRules tip)
		{
			// Checked before any widget is built.
			if (tip == null)
				throw new ArgumentNullException(nameof(tip));

			var window = new WindowBox();
			window.Size = new IntVector2(DEFAULT_WIDTH, DEFAULT_HEIGHT);
			window.BoundsProvider = RootWidget;
			window.TitleTextProvider = CodexDialog.GetTitle(tip);
			// With auto close off, the close button acts only through the handler, which closes
			// the whole dialog.
			window.AutoClose = false;
			window.CloseButton.Clicked += (_, _) => Close();
			window.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			window.Children.BorderPadding = new Borders(10f);
			AddChild(window);

			var text = new Label();
			text.TextProvider = CodexDialog.GetText(tip);
			text.TextRenderer.XmlFormatting = true;
			// The label grows with the text's height.
			text.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
			window.AddChild(text);

			var okBtn = new Button(WidgetRules.Instance.OkayButton);
			okBtn.DockMode = DockMode.Bottom;
			okBtn.Height = 40f;
			okBtn.TextProvider = Strings.KeyString("Misc/Okay");
			okBtn.Hotkey = Inputs.General.Confirm;
			okBtn.Clicked += (_, _) => Close();
			window.DockedChildren.Add(okBtn);

			// Runs last, only once the window is fully built.
			CodexDialog.MarkSeen(tip);
		}
	}
}
