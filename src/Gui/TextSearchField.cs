/*
 * Builds a monospaced text entry field with a search icon docked on the left and an "X" clear
 * button docked on the right. Clicking the clear button empties the text. A TextChanged handler
 * then keeps the button active only while the field holds text.
 */
using Garvetix.Localization;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Steamworks;
using System;
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using static Halfling.Gui.Dialogs.OptionsDialog;
using Garvetix.Ships;

namespace Garvetix.Gui {
	internal class TextSearchField : TextEditField {
		public TextSearchField() : base(Style.MonoFont) {
			var searchIcon = new Image(GameApp.Rules.Menus.SearchIcon) {
				Width = 26,
				DockMode = DockMode.Left
			};
			searchIcon.Sprite.ScaleMode = SpriteScaleMode.FitInside;
			DockedChildren.Add(searchIcon);

			var clearBtn = new Button {
				Text = "X",
				Width = 26,
				DockMode = DockMode.Right,
				SelfActive = Text.Length > 0,
			};
			// All four button states drop their nine-slice frame, so only the coloured X shows.
			clearBtn.StateNormalNineSlice.Flags = NineSliceFlags.None;
			clearBtn.StateHighlightedNineSlice.Flags = NineSliceFlags.None;
			clearBtn.StatePressedNineSlice.Flags = NineSliceFlags.None;
			clearBtn.StateDisabledNineSlice.Flags = NineSliceFlags.None;
			clearBtn.StateNormalTextRenderer.Color = WidgetRules.Instance.BadTextColor;
			clearBtn.StateHighlightedTextRenderer.Color = WidgetRules.Instance.BadTextColor;
			clearBtn.StateHighlightedTextRenderer.Font = WidgetRules.Instance.GlowFont;
			clearBtn.StatePressedTextRenderer.Color = WidgetRules.Instance.BadTextColor;
			DockedChildren.Add(clearBtn);
			clearBtn.Clicked += (a, b) => Text = "";
			TextChanged += (a, b) => clearBtn.SelfActive = Text.Length > 0;
		}
	}
}
