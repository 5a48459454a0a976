/*
 * Provides a settings tab for miscellaneous options, covering news and tips, tutorials,
 * networking, player name, FPS display, screenshot format and pausing. It keeps a private copy of
 * each value, taken from Settings and App.Director when the tab object is constructed. The widgets
 * built in CreateSettingsGui start from those copies and write edits back into them. HasChanges
 * compares the copies with the live values, and ApplySettings writes them back. The
 * reset-tutorials button is the exception: it changes Settings at once instead of going through a
 * field.
 */
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Steamworks;
using Halfling;
using Halfling.Application;
using Halfling.Collections;
using Halfling.Events;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Steamworks;
using System;
using System.Collections.Generic;

namespace Garvetix.Gui.SettingsConfig
{
    class MiscSettings : SettingsTab
    {
        /// <summary>
        /// These initializers run when the tab is constructed, so each field holds that moment's
        /// value. HasChanges then measures later live values against this snapshot.
        /// </summary>
        private bool _showNewsOnStartup = Settings.ShowNewsOnStartup;
        private bool _showTipsOnStartup = Settings.ShowTipsOnStartup;
        private bool _showNewsAlerts = Settings.ShowNewsAlerts;
        private bool _autoDisableMods = Settings.AutoDisableMods;
        private bool _pauseOnLostFocus = Settings.AutoPauseOnLostFocus;
        private bool _cycleMenuBackground = Settings.CycleMainMenuBackground;
        /// <summary>
        /// The debug mode is read from and written to App.Director rather than Settings.
        /// </summary>
        private DebugMode _debugMode = App.Director.DebugMode;
        private bool _desyncDebugging = Settings.EnableDesyncDebugging;
        private long _maxSendRate = Settings.MaxSendRate;
        private ImageFileFormat _screenshotFormat = Settings.DefaultScreenshotFormat;
        private bool _showTutorials = Settings.ShowTutorials;
        /// <summary>
        /// Null stands for no override being stored.
        /// </summary>
        private string? _playerNameOverride = Settings.PlayerNameOverride;

        /// <summary>
        /// The order of this list is the order of items in the screenshot drop list. A saved format
        /// that is not in this list leaves the drop list with nothing selected.
        /// </summary>
        private static readonly List<ImageFileFormat> SELECTABLE_SCREENSHOT_FORMATS = new List<ImageFileFormat>
        {
            ImageFileFormat.Jpeg,
            ImageFileFormat.Png,
            ImageFileFormat.Bmp
        };

        /// <summary>
        /// The order of this list is the order of items in the FPS drop list. A mode outside it
        /// leaves that list with nothing selected.
        /// </summary>
        private static readonly List<DebugMode> SELECTABLE_DEBUG_MODES = new List<DebugMode>
        {
            DebugMode.None,
            DebugMode.HudCorner,
            DebugMode.CursorCorner
        };

        public MiscSettings()
        {
        }

        /// <summary>
        /// Returns true as soon as any one of the twelve staged values differs from its live
        /// counterpart. The || chain short-circuits at the first mismatch. The player name
        /// comparison uses string value equality, so a null override differs from an empty string.
        /// </summary>
        public override bool HasChanges()
        {
            return Settings.ShowNewsOnStartup != _showNewsOnStartup ||
                   Settings.ShowTipsOnStartup != _showTipsOnStartup ||
                   Settings.ShowNewsAlerts != _showNewsAlerts ||
                   Settings.AutoDisableMods != _autoDisableMods ||
                   Settings.AutoPauseOnLostFocus != _pauseOnLostFocus ||
                   Settings.CycleMainMenuBackground != _cycleMenuBackground ||
                   App.Director.DebugMode != _debugMode ||
                   Settings.EnableDesyncDebugging != _desyncDebugging ||
                   Settings.MaxSendRate != _maxSendRate ||
                   Settings.DefaultScreenshotFormat != _screenshotFormat ||
                   Settings.PlayerNameOverride != _playerNameOverride ||
                   Settings.ShowTutorials != _showTutorials;
        }

