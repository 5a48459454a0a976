/*
 * Builds the credits page: a menu background, a scroll box holding one centred label with the
 * credits text, and a back button that pops this state. While the scroll box is active, OnScroll
 * runs before each draw and moves the vertical bar down at a fixed speed scaled by frame time. The
 * menu creates its background and disposes it when popped.
 */
using System;
using Garvetix.Backgrounds;
using Garvetix.Game.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Text;

namespace Garvetix.Gui
{
	/// <summary>
	/// The credits, over their own menu background (MenuRules.CreditsBackground), scrolling slowly
	/// upward; Back or Escape returns to the title screen.
	/// </summary>
	internal class CreditsMenu : GuiRoot
	{
		/// <summary>
		/// How fast the credits scroll, in UI units per second.
		/// </summary>
		private const float SCROLL_SPEED = 40f;

		private readonly MenuBackground _background;
		private readonly ScrollBox _scrollBox;

		public MenuRules Rules => GameApp.Rules.Menus;

		public CreditsMenu()
		{
			MenuBackgroundRules bgRules = Rules.CreditsBackground;
			// The key takes a fresh random seed from App.Rand, so each new credits menu can show a
			// different background of the configured style.
			_background = new MenuBackground(new BackgroundKey(bgRules.BackgroundStyle, App.Rand.UInt64()),
				bgRules.LightSource, bgRules.Planet);
			AddChild(_background);

			_scrollBox = new ScrollBox();
			_scrollBox.NineSlice.Flags = NineSliceFlags.None;
			_scrollBox.AnchorRect = AnchorPresets.Fill;
			// These insets keep the text 100 units from the sides and the bottom, clear of the
			// back button placed 70 units above the bottom edge.
			_scrollBox.Left = 100f;
			_scrollBox.Right = -100f;
			_scrollBox.Top = 50f;
			_scrollBox.Bottom = -100f;
			_scrollBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			_scrollBox.ScrollBarController.ShowHorizontal = ScrollBarShowMode.Never;
			AddChild(_scrollBox);

			var text = new Label();
			text.TextProvider = Strings.KeyString("Credits/Text");
			text.TextRenderer.XmlFormatting = true;
			text.TextRenderer.HAlignment = HAlignment.Center;
			text.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
			// Grow lets the label take the full height of the credits text, which is what gives
			// the scroll box a range to scroll.
			text.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
			_scrollBox.AddChild(text);

			var backBtn = new ImageButton(Rules.BackIcon);
			backBtn.AnchorRect = AnchorPresets.BottomLeft;
			backBtn.Location = new Vector2(20f, -70f);
			backBtn.Size = new Vector2(200f, 50f);
			backBtn.TextProvider = Strings.KeyString("Misc/Back");
			backBtn.Hotkey = Inputs.General.Cancel;
			backBtn.Clicked += (_, _) => App.Director.PopState(this);
			AddChild(backBtn);

			_scrollBox.BeforeDrawWhileActive(OnScroll);
		}

		protected override void Popped()
		{
			base.Popped();
			// The background was created by this menu, so it is released here, after the base
			// handling.
			_background.Dispose();
		}

		private void OnScroll(object sender, EventArgs e)
		{
			// Scrolls on its own unless the player has dragged past the end.
			ScrollBar bar = _scrollBox.VerticalScrollBar;
			// At 60 frames per second, DeltaTime is about 0.0167 s, so the bar moves about 0.67
			// units a frame. Min stops it exactly at MaxValue, after which this check leaves the
			// bar alone.
			if (bar.Value < bar.MaxValue)
				bar.Value = Mathx.Min(bar.Value + SCROLL_SPEED * (float)App.Clock.DeltaTime, bar.MaxValue);
		}
	}
}
