/*
 * Builds and runs a modal settings window in which each settings tab is a SettingsTab kept in a
 * shared list, shown as a page in a left-docked tab list. A page's widgets are built when it
 * starts rendering and cleared when it stops, so every visit rebuilds them from the tab's current
 * state. Okay, Cancel, the window's close button and Apply all end in ApplySettings or
 * RevertSettings across every tab. ApplySettings can show a display-revert prompt and a restart
 * prompt. If the display change was reverted, Apply replaces this dialog with a new one on the
 * same tab.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Halfling;
using Halfling.Application;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Dialogs;
using Halfling.Logging;
using Garvetix.Game;
using Garvetix.Input;
using Garvetix.Localization;

namespace Garvetix.Gui.SettingsConfig {
    internal partial class SettingsDialog : DialogBase {
        const int DEFAULT_WIDTH = 700;
        const int DEFAULT_HEIGHT = 600;
        /// <summary>
        /// May be null; it decides whether a current-game tab exists, and Apply passes it to the
        /// dialog it builds on reload.
        /// </summary>
        readonly GameRoot? _game;
        readonly WindowBox _window;
        readonly TabBox _tabBox;
        /// <summary>
        /// Every tab in the order it was added, which is also the order of the tab buttons; apply,
        /// revert and the restart check loop over it.
        /// </summary>
        readonly List<SettingsTab> _settingsGroups;
        /// <summary>
        /// Starts inactive; OnBeforeInput turns it on and OnApplyClicked turns it off again.
        /// </summary>
        readonly Button _applyBtn;
        /// <summary>
        /// The tab whose page was most recently activated; null until the first activation, so no
        /// change check runs before then.
        /// </summary>
        SettingsTab? _activeTab;
        
        public SettingsDialog(GameRoot? game = null) {
            _settingsGroups = new List<SettingsTab>();
            _game = game;
            var toolTip = new ToolTipLabel();
            // The same tooltip label is both added as a drop target and set as the dialog's
            // tooltip display.
            AddDropTarget(toolTip);
            ToolTipDisplay = toolTip;

            _window = new WindowBox {
                Size = new IntVector2(DEFAULT_WIDTH, DEFAULT_HEIGHT),
                BoundsProvider = RootWidget,
                TitleTextProvider = Strings.KeyString("Settings/DialogName"),
                AutoClose = false,
                ScrollBarController = {
                    ShowHorizontal = ScrollBarShowMode.Hidden,
                    ShowVertical = ScrollBarShowMode.Hidden
                }
            };
            // Pins the minimum size to the 700x600 default, so resizing can only grow the window.
            _window.ResizeController.MinSize = _window.Size;
            // Closing the window goes through the Cancel path, so every tab's pending edits are
            // reverted.
            _window.CloseButton.Clicked += OnCancelClicked;
            AddChild(_window);
            
            _tabBox = new TabBox {
                NineSlice = { Flags = NineSliceFlags.None },
                AnchorRect = AnchorPresets.Fill
            };
            _tabBox.TabsListBox.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
            _tabBox.TabsListBox.DockMode = DockMode.Left;
            _tabBox.TabsListBox.Width = 200;
            _tabBox.TabsListBox.NineSlice.Flags = NineSliceFlags.Right;
            _tabBox.TabsListBox.Children.BorderPadding = new Borders(10);
            _tabBox.TabsListBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            _window.AddChild(_tabBox);
            
            //add differntiated group for settings of current game
            {
                // Added first when present, so it takes tab index 0 and shifts every built-in tab
                // down by one.
                SettingsTab? gameTab = game?.Mode.GetCurrentGameSettingsTab();
                if (gameTab != null) {
                    AddSettingsGroup(_tabBox, Strings.KeyString("Settings/CurrentGame/TabName"), gameTab);
                }
            }
            
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/Graphics/TabName"), new GraphicsSettingsTab());
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/Audio/TabName"), new AudioSettingsTab());
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/Gameplay/TabName"), new GameplaySettingsTab());
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/Camera/TabName"), new CameraSettingsTab());
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/Designer/TabName"), new DesignerSettingsTab());
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/Saves/TabName"), new SavesSettingsTab());
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/Accessibility/TabName"), new AccessibilitySettingsTab());
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/Controls/TabName"), new ControlBindingsTab());
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/GifRecorder/TabName"), new RecorderSettingsTab());
            AddSettingsGroup(_tabBox, Strings.KeyString("Settings/Misc/TabName"), new MiscSettings());

            //the OK and Cancel Button
            SimpleBox buttonBox = new();
            buttonBox.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
            buttonBox.DockMode = DockMode.Bottom;
            buttonBox.Height = 60;
            buttonBox.NineSlice.Flags = NineSliceFlags.Top;
            buttonBox.Children.BorderPadding = new Borders(10);
            // Inserted at the front of the docked children rather than appended.
            _tabBox.DockedChildren.Insert(0, buttonBox);
            
            // Okay covers 0-25% of the box and Cancel 25-50%, with 5-pixel offsets toward each
            // other; Apply sits at 75-100%, so 50-75% stays empty.
            Button okayBtn = new(WidgetRules.Instance.OkayButton) {
                PercentileRect = new Rect(0, 0, 25, 100),
                Right = -5,
                TextProvider = Strings.KeyString("Misc/Okay"),
                Hotkey = Inputs.General.Confirm,
            };
            okayBtn.Clicked += OnOkayClicked;
            buttonBox.AddChild(okayBtn);

            Button cancelBtn = new() {
                PercentileRect = new Rect(25, 0, 25, 100),
                Left = 5,
                TextProvider = Strings.KeyString("Misc/Cancel"),
                Hotkey = Inputs.General.Cancel
            };
            cancelBtn.Clicked += OnCancelClicked;
            buttonBox.AddChild(cancelBtn);

            // Inactive at first, because no tab has pending changes when the dialog opens.
            _applyBtn = new Button() {
                PercentileRect = new Rect(75, 0, 25, 100),
                Left = 5,
                TextProvider = Strings.KeyString("Misc/Apply"),
                SelfInputActive = false
            };
            _applyBtn.Clicked += OnApplyClicked;
            buttonBox.AddChild(_applyBtn);
            
            WidgetRules.AddDialogTweens(this, _window);
            WidgetRules.AddBlur(_window);
            
            BeforeFrameInput += OnBeforeInput;
            // Uses a weak subscription by event name, so the app window's event does not keep this
            // dialog alive.
            WeakEventHandler.Subscribe(App.Window, nameof(App.Window.ResizedOrModeChanged), OnScreenResized);
        }

        /// <summary>
        /// Checks only the active tab, and only ever turns the button on; changes in other tabs
        /// don't enable it until one of them is shown.
        /// </summary>
        void OnBeforeInput(object? sender, EventArgs e) {
            if(_activeTab != null && _activeTab.HasChanges())
                _applyBtn.SelfInputActive = true;
        }

        void AddSettingsGroup(TabBox tabBox, ITextProvider tabText, SettingsTab tab) {
            ScrollBox tabPage = tabBox.AddTab(tabText, out ListItem lib,
                WidgetRules.Instance.LeftTabButton,
                WidgetRules.Instance.VerticalTabPageBox
            );
            lib.AutoSize.AutoHeightMode = AutoSizeMode.GrowAndShrink;
            lib.AutoSize.AutoWidthMode = AutoSizeMode.GrowOnly;
            lib.AutoSize.HeightPadding = 8;
            lib.StateNormalTextRenderer.Padding = new Borders(10, 0, 10, 0);
            lib.StateNormalTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Wrap;
            lib.StateHighlightedTextRenderer.Padding = new Borders(10, 0, 10, 0);
            lib.StateHighlightedTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Wrap;
            lib.StatePressedTextRenderer.Padding = new Borders(10, 0, 10, 0);
            lib.StatePressedTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Wrap;
            lib.StateDisabledTextRenderer.Padding = new Borders(10, 0, 10, 0);
            lib.StateDisabledTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Wrap;
            lib.SelectedTextRenderer.Padding = new Borders(10, 0, 10, 0);
            lib.SelectedTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Wrap;
            tabPage.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            tabPage.DockedChildren.RemainderPadding = new Borders(8);
            tabPage.Children.WidgetPadding = new Vector2(10, 10);
            tabPage.Children.ClipPadding = new Borders(-10);
            tabPage.Children.BorderPadding = new Borders(10);
            tabPage.ScrollBarController.ShowVertical = ScrollBarShowMode.ShowOnScroll;

            // Records which tab the change check in OnBeforeInput should query.
            tabPage.Activated += (a, b) => {
                _activeTab = tab;
            };
            // Builds the page's widgets only when the page itself is active, then resets this
            // frame's clock time after the build.
            tabPage.RenderingActivated += (a, b) => {
                if(tabPage.SelfActive) {
                    tab.CreateSettingsGui(tabPage);
                    App.Clock.ResetThisFrameElapsedTime();
                }
            };
            // Drops the page's widgets so the next activation rebuilds them from scratch.
            tabPage.RenderingDeactivated += (a, b) => {
                tabPage.Children.Clear();
                App.Clock.ResetThisFrameElapsedTime();
            };
            _settingsGroups.Add(tab);
        }

        /// <summary>
        /// Pops the dialog before applying, so the revert and restart prompts appear after it is
        /// gone; the reload result is ignored here.
        /// </summary>
        async void OnOkayClicked(object? sender, EventArgs e) {
            App.Director.PopState(this);
            await ApplySettings();
        }
        
        /// <summary>
        /// Each tab's RevertSettings runs, and the base class version does nothing, before the
        /// dialog is popped.
        /// </summary>
        void OnCancelClicked(object? sender, EventArgs e) {
            foreach(SettingsTab group in _settingsGroups) {
                group.RevertSettings();
            }
            App.Director.PopState(this);
        }
  
        async void OnApplyClicked(object? sender, EventArgs e) {
            _applyBtn.SelfInputActive = false;
            
            //reopen dialog if settings need reload
            if(await ApplySettings()) {
                // Rebuilds the dialog after a display revert, keeping the selected tab by its
                // position. For example, index 2 is Audio when a game tab exists. This relies on
                // the new dialog, built with the same game, producing the same tab order.
                int tabIdx = _tabBox.TabsListBox.Children.IndexOf(_tabBox.TabsListBox.SelectedWidget);
                App.Director.PopState(this);
                SettingsDialog newDialog = new(_game);
                newDialog._tabBox.TabsListBox.SelectedWidget = newDialog._tabBox.TabsListBox.Children[tabIdx];
                App.Director.PushState(newDialog);
            }
        }

        async Task<bool> ApplySettings() {
            // Taken before any tab applies, so it holds the old display values to compare against
            // and to revert to.
            DisplayRevertDialog.Settings displaySettings = DisplayRevertDialog.Settings.FromCurrent();
            
            // Read before the tabs apply their settings.
            bool requiresRestart = _settingsGroups.Any((sg) => sg.RequiresRestart);
            foreach(SettingsTab group in _settingsGroups) {
                group.ApplySettings();
            }
            
            Logger.Log("Settings changed:");
            Garvetix.Settings.WriteSettingsToLog("\t");
            bool needsReload = false;
            // Only a display change opens the revert dialog; needsReload becomes true only if that
            // dialog reports a revert.
            if(displaySettings.DiffersFromCurrent()) {
                DisplayRevertDialog drd = new(displaySettings);
                await App.Director.PushState(drd);
                needsReload = drd.WasReverted;
            }
            // Saved after the revert choice and before any restart, so the file holds the final
            // values when RestartApp runs.
            GameApp.Instance.SaveSettings();
            if(requiresRestart) {
                TwoButtonDialog.DialogResponse rept = await TwoButtonDialog.Show(Strings.GetText("Settings/RestartRequired"),
                    Strings.GetText("Settings/RestartNow"), Strings.GetText("Settings/RestartLater")
                );
                // The first action given to the dialog, "RestartNow", restarts; the other
                // button leaves the restart for later.
                if(rept == TwoButtonDialog.DialogResponse.Action1) {
                    GameApp.RestartApp();
                }
            }
            // True means the display settings were reverted and the open dialog's widgets may be
            // stale.
            return needsReload;
        }
    }
}