        /// <summary>
        /// Copies every staged field back to its live location. The player name alone is written
        /// conditionally.
        /// </summary>
        public override void ApplySettings()
        {
            Settings.ShowNewsOnStartup = _showNewsOnStartup;
            Settings.ShowTipsOnStartup = _showTipsOnStartup;
            Settings.ShowNewsAlerts = _showNewsAlerts;
            Settings.AutoDisableMods = _autoDisableMods;
            Settings.AutoPauseOnLostFocus = _pauseOnLostFocus;
            Settings.CycleMainMenuBackground = _cycleMenuBackground;
            App.Director.DebugMode = _debugMode;
            Settings.EnableDesyncDebugging = _desyncDebugging;
            Settings.MaxSendRate = _maxSendRate;
            Settings.DefaultScreenshotFormat = _screenshotFormat;

            Settings.ShowTutorials = _showTutorials;

            // The override is only touched when it differs from the stored one, so an unchanged
            // name is neither rewritten nor cleared.
            if (Settings.PlayerNameOverride != _playerNameOverride)
            {
                // The && checks Steam.IsInitialized first, so SteamFriends is never queried
                // without Steam. If the typed name equals the Steam persona name, the override is
                // cleared instead of stored. For example, a persona of "Sam" with "Sam" typed
                // stores null.
                if (Steam.IsInitialized && SteamFriends.GetPersonaName() == _playerNameOverride)
                {
                    Settings.PlayerNameOverride = null;
                }
                else
                {
                    Settings.PlayerNameOverride = _playerNameOverride;
                }
            }
        }

        /// <summary>
        /// Builds four category boxes in page order: updates, tutorials, networking and other. Each
        /// widget's initial state comes from the staged fields. Each change handler writes only to
        /// its field, leaving Settings untouched until ApplySettings.
        /// </summary>
        public override void CreateSettingsGui(ScrollBox page)
        {
            var updatesBox = SettingsTab.CreateCategoryBox(page, Strings.KeyString("Settings/Misc/UpdatesLbl"));
            var autoDisableMods = new ToggleButton
            {
                TextProvider = Strings.KeyString("Settings/Misc/AutoDisableMods"),
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Settings/Misc/AutoDisableModsTip")
                },
                Height = 32,
                IsSelected = _autoDisableMods
            };
            updatesBox.AddChild(autoDisableMods);
            // The handler is attached after IsSelected is set in the initializer, so setting the
            // initial state cannot run it.
            autoDisableMods.SelectionChanged += (_, _) => _autoDisableMods = autoDisableMods.IsSelected;

            var showNews = new ToggleButton
            {
                TextProvider = Strings.KeyString("Settings/Misc/ShowNews"),
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Settings/Misc/ShowNewsTip")
                },
                Height = 32,
                IsSelected = _showNewsOnStartup
            };
            updatesBox.AddChild(showNews);
            showNews.SelectionChanged += (_, _) => _showNewsOnStartup = showNews.IsSelected;

