/*
 * Builds a labelled row: a frameless SimpleBox holding a label and then the given widget. One
 * method splits the row by percentage and the other gives the label a fixed width. Both reject
 * null arguments and cap the label height at 32, while the wrapped widget takes the full row
 * height.
 */
using Garvetix.Input;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using System;

namespace Garvetix.Gui {
	internal static class UITools {
		/// <summary>
		/// The two percentages sum to 100; for example, labelPercWidth 30 gives the label 30% and
		/// places the widget at 30% with 70% width.
		/// </summary>
		public static SimpleBox WrapInLabeledBox(this Widget toWrap, ITextProvider label, float labelPercWidth = 50, float height = 32, bool xmlFormatting = false) {
			if (toWrap is null) {
				throw new ArgumentNullException(nameof(toWrap));
			}
			if (label is null) {
				throw new ArgumentNullException(nameof(label));
			}

			var box = new SimpleBox();
			box.Height = height;
			box.NineSlice.Flags = NineSliceFlags.None;

			var labelWidget = new Label();
			labelWidget.PercentileWidth = labelPercWidth;
			labelWidget.Height = Mathx.Min(height, 32);
			labelWidget.TextProvider = label;
			labelWidget.TextRenderer.XmlFormatting = xmlFormatting;
			box.AddChild(labelWidget);

			toWrap.PercentileLeft = labelPercWidth;
			toWrap.PercentileWidth = 100 - labelPercWidth;
			toWrap.Height = height;
			box.AddChild(toWrap);

			return box;
		}

		/// <summary>
		/// The widget is set to 100% width but shifted right by labelWidth; for example, labelWidth
		/// 120 starts it at 120.
		/// </summary>
		public static SimpleBox WrapInFixedLabeledBox(Widget toWrap, ITextProvider label, float labelWidth, float height = 32, bool xmlFormatting = false) {
			if (toWrap is null) {
				throw new ArgumentNullException(nameof(toWrap));
			}
			if (label is null) {
				throw new ArgumentNullException(nameof(label));
			}

			var box = new SimpleBox();
			box.Height = height;
			box.NineSlice.Flags = NineSliceFlags.None;

			var labelWidget = new Label();
			labelWidget.Width = labelWidth;
			labelWidget.Height = Mathx.Min(height, 32);
			labelWidget.TextProvider = label;
			labelWidget.TextRenderer.XmlFormatting = xmlFormatting;
			box.AddChild(labelWidget);

			toWrap.PercentileWidth = 100;
			toWrap.Left = labelWidth;
			toWrap.Height = height;
			box.AddChild(toWrap);

			return box;
		}
	}
}
