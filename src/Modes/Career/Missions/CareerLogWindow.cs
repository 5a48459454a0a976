/*
 * Builds the career log dialog: a resizable window holding a tab strip with two tabs, a mission
 * log and a reputation page, each opened by an icon button with a tooltip. Each page is a
 * scrolling box whose content is built lazily. The page's factory runs only when the page first
 * becomes active, or right away if it is already active. It then unhooks itself and registers a
 * one-time pre-draw callback that resets the clock's elapsed time for the current frame.
 */
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Modes.Career.TechTree;
using System;
using Halfling.Graphics.Text;
using Halfling.Graphics;
using Garvetix.Factions;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Crew;
using Halfling.Geometry;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Hierarchy;
using static Halfling.App;

namespace Garvetix.Modes.Career.Missions
{
    partial class CareerLogWindow : WindowBox
    {
        public MissionsGuiRules Rules => GameApp.Rules.CareerMode.Gui.Missions;

        public CareerLogWindow(GameRoot game)
        {
            // The game is checked first because the tab closures below capture it and use it
            // later, when a page is built.
            if (game is null)
                throw new ArgumentNullException(nameof(game));
            this.TitleTextProvider = Strings.KeyString("CareerLog/Title");
            this.TitleLabel.TextRenderer.HAlignment = HAlignment.Left;
            this.TitleLabel.TextRenderer.Padding = new Borders(10, 0, 0, 0);
            this.Size = new Vector2(720, 600);
            this.ResizeController.MinSize = new Vector2(720, 400);

            // The negative 34 here matches the 34 used for the tab list's rect offset, height
            // padding and clip padding below. Together they let the tab strip extend past the
            // window's normal clip area, so they only line up while all four values stay equal.
            this.Children.ClipPadding = new Borders(0, -34, 0, 0);

            TabBox tabs = new TabBox();
            tabs.AnchorRect = AnchorPresets.Fill;
            tabs.NineSlice.Flags = NineSliceFlags.None;
            tabs.InputBlockMode = InputBlockMode.None;
            tabs.TabsListBox.NineSlice.RectProvider = new Halfling.Gui.Components.Rects.OffsetRectProvider(tabs.TabsListBox.NineSlice.RectProvider, 0, 34, 0, 0);
            tabs.TabsListBox.NineSlice.Flags = NineSliceFlags.Corner112233;
            tabs.TabsListBox.AutoSize.HeightPadding = 34;
            tabs.TabsListBox.Children.ClipPadding = new Borders(0, -34, 0, 0);
            tabs.TabsListBox.Children.BorderPadding = new Borders(5);
            tabs.TabsListBox.Children.LayoutAlgorithm = LayoutAlgorithms.CenterTop;
            tabs.TabsListBox.InputBlockMode = InputBlockMode.None;
            this.AddChild(tabs);

            AddTab(this.Rules.LogIcon, Strings.KeyString("MissionLog/TabName"), pageBox =>
            {
                new MissionLogTab(pageBox, game);
            });
            AddTab(this.Rules.ReputationIcon, Strings.KeyString("ReputationLog/TabName"), pageBox =>
            {
                new ReputationTab(pageBox, game);
            });

            // Creates a 50-by-50 icon button styled like the shared tab button and a fill-anchored
            // scroll page, and registers them as a pair. Content creation is handed to
            // pageBoxFactory and deferred until the page is active.
            void AddTab(ISprite icon, ITextProvider tooltip, Action<ScrollBox> pageBoxFactory)
            {
                ImageListItem listButton = new ImageListItem(icon);
                listButton.CopySettingsFrom(WidgetRules.Instance.TabButton);
                listButton.ToolTips.TextProvider = tooltip;
                listButton.ToolTipDisplay = game.Gui.ToolTipLabelAbove;
                listButton.Size = new Vector2(50, 50);
                listButton.AutoSize.AutoWidthMode = AutoSizeMode.Grow;
                listButton.ImageRectController.InnerRectMode = Halfling.Gui.Components.Rects.InnerRectMode.Stretch;
                listButton.ImageSprite.ScaleMode = SpriteScaleMode.Stretch;
                ScrollBox pageBox = new ScrollBox(TabBox.DefaultPageBox);
                pageBox.NineSlice.Flags = NineSliceFlags.None;
                pageBox.AnchorRect = AnchorPresets.Fill;
                tabs.AddTab(listButton, pageBox);

                // A page that is already active when added is filled at once. Any other page waits
                // for its first SelfActivated event.
                if (pageBox.SelfActive)
                    AddContent(null, null);
                else
                    pageBox.SelfActivated += AddContent;

                // Runs at most once per page, because it removes itself from SelfActivated right
                // after calling the factory. Without that, every later activation would build a
                // second copy of the tab content.
                void AddContent(object? sender, EventArgs? e)
                {
                    pageBoxFactory(pageBox);
                    pageBox.SelfActivated -= AddContent;
                    game.Gui.AddOneTimePreDrawCallback(root =>
                    {
                        Clock.ResetThisFrameElapsedTime();
                    }, int.MaxValue);
                }
            }


            this.Parented += this.OnParented;
            this.Unparenting += OnUnparenting;
            Garvetix.Gui.WidgetRules.AddDialogTweens(this);
            Garvetix.Gui.WidgetRules.AddBlur(this);
        }

        /// <summary>
        /// Clearing BoundsProvider on unparenting means the window keeps no bounds source from its
        /// old parent.
        /// </summary>
        private void OnUnparenting(object? sender, ParentEventArgs e)
        {
            this.BoundsProvider = null;
        }
    }

}