            var showAlerts = new ToggleButton
            {
                TextProvider = Strings.KeyString("Settings/Misc/ShowAlerts"),
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Settings/Misc/ShowAlertsTip")
                },
                Height = 32,
                IsSelected = _showNewsAlerts
            };
            updatesBox.AddChild(showAlerts);
            showAlerts.SelectionChanged += (_, _) => _showNewsAlerts = showAlerts.IsSelected;

            var tutorialsBox = SettingsTab.CreateCategoryBox(page, Strings.KeyString("Settings/Misc/TutorialsLbl"));

            var showTutorials = new ToggleButton
            {
                TextProvider = Strings.KeyString("Settings/Misc/ShowTutorials"),
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Settings/Misc/ShowTutorialsTip")
                },
                Height = 32,
                IsSelected = _showTutorials
            };
            tutorialsBox.AddChild(showTutorials);
            showTutorials.SelectionChanged += (_, _) => _showTutorials = showTutorials.IsSelected;

            var showTips = new ToggleButton
            {
                TextProvider = Strings.KeyString("Settings/Misc/ShowTips"),
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Settings/Misc/ShowTipsTip")
                },
                Height = 32,
                IsSelected = _showTipsOnStartup
            };
            tutorialsBox.AddChild(showTips);
            showTips.SelectionChanged += (_, _) => _showTipsOnStartup = showTips.IsSelected;

            var resetTutorialsButton = new Button
            {
                TextProvider = Strings.KeyString("Settings/Misc/ResetTutorials"),
                Height = 32
            };
            // The handler is async so it can await the confirmation dialog without blocking. The
            // OK path clears CodexPageStates immediately, outside the staged fields. Neither
            // HasChanges nor ApplySettings sees it, and leaving the tab does not restore it.
            resetTutorialsButton.Clicked += async (_, _) =>
            {
                var answer = await TwoButtonDialog.Show(Strings.GetText("Settings/Misc/ConfirmResetTutorials"));

                if (answer == TwoButtonDialog.DialogResponse.OK)
                {
                    Settings.CodexPageStates.Clear();
                }
            };
            tutorialsBox.AddChild(resetTutorialsButton);

            var networkingBox = SettingsTab.CreateCategoryBox(page, Strings.KeyString("Settings/Misc/NetworkLbl"));
            var desyncDebugging = new ToggleButton
            {
                TextProvider = Strings.KeyString("Settings/Misc/DesyncDebugging"),
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Settings/Misc/DesyncDebuggingTip")
                },
                Height = 32,
                IsSelected = _desyncDebugging
            };
            networkingBox.AddChild(desyncDebugging);
            desyncDebugging.SelectionChanged += (_, _) => _desyncDebugging = desyncDebugging.IsSelected;

            var maxSendRate = new TextEditField
            {
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Settings/Misc/MaxSendRateTip")
                },
                Height = 32
            };
            // The filter limits typed characters to those of an unsigned integer, so the parse
            // below mostly sees digits.
            maxSendRate.TextEditController.CharFilter = CharFilters.UnsignedInteger;
            maxSendRate.Text = _maxSendRate.ToString();
            maxSendRate.TextChanged += (_, _) =>
            {
                // When TryParse fails, for example on empty text or a number too large for long,
                // val is left at 0. The Max then raises anything below 100 to 100. So "" and "50"
                // both stage 100, while "2500" stages 2500. The text box can still show "50" while
                // the field holds 100.
                long.TryParse(maxSendRate.Text, out long val);
                _maxSendRate = Mathx.Max(val, 100L);
            };
            // On losing focus, the text is rewritten from the staged value so the display matches
            // what will be applied. For example, "50" becomes "100".
            maxSendRate.FocusController.Defocused += (_, _) => maxSendRate.Text = _maxSendRate.ToString();

            networkingBox.AddChild(UITools.WrapInLabeledBox(maxSendRate, Strings.KeyString("Settings/Misc/MaxSendRate"), 60, 32, false));

            // The box starts from GetLocalPlayerName rather than the staged override. Input is
            // turned off while in a game, and the disabled tooltip explains why. Names are capped
            // at 20 characters.
            var playerName = new TextEditField
            {
                MaxTextLength = 20,
                Text = GameApp.Instance.GetLocalPlayerName(),
                StateEnabledTextRenderer = { FontSize = 24 },
                StateDisabledTextRenderer = { FontSize = 24 },
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Settings/Gameplay/PlayerNameTip"),
                    InputDisabledTextProvider = Strings.KeyString("Settings/Gameplay/PlayerNameDisabledTip")
                },
                SelfInputActive = !GameRoot.IsInGame
            };
            // Each edit stages a sanitized copy of the name, while the box keeps showing the raw
            // text.
            playerName.TextChanged += (_, _) => _playerNameOverride = TextUtils.SanitizePlayerName(playerName.Text);
            playerName.FocusController.Defocused += (_, _) =>
            {
                // Empty text skips sanitizing, so an emptied box stages an empty string. Non-empty
                // text is replaced by its sanitized form so the box shows what will be saved.
                if (!string.IsNullOrEmpty(playerName.Text))
                {
                    playerName.Text = TextUtils.SanitizePlayerName(playerName.Text);
                }

                _playerNameOverride = playerName.Text;
            };
            networkingBox.AddChild(UITools.WrapInLabeledBox(playerName, Strings.KeyString("Settings/Gameplay/PlayerName"), 40, 32, false));
            // The input filter is cleared only for the moment Confirm is read, then restored, so
            // other input handling sees the filter unchanged. Pressing Confirm gives up focus,
            // which leads to the Defocused handler above normalizing the name.
            playerName.BeforeInputWhileFocused(delegate
            {
                var lastInputFilter = App.Input.InputFilter;
                App.Input.InputFilter = null;
                bool confirmPressed = Inputs.General.Confirm.WasPressed;
                App.Input.InputFilter = lastInputFilter;

                if (confirmPressed)
                    playerName.FocusController.RelinquishFocus();
            });

            var otherBox = SettingsTab.CreateCategoryBox(page, Strings.KeyString("Settings/Misc/OtherLbl"));
            var showFps = new DropList
            {
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Settings/Misc/ShowFpsTip")
                }
            };
            // BindToData calls the factory once per mode in SELECTABLE_DEBUG_MODES to build a
            // ListItem. The returned binding maps between each mode and its widget in both
            // directions, and the lines below rely on that mapping.
            var showFpsBinding = showFps.ListBox.Children.BindToData(SELECTABLE_DEBUG_MODES, delegate (DebugMode mode)
            {
                var item = new ListItem();

                switch (mode)
                {
                    case DebugMode.None:
                        item.TextProvider = Strings.KeyString("Settings/Misc/FpsNone");
                        item.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/FpsNoneTip");
                        break;
                    case DebugMode.HudCorner:
                        item.TextProvider = Strings.KeyString("Settings/Misc/FpsInCorner");
                        item.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/FpsInCornerTip");
                        break;
                    case DebugMode.CursorCorner:
                        item.TextProvider = Strings.KeyString("Settings/Misc/FpsFollowsCursor");
                        item.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/FpsFollowsCursorTip");
                        break;
                }

                return item;
            });

            // Preselects the item for the staged mode. If the mode has no bound widget, the
            // selection is set to null instead of calling GetWidgetForData.
            showFps.SelectedWidget = showFpsBinding.HasWidgetForData(_debugMode) ? showFpsBinding.GetWidgetForData(_debugMode) : null;

            otherBox.AddChild(UITools.WrapInLabeledBox(showFps, Strings.KeyString("Settings/Misc/ShowFps"), 40, 32, false));

            // The null check skips a cleared selection, so the staged mode only changes when an
            // actual item is picked. The mode is recovered through the binding rather than from
            // the item's text.
            showFps.ListBox.SelectionManager.WidgetSelected += delegate
            {
                if (showFps.SelectedWidget != null)
                {
                    _debugMode = showFpsBinding.GetDataForWidget(showFps.SelectedWidget);
                }
            };

            var screenshotFormat = new DropList
            {
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Settings/Misc/ScreenshotFormatTip")
                }
            };
            // Built the same way as the FPS list: one ListItem per format, mapped through the
            // binding.
            var screenshotFormatBinding = screenshotFormat.ListBox.Children.BindToData(SELECTABLE_SCREENSHOT_FORMATS, delegate (ImageFileFormat format)
            {
                var item = new ListItem();

                switch (format)
                {
                    case ImageFileFormat.Jpeg:
                        item.TextProvider = Strings.KeyString("Settings/Misc/Jpeg");
                        item.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/JpegTip");
                        break;
                    case ImageFileFormat.Png:
                        item.TextProvider = Strings.KeyString("Settings/Misc/Png");
                        item.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/PngTip");
                        break;
                    case ImageFileFormat.Bmp:
                        item.TextProvider = Strings.KeyString("Settings/Misc/Bmp");
                        item.ToolTips.TextProvider = Strings.KeyString("Settings/Misc/BmpTip");
                        break;
                }

                return item;
            });

            // Preselects the staged format when it has a bound item, and leaves nothing selected
            // otherwise.
            screenshotFormat.SelectedWidget = screenshotFormatBinding.HasWidgetForData(_screenshotFormat) ? screenshotFormatBinding.GetWidgetForData(_screenshotFormat) : null;

            otherBox.AddChild(UITools.WrapInLabeledBox(screenshotFormat, Strings.KeyString("Settings/Misc/ScreenshotFormat"), 60, 32, false));

            // The staged format is read back through the binding, and only when an item is
            // actually selected.
            screenshotFormat.ListBox.SelectionManager.WidgetSelected += delegate
            {
                if (screenshotFormat.SelectedWidget != null)
                {
                    _screenshotFormat = screenshotFormatBinding.GetDataForWidget(screenshotFormat.SelectedWidget);
                }
            };

            var pauseOnLostFocus = new ToggleButton
            {
                TextProvider = Strings.KeyString("Settings/Misc/LostFocusPause"),
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Settings/Misc/LostFocusPauseTip")
                },
                Height = 32,
                IsSelected = _pauseOnLostFocus
            };
            otherBox.AddChild(pauseOnLostFocus);
            pauseOnLostFocus.SelectionChanged += (_, _) => _pauseOnLostFocus = pauseOnLostFocus.IsSelected;

            var cycleMenuBackground = new ToggleButton
            {
                TextProvider = Strings.KeyString("Settings/Misc/CycleMenuBackground"),
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Settings/Misc/CycleMenuBackgroundTip")
                },
                Height = 32,
                IsSelected = _cycleMenuBackground
            };
            otherBox.AddChild(cycleMenuBackground);
            cycleMenuBackground.SelectionChanged += (_, _) => _cycleMenuBackground = cycleMenuBackground.IsSelected;

            // This runs last, after every box and widget has been added to the page.
            WidgetRules.AddChildrenLocationTweens(page.Children);
            WidgetRules.AddChildrenLocationTweens(updatesBox.Children);
            WidgetRules.AddChildrenLocationTweens(tutorialsBox.Children);
            WidgetRules.AddChildrenLocationTweens(otherBox.Children);
        }
    }
}
