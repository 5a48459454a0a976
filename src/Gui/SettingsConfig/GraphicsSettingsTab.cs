/*
 * Builds the graphics page of the settings screen and keeps two kinds of settings apart. Most
 * choices go into private fields that snapshot Window and Settings when the tab is constructed,
 * and they reach live state only when ApplySettings runs. Language, UI effects, UI animations and
 * post shader are written to live state as soon as they are picked; their _original* fields keep
 * the values RevertSettings restores. CreateSettingsGui wires dropdowns whose contents depend on
 * one another (monitor, then resolution, then refresh rate), and it recomputes which DPI scales
 * are allowed whenever the window mode, monitor, resolution or window size changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Backgrounds;
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling;
using Halfling.Collections;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Input;
using Halfling.Logging;
using ScreenMode = Halfling.Windows.ScreenMode;
using VSyncMode = Halfling.Windows.VSyncMode;
using WindowMode = Halfling.Windows.WindowMode;
using static Halfling.App;

namespace Garvetix.Gui.SettingsConfig
{
	class GraphicsSettingsTab : SettingsTab
	{
		/// <summary>
		/// Lowest FPS limit a typed value can set; the text-changed handler clamps smaller numbers
		/// up to this.
		/// </summary>
		private const float MIN_FPS_LIMIT = 30f;
		/// <summary>
		/// Used both as the number box's starting value when no limit is active and as the fallback
		/// when the typed text doesn't parse.
		/// </summary>
		private const float DEFAULT_FPS_LIMIT = 100f;

		/// <summary>
		/// Modes offered in the window mode dropdown, in display order; a live mode missing here
		/// falls back to RESIZABLE_WINDOW when the dropdown is first selected.
		/// </summary>
		private static List<WindowMode> SELECTABLE_WINDOW_MODES = new List<WindowMode>
		{
			WindowMode.BORDERLESS_FULLSCREEN,
			WindowMode.EXCLUSIVE_FULLSCREEN,
			WindowMode.RESIZABLE_WINDOW
		};

		/// <summary>
		/// VSync choices in display order; a live mode not in this list shows as OFF.
		/// </summary>
		private static List<VSyncMode> SELECTABLE_VSYNC_MODES = new List<VSyncMode>
		{
			VSyncMode.OFF,
			VSyncMode.ON,
			VSyncMode.FRAMES_2
		};

		/// <summary>
		/// Order matters: getLargestAllowedDpiMode returns the last enabled entry of this list when
		/// the buffered mode itself is disabled.
		/// </summary>
		private static List<DpiScaleMode> SELECTABLE_DPI_MODES = new List<DpiScaleMode>
		{
			DpiScaleMode.Dpi100,
			DpiScaleMode.Dpi125,
			DpiScaleMode.Dpi150,
			DpiScaleMode.Dpi175,
			DpiScaleMode.Dpi200,
			DpiScaleMode.Dpi250,
			DpiScaleMode.Dpi300,
		};

		/// <summary>
		/// Target FPS choices; each label key is built from the enum name, e.g.
		/// "Settings/Graphics/FpsTarget60".
		/// </summary>
		private static List<FpsTargetMode> SELECTABLE_TARGET_FPS_MODES = new List<FpsTargetMode>
		{
			FpsTargetMode.FpsTarget0,
			FpsTargetMode.FpsTarget30,
			FpsTargetMode.FpsTarget60,
		};

		/// <summary>
		/// Resolution multipliers, shown as percentages (0.75 appears as 75). A stored scale not in
		/// this list leaves the dropdown with no selection.
		/// </summary>
		private static List<float> SELECTABLE_RESOLUTION_SCALES = new List<float>
		{
			.5f,
			.75f,
			1,
			1.25f,
			1.5f,
			1.75f,
			2,
			3,
			4
		};

		/// <summary>
		/// Planet resolution multipliers, shown with the same percentage format as the general
		/// resolution scale.
		/// </summary>
		private static List<float> SELECTABLE_PLANET_RESOLUTION_SCALES = new List<float>
		{
			0.5f,
			1,
			2,
		};

		/// <summary>
		/// Grid styles in display order; an unknown stored style shows as Crosses.
		/// </summary>
		private static List<GridRenderer.GridStyle> SELECTABLE_GRID_STYLES = new List<GridRenderer.GridStyle>
		{
			GridRenderer.GridStyle.Crosses,
			GridRenderer.GridStyle.Lines,
			GridRenderer.GridStyle.Off,
		};

		/// <summary>
		/// These buffered fields are read once at construction, so they describe the state when the
		/// tab was created, not when the GUI was built.
		/// </summary>
		private WindowMode _windowMode = Window.WindowMode;
		private int _monitorIndex = Window.MonitorIndex;
		private ScreenMode _fullscreenMode = Window.FullScreenMode;
		private VSyncMode _vsyncMode = Window.VSync;
		private DpiScaleMode _dpiScaleMode = Settings.DpiScaleMode;
		private bool _lockCursor = Settings.LockCursor;
		private FpsTargetMode _targetFps = Settings.TargetFps;
		
		/// <summary>
		/// Remaining buffered fields; each is written back by ApplySettings and compared with live
		/// state in HasChanges.
		/// </summary>
		private float _resScale = Settings.ResolutionScale;
		private float _planetResScale = Settings.PlanetResolutionScale;
		/// <summary>
		/// A live FpsLimit of 0 means no limit, so the checkbox starts cleared and the number box
		/// shows DEFAULT_FPS_LIMIT; a live limit of 60 gives enabled true and value 60.
		/// </summary>
		private bool _fpsLimitEnabled = !Window.FpsLimit.Equals(0);
		/// <summary>
		/// Kept separately from _fpsLimitEnabled so clearing the checkbox doesn't lose the typed
		/// number.
		/// </summary>
		private float _fpsLimitValue = Window.FpsLimit.Equals(0) ? DEFAULT_FPS_LIMIT : Window.FpsLimit;
		private bool _animateBackgrounds = Settings.AnimateBackgrounds;
		private bool _fancyLighting = Settings.FancyLighting;
		private bool _fancyParticles = Settings.FancyParticles;
		private bool _uncompressedTextures = Settings.UncompressedTextures;
		private GridRenderer.GridStyle _backgroundGridStyle = Settings.BackgroundGridStyle;
		private bool _screenShake = Settings.ScreenShake;

		/// <summary>
		/// Baselines for the settings that change live as soon as they are picked; RevertSettings
		/// restores them and ApplySettings moves them to the new live values.
		/// </summary>
		private LanguageInfo _originalLang = Strings.CurrentLanguage;
		private bool _originalUIEffects = Settings.FancyUIEffects;
		private bool _originalUIAnimations = Settings.UIAnimations;
		private int _originalPostShader = Settings.PostShaderIndex;

		/// <summary>
		/// True while the buffered texture choice differs from the live one; it drops back to false
		/// once ApplySettings copies the choice over.
		/// </summary>
		public override bool RequiresRestart => _uncompressedTextures != Settings.UncompressedTextures;

		/// <summary>
		/// Reports pending edits in both groups: buffered fields that differ from live values, and
		/// live immediate settings that have moved away from their baselines.
		/// </summary>
		public override bool HasChanges()
		{
			// The FPS limit is compared in its applied form, so a cleared checkbox counts as 0;
			// with the box cleared and a live limit of 60 this reports a change.
			return
				Window.WindowMode != _windowMode ||
				Window.MonitorIndex != _monitorIndex ||
				Window.FullScreenMode != _fullscreenMode ||
				Window.VSync != _vsyncMode ||
				Settings.DpiScaleMode != _dpiScaleMode ||
				Settings.LockCursor != _lockCursor ||
				Settings.TargetFps != _targetFps ||
				!Settings.ResolutionScale.Equals(_resScale) ||
				!Settings.PlanetResolutionScale.Equals(_planetResScale) ||
				!Window.FpsLimit.Equals(_fpsLimitEnabled ? _fpsLimitValue : 0) ||
				Settings.AnimateBackgrounds != _animateBackgrounds ||
				Settings.FancyLighting != _fancyLighting ||
				Settings.FancyParticles != _fancyParticles ||
				Settings.UncompressedTextures != _uncompressedTextures ||
				Settings.BackgroundGridStyle != _backgroundGridStyle ||
				Settings.ScreenShake != _screenShake ||
				_originalLang != Strings.CurrentLanguage ||
				_originalUIEffects != Settings.FancyUIEffects ||
				_originalUIAnimations != Settings.UIAnimations ||
				_originalPostShader != Settings.PostShaderIndex;
		}

		/// <summary>
		/// Copies every buffered field into Window or Settings, then resets the baselines of the
		/// immediate settings so later HasChanges and RevertSettings calls treat the now-live
		/// values as the starting point.
		/// </summary>
		public override void ApplySettings()
		{
			Window.WindowMode = _windowMode;
			Window.MonitorIndex = _monitorIndex;
			Window.FullScreenMode = _fullscreenMode;
			Window.VSync = _vsyncMode;
			Settings.DpiScaleMode = _dpiScaleMode;
			Settings.LockCursor = _lockCursor;
			Settings.TargetFps = _targetFps;
			Settings.ResolutionScale = _resScale;
			Settings.PlanetResolutionScale = _planetResScale;
			// Writes 0 for "no limit" when the checkbox is cleared, matching how the field
			// initializers decode it.
			Window.FpsLimit = _fpsLimitEnabled ? _fpsLimitValue : 0;
			Settings.AnimateBackgrounds = _animateBackgrounds;
			Settings.FancyLighting = _fancyLighting;
			Settings.FancyParticles = _fancyParticles;
			Settings.UncompressedTextures = _uncompressedTextures;
			Settings.BackgroundGridStyle = _backgroundGridStyle;
			Settings.ScreenShake = _screenShake;

			// Without this re-snapshot a later revert would undo settings the user has already
			// applied.
			_originalLang = Strings.CurrentLanguage;
			_originalUIEffects = Settings.FancyUIEffects;
			_originalUIAnimations = Settings.UIAnimations;
			_originalPostShader = Settings.PostShaderIndex;
		}

		/// <summary>
		/// Restores only the immediate settings; buffered fields need nothing here because they
		/// reach live state only through ApplySettings.
		/// </summary>
		public override void RevertSettings()
		{
			Strings.LoadLanguage(_originalLang);
			Settings.FancyUIEffects = _originalUIEffects;
			Settings.UIAnimations = _originalUIAnimations;
			Settings.PostShaderIndex = _originalPostShader;
		}

		/// <summary>
		/// Builds three category boxes (display, performance, preferences) on the page. Each
		/// control starts from the buffered field or live value and writes user picks back through
		/// a WidgetSelected or SelectionChanged handler. Several handlers share one event, so the
		/// order of subscription and initial selection below matters.
		/// </summary>
		public override void CreateSettingsGui(ScrollBox page)
		{
			// The display category holds language, window, monitor, resolution, refresh rate,
			// VSync, DPI scale and cursor lock controls.
			var categoryBox = CreateCategoryBox(page, Strings.KeyString("Settings/Graphics/DisplayLbl"));
			// Language dropdown
			var language = new DropList();
			language.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/LanguageTip");
			// Each available language becomes one list item; the binding maps widgets back to
			// LanguageInfo for the selection handler.
			var languageBinding = language.ListBox.Children.BindToData(Strings.GetAvailableLanguages(), lang =>
			{
				var item = new ListItem {
					Text = lang.Name
				};
				return item;
			});
			// Pre-selects the language that is active now.
			language.SelectedWidget = languageBinding.GetWidgetForData(Strings.CurrentLanguage);
			categoryBox.AddChild(
				UITools.WrapInLabeledBox(language, Strings.KeyString("Settings/Graphics/Language")));

			// Loads the picked language at once rather than buffering it; _originalLang keeps the
			// previous one for RevertSettings.
			language.ListBox.SelectionManager.WidgetSelected += (a, b) => {
				var selectedInfo = languageBinding.GetDataForWidget(language.SelectedWidget);
				Strings.LoadLanguage(selectedInfo);
			};

			// Window mode dropdown
			var windowMode = new DropList();
			windowMode.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/WindowModeTip");
			// Every selectable window mode gets a localized label and tooltip from the switch
			// below.
			var windowModeBinding = windowMode.ListBox.Children.BindToData(SELECTABLE_WINDOW_MODES, mode =>
			{
				var item = new ListItem();
				switch (mode) {
					case WindowMode.EXCLUSIVE_FULLSCREEN:
						item.TextProvider = Strings.KeyString("Settings/Graphics/ExclusiveFullScreen");
						item.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/ExclusiveFullScreenTip");
						break;
					case WindowMode.RESIZABLE_WINDOW:
						item.TextProvider = Strings.KeyString("Settings/Graphics/ResizableWindow");
						item.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/ResizableWindowTip");
						break;
					case WindowMode.BORDERLESS_FULLSCREEN:
						item.TextProvider = Strings.KeyString("Settings/Graphics/BorderlessFullScreen");
						item.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/BorderlessFullScreenTip");
						break;
				}
				return item;
			});
			// Stores the pick in the buffered field; more handlers on this event are added further
			// down for box visibility and DPI limits.
			windowMode.ListBox.SelectionManager.WidgetSelected += (a, b) => {
				_windowMode = windowModeBinding.GetDataForWidget(windowMode.SelectedWidget);
			};
			categoryBox.AddChild(UITools.WrapInLabeledBox(windowMode, Strings.KeyString("Settings/Graphics/WindowMode")));

			// Monitor dropdown
			var monitor = new DropList();
			// All four visual states get the same renderer setup, so a long monitor description
			// scrolls and clips at the left-aligned box edge in every state.
			monitor.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/MonitorTip");
			monitor.StateNormalTextRenderer.OversizeMode = OversizeMode.SCROLL;
			monitor.StateNormalTextRenderer.HAlignment = HAlignment.LEFT;
			monitor.StateNormalTextRenderer.Clip = true;
			monitor.StateHighlightedTextRenderer.OversizeMode = OversizeMode.SCROLL;
			monitor.StateHighlightedTextRenderer.HAlignment = HAlignment.LEFT;
			monitor.StateHighlightedTextRenderer.Clip = true;
			monitor.StatePressedTextRenderer.OversizeMode = OversizeMode.SCROLL;
			monitor.StatePressedTextRenderer.HAlignment = HAlignment.LEFT;
			monitor.StatePressedTextRenderer.Clip = true;
			monitor.StateDisabledTextRenderer.OversizeMode = OversizeMode.SCROLL;
			monitor.StateDisabledTextRenderer.HAlignment = HAlignment.LEFT;
			monitor.StateDisabledTextRenderer.Clip = true;
			// Items are added in the order GetAvailableMonitors returns them; the selection
			// handler later uses the item's position in this list as the monitor index.
			foreach (var monitorInfo in Window.GetAvailableMonitors()) {
				var item = new ListItem {
					Text = monitorInfo.ToString()
				};
				monitor.AddChild(item);
				// Selects the monitor whose index matches the buffered one; if none matches,
				// nothing is selected.
				if (monitorInfo.MonitorIndex == _monitorIndex) {
					item.IsSelected = true;
				}
			}

			var fullscreenMonitorBox = UITools.WrapInLabeledBox(monitor, Strings.KeyString("Settings/Graphics/Monitor"));
			categoryBox.AddChild(fullscreenMonitorBox);

			// Fullscreen resolution dropdown
			var resolutions = new ListDataSource<IntVector2>(GetMonitorScreenModes().Select(sm => sm.Resolution).Distinct());
			// The resolution list above comes from the current live monitor's modes, already
			// filtered and sorted descending by GetMonitorScreenModes; Distinct drops resolutions
			// that appear more than once with different refresh rates.
			var fullscreenResolution = new DropList();
			fullscreenResolution.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/ResolutionTip");
			var fullscreenResolutionBinding =
				fullscreenResolution.ListBox.Children.BindToData(resolutions, res =>
				{
					var item = new ListItem {
						// disregard warning, this is Halfling/Strings helper function
#pragma warning disable CS0618
						TextProvider = Strings.KeyStringFmt(
							"Settings/Graphics/ResolutionFmt", res.X, res.Y)
#pragma warning restore CS0618
					};
					return item;
				});

			// With no usable modes the dropdown stays empty and unselected.
			if (resolutions.Count > 0)
			{
				// Keeps the buffered fullscreen resolution if the monitor offers it, otherwise
				// picks the first entry, which is the largest after the descending sort.
				fullscreenResolution.SelectedWidget = fullscreenResolutionBinding.HasWidgetForData(_fullscreenMode.Resolution)
					? fullscreenResolutionBinding.GetWidgetForData(_fullscreenMode.Resolution)
					: fullscreenResolutionBinding.GetWidgetForData(resolutions.First());
			}

			var fullscreenResolutionBox = UITools.WrapInLabeledBox(fullscreenResolution, Strings.KeyString("Settings/Graphics/Resolution"));
			categoryBox.AddChild(fullscreenResolutionBox);

			// Changing monitors rebuilds the resolution list for the newly picked index and tries
			// to keep the buffered resolution.
			monitor.ListBox.SelectionManager.WidgetSelected += (a, b) => {
				_monitorIndex = monitor.ListBox.Children.IndexOf(monitor.SelectedWidget);
				resolutions.Clear();
				resolutions.AddRange(GetMonitorScreenModes(_monitorIndex).Select(sm => sm.Resolution).Distinct());
				// The new monitor may offer no modes at all; nothing is selected then, and the
				// stored resolution is left unchanged.
				if (resolutions.Count > 0)
				{
					// A resolution that exists on the new monitor stays selected; otherwise the
					// largest one is chosen.
					fullscreenResolution.SelectedWidget = fullscreenResolutionBinding.HasWidgetForData(_fullscreenMode.Resolution)
						? fullscreenResolutionBinding.GetWidgetForData(_fullscreenMode.Resolution)
						: fullscreenResolutionBinding.GetWidgetForData(resolutions.FirstOrDefault());
				}
			};

			// Fullscreen refresh rate dropdown
			var refreshRates = new ListDataSource<int>(
				from sm in GetMonitorScreenModes()
				let resolution = fullscreenResolutionBinding.GetDataForWidget(fullscreenResolution.SelectedWidget)
				where sm.Resolution == resolution
				select sm.RefreshRate);
			// The refresh rate list above holds the rates the initial monitor offers for the
			// resolution selected just before it was built.
			var fullscreenRefreshRate = new DropList();
			fullscreenRefreshRate.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/RefreshRateTip");
			var fullscreenRefreshRateBinding =
				fullscreenRefreshRate.ListBox.Children.BindToData(refreshRates, rr =>
				{
					var item = new ListItem {
						// disregard warning, this is Halfling/Strings helper function
#pragma warning disable CS0618
						TextProvider = Strings.KeyStringFmt(
							"Settings/Graphics/RefreshRateFmt", rr)
#pragma warning restore CS0618
					};
					return item;
				});
			// Keeps the buffered refresh rate if available, otherwise falls back to the last rate
			// in the order GetMonitorScreenModes produced.
			if (refreshRates.Count > 0)
			{
				fullscreenRefreshRate.SelectedWidget = fullscreenRefreshRateBinding.HasWidgetForData(_fullscreenMode.RefreshRate)
					? fullscreenRefreshRateBinding.GetWidgetForData(_fullscreenMode.RefreshRate)
					: fullscreenRefreshRateBinding.GetWidgetForData(refreshRates.Last());
			}

			var fullscreenRefreshRateBox =
				UITools.WrapInLabeledBox(fullscreenRefreshRate, Strings.KeyString("Settings/Graphics/RefreshRate"));
			categoryBox.AddChild(fullscreenRefreshRateBox);

			// Only the refresh rate part of the buffered fullscreen mode is changed here.
			fullscreenRefreshRate.ListBox.SelectionManager.WidgetSelected += (a, b) => {
				_fullscreenMode.RefreshRate = fullscreenRefreshRateBinding.GetDataForWidget(fullscreenRefreshRate.SelectedWidget);
			};
			// A new resolution stores itself in the buffered mode and reloads the refresh rates
			// offered for it on the monitor now selected.
			fullscreenResolution.ListBox.SelectionManager.WidgetSelected += (a, b) => {
				int monitorIndex = monitor.ListBox.Children.IndexOf(monitor.SelectedWidget);
				var resolution = fullscreenResolutionBinding.GetDataForWidget(fullscreenResolution.SelectedWidget);
				_fullscreenMode.Resolution = resolution;
				// The list is cleared and refilled in place, so the binding rebuilds the dropdown
				// items before a rate is reselected.
				refreshRates.Clear();
				refreshRates.AddRange(from sm in GetMonitorScreenModes(monitorIndex)
									  where sm.Resolution == resolution
									  select sm.RefreshRate);
				// Keeps the previous refresh rate if the new resolution supports it, otherwise
				// takes the last listed rate.
				fullscreenRefreshRate.SelectedWidget = fullscreenRefreshRateBinding.HasWidgetForData(_fullscreenMode.RefreshRate)
					? fullscreenRefreshRateBinding.GetWidgetForData(_fullscreenMode.RefreshRate)
					: fullscreenRefreshRateBinding.GetWidgetForData(refreshRates.Last());
				};

			// VSync dropdown
			var vSync = new DropList();
			vSync.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/VSyncTip");
			var vSyncBinding = vSync.ListBox.Children.BindToData(SELECTABLE_VSYNC_MODES, mode =>
			{
				var item = new ListItem();
				switch (mode) {
					case VSyncMode.OFF:
						item.TextProvider = Strings.KeyString("Settings/Graphics/VSyncOff");
						item.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/VSyncOffTip");
						break;
					case VSyncMode.ON:
						item.TextProvider = Strings.KeyString("Settings/Graphics/VSyncOn");
						item.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/VSyncOnTip");
						break;
					case VSyncMode.FRAMES_2:
						item.TextProvider = Strings.KeyString("Settings/Graphics/VSyncTriBuf");
						item.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/VSyncTriBufTip");
						break;
				}
				return item;
			});
			categoryBox.AddChild(UITools.WrapInLabeledBox(vSync, Strings.KeyString("Settings/Graphics/VSync")));
			// A live VSync mode missing from SELECTABLE_VSYNC_MODES is shown as OFF.
			vSync.SelectedWidget = vSyncBinding.HasWidgetForData(_vsyncMode)
				? vSyncBinding.GetWidgetForData(_vsyncMode)
				: vSyncBinding.GetWidgetForData(VSyncMode.OFF);
			vSync.ListBox.SelectionManager.WidgetSelected += (a, b) => {
				_vsyncMode = vSyncBinding.GetDataForWidget(vSync.SelectedWidget);
			};

// ========================= DPI scaling =========================================

			var dpiMode = new DropList();
			dpiMode.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/DpiScalingTip");
			// The label key is built from the enum name, e.g. "Settings/Graphics/Dpi150"; the
			// disabled tooltip explains why an item can't be picked.
			var dpiModeBinding = dpiMode.ListBox.Children.BindToData(SELECTABLE_DPI_MODES, mode => {
				var item = new ListItem {
					TextProvider = Strings.KeyString($"Settings/Graphics/{mode}"),
				};
				item.ToolTips.InputDisabledTextProvider = Strings.KeyString("Settings/Graphics/DpiScaleDisabledTip");
				return item;
			});
			categoryBox.AddChild(UITools.WrapInLabeledBox(dpiMode, Strings.KeyString("Settings/Graphics/DpiScaling")));

			// Set while updateAllowedDpiScaleModes selects a widget itself, so the selection
			// handler doesn't treat that automatic choice as the user's preference.
			bool isAutoSelectingDpiWidget = false;
			// Enables or disables each DPI item according to whether the scale fits the size the
			// game will run at, then shows the best allowed scale. The signature matches the event
			// handlers it is attached to; the sender and args are ignored.
			void updateAllowedDpiScaleModes(object sender, EventArgs widgetEventArgs) {
				foreach (var item in dpiMode.ListBox.Children) {
					var dpiModeMem = dpiModeBinding.GetDataForWidget(item);

					// The mode is read from the dropdown, not from _windowMode, so the check
					// follows the selection as soon as it changes.
					switch (windowModeBinding.GetDataForWidget(windowMode.SelectedWidget)) {
						case WindowMode.BORDERLESS_WINDOW:
						case WindowMode.RESIZABLE_WINDOW:
							// Windowed modes test against the current window size, which is why a
							// window resize also triggers this method.
							item.SelfInputActive = Settings.IsDpiScaleAllowedForResolution(dpiModeMem, Window.Size);
							break;
						// Borderless fullscreen tests against the desktop bounds of the selected
						// monitor.
						case WindowMode.BORDERLESS_FULLSCREEN:
							int selectedMonitor = monitor.ListBox.Children.IndexOf(monitor.SelectedWidget);
							item.SelfInputActive = Settings.IsDpiScaleAllowedForResolution(dpiModeMem, Window.GetMonitorDesktopBounds(selectedMonitor).Size);
							break;
						// Exclusive fullscreen tests against the selected fullscreen resolution,
						// or against the monitor's desktop size when no resolution is selected,
						// e.g. when the monitor reports no usable modes.
						case WindowMode.EXCLUSIVE_FULLSCREEN:
							var selectedRes = fullscreenResolution.SelectedWidget is not null
							                  ? fullscreenResolutionBinding.GetDataForWidget(fullscreenResolution.SelectedWidget)
							                  : Window.GetMonitorDesktopBounds(monitor.ListBox.Children.IndexOf(monitor.SelectedWidget)).Size;
							item.SelfInputActive = Settings.IsDpiScaleAllowedForResolution(dpiModeMem, selectedRes);
							break;
						default:
							throw new ArgumentOutOfRangeException();
					}
				}

				// The flag brackets the automatic selection so _dpiScaleMode keeps the user's
				// choice even when that choice is disabled right now.
				isAutoSelectingDpiWidget = true;
				dpiMode.SelectedWidget = getLargestAllowedDpiMode();
				isAutoSelectingDpiWidget = false;
			}

			// Returns the widget for the buffered DPI mode if it is enabled, otherwise the last
			// enabled entry of SELECTABLE_DPI_MODES, or null if none is enabled. Example: buffered
			// Dpi200 with only Dpi100 to Dpi150 enabled returns the Dpi150 widget.
			SelectableButton getLargestAllowedDpiMode() {
				SelectableButton allowedDpi = null;
				foreach (var dpi in SELECTABLE_DPI_MODES) {
					if (dpiModeBinding.TryGetWidgetForData(dpi, out var widget) && widget.SelfInputActive) {
						// An enabled match with the buffered mode wins at once, even if larger
						// scales are also enabled.
						if (dpi == _dpiScaleMode) {
							return widget;
						}

						allowedDpi = widget;
					}
				}

				// Holds the last enabled entry seen in the loop, or null when every item is
				// disabled.
				return allowedDpi;
			}

			// Only user picks update the buffered DPI mode; selections made by
			// updateAllowedDpiScaleModes are skipped.
			dpiMode.ListBox.SelectionManager.WidgetSelected += (a, b) => {
				if (!isAutoSelectingDpiWidget) {
					_dpiScaleMode = dpiModeBinding.GetDataForWidget(dpiMode.SelectedWidget);
				}
			};

// ========================= DPI scaling =========================================

			var lockCursor = new ToggleButton(ToggleButton.Style.Checkbox);
			// Cursor lock can't be changed in exclusive fullscreen; the same tooltip is shown
			// while it is disabled.
			lockCursor.TextProvider = Strings.KeyString("Settings/Graphics/LockCursor");
			lockCursor.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/LockCursorTip");
			lockCursor.ToolTips.InputDisabledTextProvider = lockCursor.ToolTips.TextProvider;
			// The deselected-disabled look copies the selected-disabled one, so the disabled
			// checkbox is drawn with the same nine-slice settings whether checked or not.
			lockCursor.DeselectedDisabledNineSlice.CopySettingsFrom(lockCursor.SelectedDisabledNineSlice);

			lockCursor.Height = 32;
			// Input state starts from the buffered mode; the window mode handler below keeps it in
			// step afterwards.
			lockCursor.SelfInputActive = _windowMode != WindowMode.EXCLUSIVE_FULLSCREEN;
			lockCursor.IsSelected = _lockCursor;
			categoryBox.AddChild(lockCursor);
			lockCursor.SelectionChanged += (a, b) => _lockCursor = lockCursor.IsSelected;

			// Shows resolution and refresh rate only for exclusive fullscreen, hides the monitor
			// choice only for a resizable window, and gates cursor lock. Subscribed before the
			// initial selection below so that selection can run it.
			windowMode.ListBox.SelectionManager.WidgetSelected += (sender, widgetEventArgs) => {
				var selectedMode = windowModeBinding.GetDataForWidget(windowMode.SelectedWidget);
				fullscreenResolutionBox.SelfActive = selectedMode == WindowMode.EXCLUSIVE_FULLSCREEN;
				fullscreenRefreshRateBox.SelfActive = selectedMode == WindowMode.EXCLUSIVE_FULLSCREEN;
				fullscreenMonitorBox.SelfActive = selectedMode != WindowMode.RESIZABLE_WINDOW;
				lockCursor.SelfInputActive = selectedMode != WindowMode.EXCLUSIVE_FULLSCREEN;
			};

			// The initial selection happens after the handlers above are attached; a mode outside
			// SELECTABLE_WINDOW_MODES falls back to RESIZABLE_WINDOW.
			windowMode.SelectedWidget = windowModeBinding.HasWidgetForData(_windowMode)
				? windowModeBinding.GetWidgetForData(_windowMode) : windowModeBinding.GetWidgetForData(WindowMode.RESIZABLE_WINDOW);
			// Catch up to the current window state because the events are only raised if the value changes
			updateAllowedDpiScaleModes(null, null);

			// The performance category holds target FPS, resolution scales, rendering toggles and
			// the FPS limit.
			var performanceBox = CreateCategoryBox(page, Strings.KeyString("Settings/Graphics/PerformanceLbl"));

			var targetFps = new DropList();
			targetFps.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/FpsTargetTip");
			var targetFpsBinding = targetFps.ListBox.Children.BindToData(SELECTABLE_TARGET_FPS_MODES, mode => {
				var item = new ListItem {
					TextProvider = Strings.KeyString($"Settings/Graphics/{mode}"),
				};

				return item;
			});
			performanceBox.AddChild(UITools.WrapInLabeledBox(targetFps, Strings.KeyString("Settings/Graphics/FpsTarget"), labelPercWidth: 50));
			// An unknown stored target falls back to FpsTarget30.
			targetFps.SelectedWidget = targetFpsBinding.HasWidgetForData(_targetFps)
				? targetFpsBinding.GetWidgetForData(_targetFps)
				: targetFpsBinding.GetWidgetForData(FpsTargetMode.FpsTarget30);
			targetFps.ListBox.SelectionManager.WidgetSelected += (a, b) => {
				_targetFps = targetFpsBinding.GetDataForWidget(targetFps.SelectedWidget);
			};

			var targetFpsWarning = new Label();
			targetFpsWarning.TextProvider = Strings.KeyString("Settings/Graphics/FpsTargetWarning");
			targetFpsWarning.TextRenderer.XmlFormatting = true;
			targetFpsWarning.AutoSize.AutoHeightMode = AutoSizeMode.STRETCH;
			performanceBox.AddChild(targetFpsWarning);

			// The warning shows when VSync isn't OFF and the target mode's integer value is at
			// least 60.
			void updateTargetFpsVisibility() {
				targetFpsWarning.SelfActive = _vsyncMode != VSyncMode.OFF && !((int)_targetFps < 60);
			}

			// These handlers are added after the ones that store _vsyncMode and _targetFps, so
			// they read the new values.
			vSync.ListBox.SelectionManager.WidgetSelected += (a, b) => updateTargetFpsVisibility();
			targetFps.ListBox.SelectionManager.WidgetSelected += (a, b) => updateTargetFpsVisibility();

			updateTargetFpsVisibility();


			// The resolution scale dropdown lists SELECTABLE_RESOLUTION_SCALES, each shown as a
			// percentage.
			var resScale = new DropList();
			resScale.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/ResolutionScaleTip");
			var resScaleBinding = resScale.ListBox.Children.BindToData(SELECTABLE_RESOLUTION_SCALES, scale =>
			{
				var item = new ListItem();
				// disregard warning, this is Halfling/Strings helper function
#pragma warning disable CS0618
				item.TextProvider = Strings.KeyStringFmt("Settings/Graphics/ResolutionScaleFmt", scale * 100);
#pragma warning restore CS0618
				return item;
			});
			performanceBox.AddChild(UITools.WrapInLabeledBox(resScale, Strings.KeyString("Settings/Graphics/ResolutionScale"), labelPercWidth: 50));
			// No fallback is chosen; a stored scale not in the list leaves the dropdown empty
			// until the user picks one.
			resScale.SelectedWidget = resScaleBinding.HasWidgetForData(_resScale)
				? resScaleBinding.GetWidgetForData(_resScale) : null;
			resScale.ListBox.SelectionManager.WidgetSelected += (a, b) => {
				_resScale = resScaleBinding.GetDataForWidget(resScale.SelectedWidget);
			};

			var planetResScale = new DropList();
			planetResScale.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/PlanetResolutionScaleTip");
			var planetResScaleBinding = planetResScale.ListBox.Children.BindToData(SELECTABLE_PLANET_RESOLUTION_SCALES, scale => {
				var item = new ListItem();
// disregard warning, this is Halfling/Strings helper function
#pragma warning disable CS0618
				item.TextProvider = Strings.KeyStringFmt("Settings/Graphics/ResolutionScaleFmt", scale * 100);
#pragma warning restore CS0618
				return item;
			});
			performanceBox.AddChild(UITools.WrapInLabeledBox(planetResScale, Strings.KeyString("Settings/Graphics/PlanetResolutionScale"), labelPercWidth: 50));
			// Same rule as the resolution scale: an unlisted stored value leaves nothing selected.
			planetResScale.SelectedWidget = planetResScaleBinding.HasWidgetForData(_planetResScale)
				? planetResScaleBinding.GetWidgetForData(_planetResScale) : null;
			planetResScale.ListBox.SelectionManager.WidgetSelected += (a, b) => {
				_planetResScale = planetResScaleBinding.GetDataForWidget(planetResScale.SelectedWidget);
			};
			// animate backgrounds
			var animateBackgrounds = new ToggleButton(ToggleButton.Style.Checkbox);
			// Background animation, fancy lighting and fancy particles are buffered toggles
			// written only by ApplySettings.
			animateBackgrounds.TextProvider = Strings.KeyString("Settings/Graphics/AnimateBackgrounds");
			animateBackgrounds.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/AnimateBackgroundsTip");
			animateBackgrounds.Height = 32;
			animateBackgrounds.IsSelected = _animateBackgrounds;
			performanceBox.AddChild(animateBackgrounds);
			animateBackgrounds.SelectionChanged += (a, b) => _animateBackgrounds = animateBackgrounds.IsSelected;

			// (fancy) lighting
			var fancyLighting = new ToggleButton(ToggleButton.Style.Checkbox);
			fancyLighting.TextProvider = Strings.KeyString("Settings/Graphics/FancyLighting");
			fancyLighting.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/FancyLightingTip");
			fancyLighting.Height = 32;
			fancyLighting.IsSelected = _fancyLighting;
			performanceBox.AddChild(fancyLighting);
			fancyLighting.SelectionChanged += (a, b) => _fancyLighting = fancyLighting.IsSelected;

			// fancy particles
			var fancyParticles = new ToggleButton(ToggleButton.Style.Checkbox);
			fancyParticles.TextProvider = Strings.KeyString("Settings/Graphics/FancyParticles");
			fancyParticles.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/FancyParticlesTip");
			fancyParticles.Height = 32;
			fancyParticles.IsSelected = _fancyParticles;
			performanceBox.AddChild(fancyParticles);
			fancyParticles.SelectionChanged += (a, b) => _fancyParticles = fancyParticles.IsSelected;

			// fancy UI effects
			var fancyUIEffects = new ToggleButton(ToggleButton.Style.Checkbox);
			fancyUIEffects.TextProvider = Strings.KeyString("Settings/Graphics/FancyUIEffects");
			fancyUIEffects.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/FancyUIEffectsTip");
			fancyUIEffects.Height = 32;
			// Unlike the toggles above, UI effects read and write Settings directly, so the change
			// is live at once and reverted through _originalUIEffects.
			fancyUIEffects.IsSelected = Settings.FancyUIEffects;
			performanceBox.AddChild(fancyUIEffects);
			// This handler writes straight to Settings rather than to a buffered field.
			fancyUIEffects.SelectionChanged += (a, b) => Settings.FancyUIEffects = fancyUIEffects.IsSelected;

			// uncompressed textures
			var uncompressedTextures = new ToggleButton(ToggleButton.Style.Checkbox);
			// Changing this toggle makes RequiresRestart true until the choice is applied or
			// toggled back.
			uncompressedTextures.TextProvider = Strings.KeyString("Settings/Graphics/UncompressedTextures");
			uncompressedTextures.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/UncompressedTexturesTip");
			uncompressedTextures.Height = 32;
			uncompressedTextures.IsSelected = _uncompressedTextures;
			performanceBox.AddChild(uncompressedTextures);
			uncompressedTextures.SelectionChanged += (a, b) => _uncompressedTextures = uncompressedTextures.IsSelected;

			// Limit fps
			var limitFps = new ToggleButton(ToggleButton.Style.Checkbox);
			// The checkbox turns the limit on or off; the number box under it holds the limit
			// value.
			limitFps.TextProvider = Strings.KeyString("Settings/Graphics/LimitFps");
			limitFps.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/LimitFpsTip");
			limitFps.Height = 32;
			limitFps.IsSelected = _fpsLimitEnabled;
			performanceBox.AddChild(limitFps);
			var limitFpsNumberbox = new LayoutBox();
			limitFpsNumberbox.Height = 28;
			limitFpsNumberbox.NineSlice.Flags = NineSliceFlags.None;
			limitFpsNumberbox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
			limitFpsNumberbox.Children.BorderPadding = new Borders(32, 0, 0, 0);
			performanceBox.AddChild(limitFpsNumberbox);
			// Ties the number box to the checkbox's selection state through a
			// SelectionStateToggle.
			limitFps.ComponentToggles[limitFpsNumberbox] = new SelectionStateToggle(limitFps.SelectionController);

			var limitFpsNumber = new TextEditField();
			limitFpsNumber.Width = 50;
			limitFpsNumber.Text = _fpsLimitValue.ToString();
			limitFpsNumber.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/LimitFpsNumberTip");
			// Only unsigned decimal characters can be typed, so the parse below mainly fails on
			// empty or malformed text.
			limitFpsNumber.TextEditController.CharFilter = CharFilters.UnsignedDecimal;
			limitFpsNumberbox.AddChild(limitFpsNumber);

			// Clearing the checkbox keeps _fpsLimitValue, so ticking it again restores the typed
			// number.
			limitFps.SelectionChanged += (a, b) => _fpsLimitEnabled = limitFps.IsSelected;
			// Every edit updates the buffered limit at once: unparseable text becomes
			// DEFAULT_FPS_LIMIT and small values are clamped. Example: "12" stores 30, an empty
			// field stores 100, "144" stores 144.
			limitFpsNumber.TextChanged += (a, b) => {
				if (!float.TryParse(limitFpsNumber.Text, out float val)) {
					val = DEFAULT_FPS_LIMIT;
				}

				// Mathx.Max raises anything below MIN_FPS_LIMIT to 30.
				_fpsLimitValue = Mathx.Max(val, MIN_FPS_LIMIT);
			};

			// On leaving the field, its text is rewritten to the clamped value, so the user sees
			// the number that will be applied.
			limitFpsNumber.FocusController.Defocused += (a, b) => {
				limitFpsNumber.Text = _fpsLimitValue.ToString();
			};

			var limitFpsNumberLabel = new Label();
			limitFpsNumberLabel.TextProvider = Strings.KeyString("Settings/Graphics/LimitFpsNumber");
			limitFpsNumberLabel.AutoSize.AutoWidthMode = AutoSizeMode.STRETCH;
			limitFpsNumberbox.AddChild(limitFpsNumberLabel);

			// The preferences category holds screen shake, UI animations, background grid and post
			// shader.
			var preferencesBox = CreateCategoryBox(page, Strings.KeyString("Settings/Graphics/PreferencesLbl"));
			var screenShake = new ToggleButton(ToggleButton.Style.Checkbox);
			screenShake.TextProvider = Strings.KeyString("Settings/Graphics/ScreenShake");
			screenShake.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/ScreenShakeTip");
			screenShake.Height = 32;
			screenShake.IsSelected = _screenShake;
			preferencesBox.AddChild(screenShake);
			screenShake.SelectionChanged += (a, b) => _screenShake = screenShake.IsSelected;

			var uiAnimations = new ToggleButton(ToggleButton.Style.Checkbox);
			uiAnimations.TextProvider = Strings.KeyString("Settings/Graphics/UIAnimations");
			uiAnimations.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/UIAnimationsTip");
			uiAnimations.Height = 32;
			// UI animations are live settings like UI effects; _originalUIAnimations restores them
			// on revert.
			uiAnimations.IsSelected = Settings.UIAnimations;
			preferencesBox.AddChild(uiAnimations);
			// This handler writes straight to Settings rather than to a buffered field.
			uiAnimations.SelectionChanged += (a, b) => Settings.UIAnimations = uiAnimations.IsSelected;

			var backgroundGridStyle = new DropList();
			backgroundGridStyle.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/BackgroundGridTip");
			var backgroundGridStyleBinding = backgroundGridStyle.ListBox.Children.BindToData(SELECTABLE_GRID_STYLES, mode => {
				var item = new ListItem();
				switch (mode) {
					case GridRenderer.GridStyle.Crosses:
						item.TextProvider = Strings.KeyString("Settings/Graphics/BackgroundGridCrosses");
						break;
					case GridRenderer.GridStyle.Lines:
						item.TextProvider = Strings.KeyString("Settings/Graphics/BackgroundGridLines");
						break;
					case GridRenderer.GridStyle.Off:
						item.TextProvider = Strings.KeyString("Settings/Graphics/BackgroundGridOff");
						break;
				}

				return item;
			});
			preferencesBox.AddChild(UITools.WrapInLabeledBox(backgroundGridStyle, Strings.KeyString("Settings/Graphics/BackgroundGrid")));
			// An unknown stored style falls back to Crosses.
			backgroundGridStyle.SelectedWidget = backgroundGridStyleBinding.HasWidgetForData(_backgroundGridStyle)
				? backgroundGridStyleBinding.GetWidgetForData(_backgroundGridStyle)
				: backgroundGridStyleBinding.GetWidgetForData(GridRenderer.GridStyle.Crosses);
			backgroundGridStyle.ListBox.SelectionManager.WidgetSelected += (a, b) =>
				_backgroundGridStyle = backgroundGridStyleBinding.GetDataForWidget(backgroundGridStyle.SelectedWidget);

			var postShader = new DropList();
			postShader.ToolTips.TextProvider = Strings.KeyString("Settings/Graphics/PostShaderTip");
			// Items follow the order of GameApp.Rules.PostShaders, so an item's position in the
			// list is the shader index.
			for (int i = 0; i < GameApp.Rules.PostShaders.Length; i++) {
				var item = new ListItem();
				item.TextProvider = GameApp.Rules.PostShaders[i].NameKey;
				postShader.AddChild(item);
				// A stored index outside the array's range leaves nothing selected.
				if (i == Settings.PostShaderIndex) {
					item.IsSelected = true;
				}
			}
			preferencesBox.AddChild(UITools.WrapInLabeledBox(postShader, Strings.KeyString("Settings/Graphics/PostShader"), 30, 32));
			// Writes the index to Settings at once; _originalPostShader restores it on revert.
			postShader.ListBox.SelectionManager.WidgetSelected += (a, b) =>
				Settings.PostShaderIndex = postShader.ListBox.Children.IndexOf(postShader.ListBox.SelectedWidget);


			// Update windowMode settings whenever anything about the windows changes
			windowMode.ListBox.SelectionManager.WidgetSelected += updateAllowedDpiScaleModes;
			// These subscriptions come after all other handlers on the same events, so the DPI
			// check runs after the buffered fields and dependent lists are updated.
			fullscreenResolution.ListBox.SelectionManager.WidgetSelected += updateAllowedDpiScaleModes;
			monitor.ListBox.SelectionManager.WidgetSelected += updateAllowedDpiScaleModes;
			// Window resizes or mode changes reach the DPI check through WeakEventHandler by event
			// name, which matters for the windowed modes that test against Window.Size.
			WeakEventHandler.Subscribe(Window, "ResizedOrModeChanged", (EventHandler<EventArgs>)updateAllowedDpiScaleModes);

			// Applied to the page and to the children of all three category boxes.
			WidgetRules.AddChildrenLocationTweens(page.Children);
			WidgetRules.AddChildrenLocationTweens(categoryBox.Children);
			WidgetRules.AddChildrenLocationTweens(performanceBox.Children);
			WidgetRules.AddChildrenLocationTweens(preferencesBox.Children);
		}

		/// <summary>
		/// Returns the screen modes of a monitor, defaulting to the live Window.MonitorIndex rather
		/// than the buffered one, with modes smaller than the minimum window size removed and the
		/// rest sorted descending.
		/// </summary>
		private static List<ScreenMode> GetMonitorScreenModes(int? monitorIndex = null)
		{
			// A copy is made so RemoveAll and Sort don't act on the list Window returns.
			var resolutions =
				new List<ScreenMode>(Window.GetMonitorScreenModes(monitorIndex ?? Window.MonitorIndex));
			// Remove everything below the minimum size
			resolutions.RemoveAll(res => res.Width < Window.MinWholeWindowSize.X || res.Height < Window.MinWholeWindowSize.Y);
			// Sort them in descending order
			resolutions.Sort((sm1, sm2) => sm2.CompareTo(sm1));
			// An empty result is only logged together with the unfiltered modes; callers receive
			// the empty list and must handle it, as the Count checks in CreateSettingsGui do.
			if (resolutions.Count == 0) {
				Logger.Log($"No screen modes above minimum resolution. Available modes: ");
				foreach (var res in Window.GetMonitorScreenModes(monitorIndex ?? Window.MonitorIndex))
				{
					Logger.Log("\t" + res);
				}
			}
			return resolutions;
		}
	}
}
