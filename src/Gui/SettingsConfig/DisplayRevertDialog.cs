/*
 * Gives the player a fixed time to keep new display settings, or else puts back a snapshot taken
 * before the change. The caller passes that snapshot, made with Settings.FromCurrent, and the
 * countdown starts when the dialog is constructed. On each draw the label shows the whole seconds
 * left. Running out of time, or pressing the revert button, applies the snapshot and closes the
 * dialog. The keep button only closes it. WasReverted tells the caller which of these happened.
 */
using System;
using Garvetix.Game.Gui;
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Timing;
using ScreenMode = Halfling.Windows.ScreenMode;
using VSyncMode = Halfling.Windows.VSyncMode;
using WindowMode = Halfling.Windows.WindowMode;

namespace Garvetix.Gui.SettingsConfig
{
	/// <summary>
	/// Asked after display settings change: the new display is kept only when the player confirms
	/// it before the countdown ends, so a mode the screen cannot show reverts on its own.
	/// </summary>
	internal class DisplayRevertDialog : DialogBase
	{
		/// <summary>
		/// The display settings that a change can make unusable, as they were at one moment.
		/// </summary>
		public sealed class Settings
		{
			/// <summary>
			/// The private init accessors mean that only object initializers inside this class,
			/// such as the one in FromCurrent, can fill these values.
			/// </summary>
			public WindowMode WindowMode { get; private init; }
			public int MonitorIndex { get; private init; }
			public ScreenMode FullScreenMode { get; private init; }
			public VSyncMode VSync { get; private init; }
			public DpiScaleMode DpiScaleMode { get; private init; }

			public static Settings FromCurrent() => new()
			{
				WindowMode = App.Window.WindowMode,
				MonitorIndex = App.Window.MonitorIndex,
				FullScreenMode = App.Window.FullScreenMode,
				VSync = App.Window.VSync,
				DpiScaleMode = Garvetix.Settings.DpiScaleMode,
			};

			public bool DiffersFromCurrent()
			{
				// True as soon as any one of the five values differs from the window or settings
				// now in use.
				return WindowMode != App.Window.WindowMode ||
					MonitorIndex != App.Window.MonitorIndex ||
					!FullScreenMode.Equals(App.Window.FullScreenMode) ||
					VSync != App.Window.VSync ||
					DpiScaleMode != Garvetix.Settings.DpiScaleMode;
			}

			public void Apply()
			{
				App.Window.WindowMode = WindowMode;
				App.Window.MonitorIndex = MonitorIndex;
				App.Window.FullScreenMode = FullScreenMode;
				App.Window.VSync = VSync;
				Garvetix.Settings.DpiScaleMode = DpiScaleMode;
			}
		}

		/// <summary>
		/// How long the player has to confirm the new display.
		/// </summary>
		private const float COUNTDOWN_SECONDS = 15f;

		private readonly Settings _previous;
		private readonly Label _countdownLbl;
		/// <summary>
		/// Taken at construction, so any time before the dialog is first drawn counts against the
		/// countdown.
		/// </summary>
		private readonly Time _start;

		/// <summary>
		/// True when the previous display settings were put back.
		/// </summary>
		public bool WasReverted { get; private set; }

		public DisplayRevertDialog(Settings previous)
		{
			_previous = previous ?? throw new ArgumentNullException(nameof(previous));
			_start = App.Clock.Time;

			var box = new LayoutBox();
			box.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
			box.AnchorRect = AnchorPresets.Center;
			box.Left = -250f;
			box.Right = 250f;
			box.AutoSize.AutoHeightMode = AutoSizeMode.Measure;
			box.AutoSize.Anchor = new Vector2(0.5f);
			box.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			box.Children.BorderPadding = new Borders(20f);
			box.Children.WidgetPadding = new Vector2(10f);
			AddChild(box);

			var question = new Label { TextProvider = Strings.KeyString("Settings/KeepDisplaySettings") };
			question.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
			box.AddChild(question);

			_countdownLbl = new Label();
			_countdownLbl.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
			box.AddChild(_countdownLbl);

			var keepBtn = new Button(WidgetRules.Instance.GoodButton) { TextProvider = Strings.KeyString("Settings/KeepDisplay"), Height = 40f };
			// Keeping only closes the dialog, and WasReverted stays false.
			keepBtn.Clicked += (_, _) => Close();
			box.AddChild(keepBtn);

			var revertBtn = new Button(WidgetRules.Instance.BadButton) { TextProvider = Strings.KeyString("Settings/RevertDisplay"), Height = 40f };
			revertBtn.Clicked += (_, _) => Revert();
			box.AddChild(revertBtn);

			// The check runs only when the box is drawn while active, so the timeout is noticed on
			// the first draw after it passes.
			box.BeforeDrawWhileActive(OnCountdown);
		}

		private void OnCountdown(object sender, EventArgs e)
		{
			// For example, 3.2 seconds after the start, left is 11.8 and the label shows 12. At
			// 14.9 seconds it shows 1, and from 15 seconds on it reverts.
			float left = COUNTDOWN_SECONDS - (float)(App.Clock.Time - _start);
			if (left <= 0f)
			{
				Revert();
				return;
			}
			_countdownLbl.Text = Strings.FormatText("Settings/RevertDisplayCountdownFmt", (int)Math.Ceiling(left));
		}

		private void Revert()
		{
			// The flag makes the snapshot apply only once, even if a later draw or a button click
			// reaches this again before the dialog closes.
			if (WasReverted)
				return;
			WasReverted = true;
			_previous.Apply();
			Close();
		}
	}
}
