/*
 * Drives the bottom-left ship command card: a column of command buttons, a horizontally scrolling
 * row of ship icons, an info box with gauges shown when exactly one ship is shown and selected,
 * and a hamburger menu next to an interior view toggle. While the card is active,
 * OnUpdatingUIState runs before each input pass. It gathers the ships to show, reconciles their
 * icons, fills or hides the single-ship info, and counts the selected ships by what the local
 * player may do with them. UpdateShipMenu and UpdateCommandButtons turn those counts into each
 * widget's visibility (SelfActive) and enabled state (SelfInputActive). Most actions leave as
 * multiplayer inputs enqueued on Game.NetManager; formation order, dialogs and screenshots act
 * locally. Shared state is the ship-to-icon dictionary, the _prev caches that skip relabelling,
 * and a static flag that keeps summon sounds from overlapping.
 */
using Garvetix.Game.Gui.Resources;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.SelectionStates;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Halfling.Graphics.Text;

namespace Garvetix.Game.Gui
{
    /// <summary>
    /// All widgets are created once in the constructor. After that, the updates only flip
    /// visibility, input, selection, text and sprites. The exceptions are the ship icons, which are
    /// added and removed per ship, and the salvage context menu, which is rebuilt on each
    /// alt-click.
    /// </summary>
    class ShipsCard : BaseCommandCard
    {
        private readonly LayoutBox _commandsBox;
        private readonly ToggledImageButton _interiorToggleBtn;
        private readonly ToggledImageButton _directControlBtn;
        private readonly ImageListItem _moveBtn;
        private readonly ImageListItem _rotateBtn;
        private readonly ImageListItem _strafeBtn;
        private readonly ImageListItem _attackBtn;
        private readonly ImageListItem _salvageCollectBtn;
        private readonly ImageListItem _ftlJumpBtn;
        private readonly ImageButton _formationBtn;
        private readonly ImageButton _haltBtn;
        private readonly ImageButton _summonCrewBtn;
        private readonly Button _extraCmdBtn;
        private readonly ScrollBox _shipsBox;
        /// <summary>
        /// Holds one icon per displayed ship. UpdateShipIcons and OnDeactivated always change this
        /// dictionary and _shipsBox's children together, so every key has exactly one child icon.
        /// </summary>
        private readonly Dictionary<Ship, ShipIconButton> _shipButtons = new Dictionary<Ship, ShipIconButton>();
        /// <summary>
        /// UpdateShipIcons writes the width the icon row needs. The constructor combines it with
        /// Max into the scroll box's desired size, so the box widens as icons are added.
        /// </summary>
        private readonly SimpleDesiredSizeProvider _shipsBoxDesiredSizeProvider = new SimpleDesiredSizeProvider(0, 0);
        private readonly SimpleBox _infoBox;
        private readonly Label _shipName;
        private readonly LayoutBox _infoIconsBox;
        private readonly SimpleBox _speedBox;
        private readonly Label _speedLbl;
        private readonly Image _speedNeedle;
        private readonly SimpleBox _crewEvaBox;
        private readonly Image _crewEvaIcon;
        private readonly Image _underConstructionIcon;
        private readonly Image _constructionBlockedIcon;
        private readonly Label _crewEvaLbl;
        private readonly SimpleBox _commandIconDistBox;
        private readonly Image _commandIconImage;
        private readonly Label _commandValueLbl;
        private readonly SimpleBox _noControlBox;
        private readonly Label _noControlLbl;
        /// <summary>
        /// Radio items for formation orders 1 to 5, keyed by order number so UpdateShipMenu can
        /// tick each order used by the selection.
        /// </summary>
        private readonly Dictionary<int, MenuToggleItem> _formationOrderItems = new Dictionary<int, MenuToggleItem>();

        public ToggledImageButton DirectControlBtn { get { return _directControlBtn; } }
        public MenuCategory Menu { get; }
        public MenuItem EditInfoButton { get; }
        public MenuItem SaveButton { get; }
        public MenuCategory ShipDirectionMenu { get; }
        public MenuCategory FormationOrderMenu { get; }
        public MenuCategory ScreenshotMenu { get; }
        public MenuItem AbandonButton { get; }
        public MenuItem DestructButton { get; }
        public MenuItem TransferCrewOrResourcesButton { get; }
        public MenuItem SaveDefaultsButton { get; }
        public MenuItem ResetDefaultsButton { get; }
        public MenuToggleItem HelpsWithConstructionToggle { get; }

        /// <summary>
        /// Mirrors the direct control button's selection, so code outside the card can read it or
        /// switch it on or off.
        /// </summary>
        public bool DirectControlEnabled
        {
            get { return _directControlBtn.IsSelected; }
            set { _directControlBtn.IsSelected = value; }
        }

        /// <summary>
        /// Both caches start at MinValue, so the first comparison always differs and the labels get
        /// filled. After that, text is only reformatted when the rounded speed or the EVA count
        /// changes.
        /// </summary>
        private float _prevSpeed = float.MinValue;
        private int _prevCrewEva = int.MinValue;
        /// <summary>
        /// Value and mode are compared as one tuple. A switch between distance and percentage
        /// therefore refreshes the label even when the number is the same.
        /// </summary>
        private (float Value, IconValueMode Mode) _prevCommandValue;
        /// <summary>
        /// Last sprite copied into _commandIconImage; compared by reference so the copy happens
        /// only when the command's icon object changes.
        /// </summary>
        private ISprite _prevCommandIcon;
        /// <summary>
        /// Static, so it is shared by every card and by the static SummonCrew. While one summon
        /// sound plays, further summons run silently.
        /// </summary>
        private static bool s_isPlayingSummonSound = false;

        /// <summary>
        /// Builds the card in this order: the command column docked left, the ship icon scroll box,
        /// the info box docked right, and finally the hamburger column inserted first among the
        /// docked children. The card's width fills its parent within the given bounds. The last
        /// lines hook the per-input refresh and the deactivation cleanup.
        /// </summary>
        public ShipsCard(GameRoot game, GameGui gameGui, IRectProvider bounds)
            : base(game)
        {
            AnchorRect = AnchorPresets.BottomLeft;
            X = 10;
            // With the BottomLeft anchor, a Y of -127 and a height of 117 end the card at -10,
            // leaving a 10 pixel gap under it that matches the X of 10.
            Y = -127;
            Height = 117;
            AutoSize.AutoWidthMode = AutoSizeMode.FillParent;
            AutoSize.Bounds = bounds;
            DockedChildren.BorderPadding = new Borders(5, 0, 0, 0);
            DockedChildren.RemainderPadding = new Borders(10, 0, 10, 0);

            // Vertical wrap tiling fills a column top to bottom, then starts a new column. The
            // box's width therefore grows with the number of visible buttons.
            _commandsBox = new LayoutBox
            {
                NineSlice = { Flags = NineSliceFlags.None },
                DockMode = DockMode.Left,
                Children =
                {
                    LayoutAlgorithm = LayoutAlgorithms.TileTopLeftVerticalWrap,
                    BorderPadding = new Borders(0, 5, 0, 5),
                    WidgetPadding = new Vector2(5, 5)
                },
                AutoSize = { AutoWidthMode = AutoSizeMode.FillParent },
                ToolTipDisplay = gameGui.ToolTipLabelAbove
            };
            DockedChildren.Add(_commandsBox);

            // Unlike the selectable commands below, DeselectWhenDeactivated is false here, so
            // hiding this button doesn't drop its selection on its own. UpdateCommandButtons
            // clears the selection explicitly when the button loses input.
            _directControlBtn = new ToggledImageButton(Rules.DirectControlOffIcon, ShipGui.SHIP_COMMAND_SWITCH)
            {
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Hud/DirectControlTip"),
                    InputDisabledTextProvider = Strings.KeyString("Hud/SelectSingleShip")
                },
                Hotkey = Inputs.Game.DirectControlToggle,
                SelectionController =
                {
                    SelectionManager = gameGui.StateSelectionManager,
                    DeselectWhenDeactivated = false,
                    EnableDeselect = true
                }
            };
            _commandsBox.AddChild(_directControlBtn);
            // Registers the state object that runs while this button is selected. All command
            // buttons share gameGui.StateSelectionManager.
            gameGui.SelectionStates.Add(_directControlBtn, new DirectControlState(Game));
            _directControlBtn.SelectionChanged += (a, b) =>
            {
                // Copies the on or off sprite into the existing image. Afterwards the disabled
                // shader is put back when the button has no input. This matters because
                // UpdateCommandButtons disables the button first and then deselects it, so this
                // handler runs while SelfInputActive is already false.
                if (_directControlBtn.IsSelected)
                    _directControlBtn.ImageSprite.CopySpriteFrom(Rules.DirectControlOnIcon);
                else
                    _directControlBtn.ImageSprite.CopySpriteFrom(Rules.DirectControlOffIcon);
                if (!_directControlBtn.SelfInputActive)
                    _directControlBtn.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader;
            };

            // Every selectable command follows the same pattern: an icon, tooltips for the enabled
            // and disabled cases, a hotkey, the shared selection manager, deselection when hidden,
            // and hotkeys that act on key-up only. The state object registered after each button
            // supplies its behaviour.
            _moveBtn = new ImageListItem(Rules.MoveIcon, ShipGui.SHIP_COMMAND_SELECTABLE)
            {
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Hud/MoveTip"),
                    InputDisabledTextProvider = Strings.KeyString("Hud/SelectShip")
                },
                Hotkey = Inputs.Game.Move,
                SelectionController =
                {
                    SelectionManager = gameGui.StateSelectionManager,
                    DeselectWhenDeactivated = true,
                    EnableDeselect = true
                },
                ClickController = {HotkeyMode = ClickMode.UpOnly}
            };
            _commandsBox.AddChild(_moveBtn);
            gameGui.SelectionStates.Add(_moveBtn, new MoveCommandState(Game));

            _attackBtn = new ImageListItem(Rules.AttackIcon, ShipGui.SHIP_COMMAND_SELECTABLE)
            {
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Hud/AttackTip"),
                    InputDisabledTextProvider = Strings.KeyString("Hud/SelectShip")
                },
                Hotkey = Inputs.Game.Attack,
                SelectionController =
                {
                    SelectionManager = gameGui.StateSelectionManager,
                    DeselectWhenDeactivated = true,
                    EnableDeselect = true
                },
                ClickController = {HotkeyMode = ClickMode.UpOnly}
            };
            _commandsBox.AddChild(_attackBtn);
            gameGui.SelectionStates.Add(_attackBtn, new AttackCommandState(Game));

            _rotateBtn = new ImageListItem(Rules.RotateIcon, ShipGui.SHIP_COMMAND_SELECTABLE)
            {
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Hud/RotateTip"),
                    InputDisabledTextProvider = Strings.KeyString("Hud/SelectShip")
                },
                Hotkey = Inputs.Game.Rotate,
                SelectionController =
                {
                    SelectionManager = gameGui.StateSelectionManager,
                    DeselectWhenDeactivated = true,
                    EnableDeselect = true
                },
                ClickController = {HotkeyMode = ClickMode.UpOnly}
            };
            _commandsBox.AddChild(_rotateBtn);
            gameGui.SelectionStates.Add(_rotateBtn, new RotateCommandState(Game));

            _salvageCollectBtn = new ImageListItem(Rules.SalvageIcon, ShipGui.SHIP_COMMAND_SELECTABLE)
            {
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Hud/SalvageTip"),
                    InputDisabledTextProvider = Strings.KeyString("Hud/SelectShip")
                },
                Hotkey = Inputs.Game.Salvage,
                SelectionController =
                {
                    SelectionManager = gameGui.StateSelectionManager,
                    DeselectWhenDeactivated = true,
                    EnableDeselect = true
                },
                ClickController = {HotkeyMode = ClickMode.UpOnly}
            };
            // Alt-clicking opens the salvage resource filter built in OnSalvageAltClicked. It does
            // not enter the salvage state.
            _salvageCollectBtn.ConfigureAltClick(
                Inputs.General.UIAltClick,
                OnSalvageAltClicked,
                WidgetRules.Instance.RightClickCursor,
                false);
            _commandsBox.AddChild(_salvageCollectBtn);
            gameGui.SelectionStates.Add(_salvageCollectBtn, new SalvageCollectState(Game));

            _strafeBtn = new ImageListItem(Rules.StrafeIcon, ShipGui.SHIP_COMMAND_SELECTABLE)
            {
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Hud/StrafeTip"),
                    InputDisabledTextProvider = Strings.KeyString("Hud/SelectShip")
                },
                Hotkey = Inputs.Game.Strafe,
                SelectionController =
                {
                    SelectionManager = gameGui.StateSelectionManager,
                    DeselectWhenDeactivated = true,
                    EnableDeselect = true
                },
                ClickController = {HotkeyMode = ClickMode.UpOnly}
            };
            _commandsBox.AddChild(_strafeBtn);
            gameGui.SelectionStates.Add(_strafeBtn, new StrafeCommandState(Game));

            // A plain one-shot button: a click runs OnHaltClicked and no selection state is
            // involved.
            _haltBtn = new ImageButton(Rules.HaltIcon, ShipGui.SHIP_COMMAND_BUTTON)
            {
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Hud/HaltTip"),
                    InputDisabledTextProvider = Strings.KeyString("Hud/NoCommandsToCancel")
                },
                Hotkey = Inputs.Game.Halt,
                ClickController = {HotkeyMode = ClickMode.UpOnly}
            };
            _haltBtn.Clicked += OnHaltClicked;
            _commandsBox.AddChild(_haltBtn);

            // Bound to the same hotkey as halt. UpdateCommandButtons hides halt whenever this
            // button is visible, so at most one of the two is on screen.
            _summonCrewBtn = new ImageButton(Rules.SummonCrewIcon, ShipGui.SHIP_COMMAND_BUTTON)
            {
                ToolTips = {TextProvider = Strings.KeyString("Hud/SummonCrewTip")},
                Hotkey = Inputs.Game.Halt,
                ClickController = {HotkeyMode = ClickMode.UpOnly}
            };
            _summonCrewBtn.Clicked += OnSummonCrewClicked;
            _commandsBox.AddChild(_summonCrewBtn);

            // Has no disabled tooltip of its own. UpdateCommandButtons only shows it when a
            // selected ship that can execute commands has FTL drives.
            _ftlJumpBtn = new ImageListItem(Rules.FtlJumpIcon, ShipGui.SHIP_COMMAND_SELECTABLE)
            {
                ToolTips = {TextProvider = Strings.KeyString("Hud/FtlJumpTip")},
                Hotkey = Inputs.Game.LocalFtlJump,
                SelectionController =
                {
                    SelectionManager = gameGui.StateSelectionManager,
                    DeselectWhenDeactivated = true,
                    EnableDeselect = true
                },
                ClickController = {HotkeyMode = ClickMode.UpOnly}
            };
            _commandsBox.AddChild(_ftlJumpBtn);
            gameGui.SelectionStates.Add(_ftlJumpBtn, new LocalFtlJumpState(Game));

            // The formation picker pop-out is not added as a child here. The three components
            // below place it, focus it and link it to the formation button.
            var formationsWidget = new FormationsBox(game, gameGui);
            gameGui.IndicatorBlockers.Add(formationsWidget);

            _formationBtn = new ImageButton(Rules.FormationIcon, ShipGui.SHIP_POPOUT_BUTTON)
            {
                ToolTips =
                {
                    TextProvider = Strings.KeyString("Hud/FormationTip"),
                    InputDisabledTextProvider = Strings.KeyString("Hud/SelectMultipleShips")
                },
                ToolTipDisplay = gameGui.ToolTipDisplay
            };
            _commandsBox.AddChild(_formationBtn);

            // Anchors the pop-out to the formation button using the given corners, with a 10 pixel
            // upward offset, and keeps it inside its auto-size bounds.
            var formationsWidgetDropper = new WidgetRelativeRectController(_formationBtn)
            {
                RestrictAutoSizeBounds = true,
                SourceCorner = Corner.TopLeft,
                TargetCorner = Corner.BottomLeft,
                PositionOffset = new Vector2(0, -10)
            };
            formationsWidget.Components.Add(formationsWidgetDropper);

            // Clicking the formation button toggles the pop-out's focus. Clicks outside the
            // pop-out close it; clicks inside neither focus nor close it.
            var formationsWidgetFocus = new WidgetMenuFocusController(new FocusedWidgetManager(), formationsWidget.Children)
            {
                ToggleTrigger = _formationBtn,
                EnableClickInsideToFocus = false,
                EnableClickOutsideToDefocus = true,
                EnableClickInsideToDefocus = false,
                EnableChainedWidgetChecking = true
            };
            _formationBtn.Components.Add(formationsWidgetFocus);

            // Gives the focus controller the pop-out as its drop target; the controller is
            // attached to the formation button.
            var formationsWidgetDropTarget = new WidgetDropTargetController(formationsWidgetFocus)
            {
                DropTarget = formationsWidget
            };
            _formationBtn.Components.Add(formationsWidgetDropTarget);

            // After the part-derived buttons are added, all children are sorted by an int
            // UserData. Widgets whose UserData is missing or not an int count as 0, so the column
            // order comes from these tags, not from insertion order.
            CreatePartCommandButtons(gameGui, _commandsBox, true);
            _commandsBox.Children.Sort((w1, w2) => (w1.UserData as int? ?? 0).CompareTo(w2.UserData as int? ?? 0));

            // The filler is added after sorting, so it stays last. It takes no input and is drawn
            // at quarter opacity. UpdateCommandButtons shows it only when the count of visible
            // buttons is odd, turning for example 5 cells into 6.
            _extraCmdBtn = new ImageButton(ShipGui.SHIP_COMMAND_BUTTON) { SelfInputActive = false, RenderSettings = { ColorScale = new Color(1, 1, 1, .25f) } };
            _commandsBox.AddChild(_extraCmdBtn);

            // A horizontal-only scroller: the horizontal bar is always shown and the vertical one
            // never. Wheel steps are 115 pixels with the sign negated. The width auto-sizes to the
            // contents.
            _shipsBox = new ScrollBox
            {
                NineSlice = { Flags = NineSliceFlags.None },
                PercentileRect = new Rect(0, 0, 100, 100),
                Children =
                {
                    LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap,
                    BorderPadding = new Borders(0, 10, 0, 10),
                    WidgetPadding = new Vector2(10, 10)
                },
                ScrollBarController =
                {
                    ShowHorizontal = ScrollBarShowMode.Always,
                    ShowVertical = ScrollBarShowMode.Never,
                },
                ScrollWheelController = { IncrementAmount = -115 },
                VerticalScrollBar =
                {
                    IncrementAmount = 115,
                    PageSize = 115
                },
                ChildMask = { SelfActive = false },
                AutoSize =
                {
                    AutoWidthMode = AutoSizeMode.FillContents
                }
            };
            // The desired size is the largest of the nine-slice, the docked children and the icon
            // width from UpdateShipIcons.
            _shipsBox.AutoSize.DesiredSizeProvider = new DesiredSizeMultiProvider(
                DesiredSizeMultiOperation.Max,
                _shipsBox.NineSlice,
                _shipsBox.DockedChildren,
                _shipsBoxDesiredSizeProvider);
            AddChild(_shipsBox);

            // Starts inactive. UpdateForSingleShip shows it and UpdateForMultipleShips hides it
            // again.
            _infoBox = new SimpleBox
            {
                SelfActive = false,
                NineSlice = { Flags = NineSliceFlags.None },
                DockMode = DockMode.Right,
                AutoSize = { AutoWidthMode = AutoSizeMode.FillParent }
            };
            DockedChildren.Add(_infoBox);
            _shipName = new Label
            {
                Location = new Vector2(0, 7),
                AutoSize = { AutoWidthMode = AutoSizeMode.FillParent, AutoHeightMode = AutoSizeMode.FillParent },
                ToolTips = { TextProvider = Strings.KeyString("Hud/ClickToEdit") },
                TextRenderer =
                {
                    HAlignment = HAlignment.Left,
                    VAlignment = VAlignment.Top,
                    OversizeMode = OversizeMode.PreferWidth,
                    FontSize = 20
                },
            };
            // Clicking the name shares OnEditInfoClicked with the menu item. That handler checks
            // EditInfoButton's state, so clicking the name only opens the dialog when the menu
            // item itself would be visible.
            _shipName.ConfigureAltClick(
                Inputs.General.UIClick,
                OnEditInfoClicked);
            _infoBox.AddChild(_shipName);
            // Wraps the box's previous size provider. The width becomes that old size plus the
            // larger of the name label's width and 10, so a short or empty name still reserves 10
            // pixels.
            _infoBox.AutoSize.DesiredSizeProvider = new DesiredSizeMultiProvider(
                DesiredSizeMultiOperation.Sum,
                _infoBox.AutoSize.DesiredSizeProvider,
                new DesiredSizeMultiProvider(
                    DesiredSizeMultiOperation.Max,
                    _shipName.AutoSize,
                    new SimpleDesiredSizeProvider(10, 0)));

            // A row of 48 pixel gauge boxes at Top 31 under the name, stretched left to right.
            // Each box holds a 48x48 image and a label at Top 38 that overlaps the image's lower
            // 10 pixels.
            _infoIconsBox = new LayoutBox
            {
                NineSlice = { Flags = NineSliceFlags.None },
                AnchorRect = AnchorPresets.LeftStretch,
                Top = 31,
                AutoSize = { AutoWidthMode = AutoSizeMode.FillParent },
                Children =
                {
                    LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight,
                    BorderPadding = new Borders(0, 0, 10, 10),
                    WidgetPadding = new Vector2(10f)
                }
            };
            _infoBox.AddChild(_infoIconsBox);
            // The speed gauge: a backing image, a needle image rotated by UpdateForSingleShip, and
            // a label showing the rounded speed.
            _speedBox = new SimpleBox
            {
                NineSlice = { Flags = NineSliceFlags.None },
                Width = 48,
                ToolTips = { TextProvider = Strings.KeyString("Hud/ShipSpeedTip") }
            };
            _infoIconsBox.AddChild(_speedBox);
            _speedBox.AddChild(new Image(Rules.SpeedometerBacking) { Rect = new Rect(0, 0, 48, 48) });
            _speedNeedle = new Image(Rules.SpeedometerNeedle) { Rect = new Rect(0, 0, 48, 48) };
            _speedBox.AddChild(_speedNeedle);
            _speedLbl = new Label
            {
                AnchorRect = AnchorPresets.Fill,
                Top = 38,
                TextRenderer =
                {
                    XmlFormatting = true,
                    HAlignment = HAlignment.Center,
                    VAlignment = VAlignment.Top
                }
            };
            _speedBox.AddChild(_speedLbl);
            // One slot shared by three icons: crew on EVA, under construction, and construction
            // blocked. UpdateForSingleShip keeps exactly one of them active and hides the speed
            // gauge while this slot shows.
            _crewEvaBox = new SimpleBox
            {
                NineSlice = { Flags = NineSliceFlags.None },
                Width = 48
            };
            _infoIconsBox.AddChild(_crewEvaBox);
            _crewEvaIcon = new Image(Rules.CrewEvaIcon) { Rect = new Rect(0, 0, 48, 48) };
            _crewEvaBox.AddChild(_crewEvaIcon);
            _underConstructionIcon = new Image(Rules.UnderConstructionIcon) { Rect = new Rect(0, 0, 48, 48) };
            _crewEvaBox.AddChild(_underConstructionIcon);
            _constructionBlockedIcon = new Image(Rules.ConstructionBlockedIcon) { Rect = new Rect(0, 0, 48, 48) };
            _crewEvaBox.AddChild(_constructionBlockedIcon);
            _crewEvaLbl = new Label
            {
                AnchorRect = AnchorPresets.Fill,
                Top = 38,
                TextRenderer =
                {
                    XmlFormatting = true,
                    HAlignment = HAlignment.Center,
                    VAlignment = VAlignment.Top
                }
            };
            _crewEvaBox.AddChild(_crewEvaLbl);
            // Shows the icon of the ship's current displayed command, with a distance or
            // percentage value under it when the command supplies one.
            _commandIconDistBox = new SimpleBox
            {
                NineSlice = { Flags = NineSliceFlags.None },
                Width = 48
            };
            _infoIconsBox.AddChild(_commandIconDistBox);
            _commandIconImage = new Image
            {
                Rect = new Rect(0, 0, 48, 48),

                ToolTips = { TextProvider = Strings.KeyString("Hud/ShipCommandDistTip") }
            };
            _commandIconDistBox.AddChild(_commandIconImage);
            _commandValueLbl = new Label
            {
                AnchorRect = AnchorPresets.Fill,
                Top = 38,
                TextRenderer =
                {
                    XmlFormatting = true,
                    HAlignment = HAlignment.Center,
                    VAlignment = VAlignment.Top
                }
            };
            _commandIconDistBox.AddChild(_commandValueLbl);
            // Shown when the ship can't execute commands. Its label shows either the junk text or
            // the command points used against those provided.
            _noControlBox = new SimpleBox
            {
                NineSlice = { Flags = NineSliceFlags.None },
                Width = 48
            };
            _infoIconsBox.AddChild(_noControlBox);
            _noControlBox.AddChild(new Image(Rules.NoControlIcon) { Rect = new Rect(0, 0, 48, 48) });
            _noControlLbl = new Label
            {
                AnchorRect = AnchorPresets.Fill,
                Top = 38,
                TextRenderer =
                {
                    XmlFormatting = true,
                    HAlignment = HAlignment.Center,
                    VAlignment = VAlignment.Top
                }
            };
            _noControlBox.AddChild(_noControlLbl);

            // Inserted at index 0, so it comes first in the docking order, ahead of the command
            // and info boxes that were added earlier.
            var hamburgerBox = new LayoutBox
            {
                DockMode = DockMode.Right,
                NineSlice = { Flags = NineSliceFlags.None },
                AutoSize = { AutoWidthMode = AutoSizeMode.FillParent },
                Children =
                {
                    LayoutAlgorithm = LayoutAlgorithms.TileTopRightVertical,
                    BorderPadding = new Borders(5),
                    WidgetPadding = new Vector2(5)
                }
            };
            DockedChildren.Insert(0, hamburgerBox);

            Menu = new MenuCategory(WidgetRules.Instance.HamburgerFlatButtonUp)
            {
                Size = new Vector2(24, 24)
            };
            Menu.MenuBoxRectController.SourceCorner = Corner.TopLeft;
            Menu.MenuBoxRectController.TargetCorner = Corner.BottomLeft;
            hamburgerBox.AddChild(Menu);
            // Menu items are created once here. UpdateShipMenu shows or hides them on every update
            // according to the selection counts.
            EditInfoButton = Menu.AddItem(Strings.KeyString("Hud/EditShipInfo"), null, OnEditInfoClicked);
            EditInfoButton.ToolTips.TextProvider = Strings.KeyString("Hud/EditShipInfoTip");
            SaveButton = Menu.AddItem(Strings.KeyString("Hud/SaveShip"), null, OnSaveClicked);
            SaveButton.ToolTips.TextProvider = Strings.KeyString("Hud/SaveShipTip");
            ScreenshotMenu = Menu.AddSubCategory(Strings.KeyString("Hud/Screenshot"), null);
            var screenExteriorButton = ScreenshotMenu.AddItem(Strings.KeyString("Hud/ScreenshotExterior"), null, OnExteriorScreenshotClicked);
            screenExteriorButton.ToolTips.TextProvider = Strings.KeyString("Hud/ScreenshotExteriorTip");
            var screenInteriorButton = ScreenshotMenu.AddItem(Strings.KeyString("Hud/ScreenshotInterior"), null, OnInteriorScreenshotClicked);
            screenInteriorButton.ToolTips.TextProvider = Strings.KeyString("Hud/ScreenshotInteriorTip");
            var screenBlueprintsButton = ScreenshotMenu.AddItem(Strings.KeyString("Hud/ScreenshotBlueprints"), null, OnBlueprintScreenshotClicked);
            screenBlueprintsButton.ToolTips.TextProvider = Strings.KeyString("Hud/ScreenshotBlueprintsTip");
            Menu.AddSeparator();
            AbandonButton = Menu.AddItem(Strings.KeyString("Hud/AbandonShip"), null, OnAbandonClicked);
            AbandonButton.ToolTips.TextProvider = Strings.KeyString("Hud/AbandonShipTip");
            DestructButton = Menu.AddItem(Strings.KeyString("Hud/SelfDestruct"), null, OnDestructClicked);
            DestructButton.ToolTips.TextProvider = Strings.KeyString("Hud/SelfDestructTip");
            Menu.AddSeparator();
            TransferCrewOrResourcesButton = Menu.AddItem(Strings.KeyString("ResourcesBox/TransferCrewOrResources"), null, OnTransferCrewOrResourcesClicked);
            TransferCrewOrResourcesButton.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/TransferCrewOrResourcesTip");
            Menu.AddSeparator();
            SaveDefaultsButton = Menu.AddItem(Strings.KeyString("Hud/SaveDefaults"), null, OnSaveDefaultsClicked);
            SaveDefaultsButton.ToolTips.TextProvider = Strings.KeyString("Hud/SaveDefaultsTip");
            SaveDefaultsButton.ToolTips.InputDisabledTextProvider = Strings.KeyString("Hud/CantSaveDefaultsTip");
            ResetDefaultsButton = Menu.AddItem(Strings.KeyString("Hud/ResetDefaults"), null, OnResetDefaultsClicked);
            ResetDefaultsButton.ToolTips.TextProvider = Strings.KeyString("Hud/ResetDefaultsTip");
            ShipDirectionMenu = Menu.AddSubCategory(Strings.KeyString("Hud/FlightDirection"), null);
            var shipDirectionChooser = new ShipDirectionChooser(game);
            ShipDirectionMenu.MenuBox.AddChild(shipDirectionChooser);
            FormationOrderMenu = Menu.AddSubCategory(Strings.KeyString("Hud/FormationOrder"), null);
            // Creates orders 1 through 5. The loop variable is copied into order because a for
            // loop shares one variable across iterations; without the copy, every handler would
            // see 6.
            for (int i = 1; i <= 5; ++i)
            {
                int order = i;
                var orderItem = FormationOrderMenu.AddToggleItem(MenuToggleItem.Style.Radio, Strings.KeyStringFmt("Hud/FormationOrderFmt", order), false, null, null);
                orderItem.Clicked += (a, b) =>
                {
                    OnFormationOrderSelected(order);
                };
                _formationOrderItems.Add(order, orderItem);
            }
            // The toggle can't change its own selection and stays open when clicked.
            // OnHelpsWithConstructionClicked sends the flipped value, and UpdateShipMenu sets the
            // tick from the ships' displayed state, so the tick follows the game rather than the
            // click.
            HelpsWithConstructionToggle = Menu.AddToggleItem(MenuToggleItem.Style.Checkmark, Strings.KeyString("Hud/HelpsWithConstruction"), false, null, null);
            HelpsWithConstructionToggle.ToolTips.TextProvider = Strings.KeyString("Hud/HelpsWithConstructionTip");
            HelpsWithConstructionToggle.CloseWhenClicked = false;
            HelpsWithConstructionToggle.SelectionController.EnableSelect = false;
            HelpsWithConstructionToggle.SelectionController.EnableDeselect = false;
            HelpsWithConstructionToggle.Clicked += OnHelpsWithConstructionClicked;

            // A display mode radio pair with its own selection manager. It writes
            // Settings.DisplayAllShips, which GetShipsToDisplay and HasShipsToDisplay read.
            var displaySeparator = Menu.AddSeparator();
            var displayCategory = Menu.AddSubCategory(Strings.KeyString("Hud/DisplayShips"), null);
            var displaySelectionManager = new SelectionManager();
            var displaySelected = displayCategory.AddToggleItem(MenuToggleItem.Style.Radio, Strings.KeyString("Hud/DisplaySelectedShips"), false, null, null);
            displaySelected.SelectionController.SelectionManager = displaySelectionManager;
            displaySelected.IsSelected = !Settings.DisplayAllShips;
            displaySelected.Selected += (a, b) => { Settings.DisplayAllShips = false; };
            var displayAll = displayCategory.AddToggleItem(MenuToggleItem.Style.Radio, Strings.KeyString("Hud/DisplayAllShips"), false, null, null);
            displayAll.SelectionController.SelectionManager = displaySelectionManager;
            displayAll.IsSelected = Settings.DisplayAllShips;
            displayAll.Selected += (a, b) => { Settings.DisplayAllShips = true; };
            // Whenever an item is added to the menu, the display separator and category are raised
            // to the front again, so items added after construction don't displace them.
            Menu.MenuBox.Children.ChildAdded += (a, b) =>
            {
                Menu.MenuBox.Children.RaiseToFront(displaySeparator);
                Menu.MenuBox.Children.RaiseToFront(displayCategory);
            };

            // The icon is the inverse of the setting: with interiors shown, it is the roof-off
            // icon. The selected nine-slices copy the unselected ones, so only the icon shows the
            // state, not the button background.
            _interiorToggleBtn = new ToggledImageButton(
                Settings.ShowInteriors ? Rules.RoofToggleOffIcon : Rules.RoofToggleOnIcon);
            _interiorToggleBtn.CopySettingsFrom(WidgetRules.Instance.FlatButton);
            _interiorToggleBtn.StateNormalSelectedNineSlice.CopySettingsFrom(_interiorToggleBtn.StateNormalNineSlice);
            _interiorToggleBtn.StateHighlightedSelectedNineSlice.CopySettingsFrom(_interiorToggleBtn.StateHighlightedNineSlice);
            _interiorToggleBtn.StatePressedSelectedNineSlice.CopySettingsFrom(_interiorToggleBtn.StatePressedNineSlice);
            _interiorToggleBtn.StateDisabledSelectedNineSlice.CopySettingsFrom(_interiorToggleBtn.StateDisabledNineSlice);
            _interiorToggleBtn.Size = new Vector2(24, 24);
            _interiorToggleBtn.IsSelected = Settings.ShowInteriors;
            _interiorToggleBtn.SelectionController.EnableDeselect = true;
            _interiorToggleBtn.ToolTips.TextProvider = Strings.KeyString("Hud/InteriorTip");
            _interiorToggleBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("Hud/SelectShip");
            _interiorToggleBtn.InputStateController.Hotkey = Inputs.View.ToggleInteriors;
            hamburgerBox.AddChild(_interiorToggleBtn);
            // Selecting and deselecting write Settings.ShowInteriors. UpdateCommandButtons sets
            // IsSelected from that setting on every update, so changes to the setting made
            // elsewhere show up here.
            _interiorToggleBtn.Selected += (a, b) =>
            {
                _interiorToggleBtn.ImageSprite.CopySpriteFrom(Rules.RoofToggleOffIcon);
                Settings.ShowInteriors = true;
            };
            _interiorToggleBtn.Deselected += (a, b) =>
            {
                _interiorToggleBtn.ImageSprite.CopySpriteFrom(Rules.RoofToggleOnIcon);
                Settings.ShowInteriors = false;
            };

            // The refresh runs before input on every pass while the card is active. Deactivation
            // drops all ship icons.
            WidgetRules.AddBlur(this);
            this.BeforeInputWhileActive(OnUpdatingUIState);
            Deactivated += OnDeactivated;
        }

        /// <summary>
        /// Gives the same answer as GetShipsToDisplay would, without building a list. It returns
        /// true if any ship is selected, or, in display-all mode, if any significant local-player
        /// ship exists. With nothing selected and display-all off it returns false even when the
        /// player owns ships.
        /// </summary>
        public bool HasShipsToDisplay()
        {
            if (Sim.PlayerInput.SelectedShips.Count > 0)
                return true;
            if (Settings.DisplayAllShips)
            {
                for (int i = 0; i < Sim.Ships.Count; ++i)
                {
                    var ship = Sim.Ships[i];
                    if (ship.IsLocalPlayerShip && ship.IsSignificant)
                        return true;
                }
                return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Recalls crew by enqueueing cancel inputs: transfer jobs with an end off this ship, every
        /// displayed salvage job, and queued construction. If a sound is wanted and none is
        /// playing, the method awaits the sound so it can clear the static flag when the sound
        /// stops.
        /// </summary>
        public static async void SummonCrew(Ship ship, bool playSound)
        {
            if (ship == null)
                throw new ArgumentNullException(nameof(ship));
            // Transfers with both ends on this ship are kept. A job with a null source compares as
            // not on this ship and is cancelled.
            foreach (var job in ship.Resources.GetTransferJobs(false, true, null))
            {
                if (job.Source?.Ship != ship || job.Sink.Ship != ship)
                    ship.Game.NetManager.EnqueueInput(new MPCancelMoveResourcesInput(job, int.MaxValue));
            }
            foreach (var job in ship.Resources.GetSalvageJobs(MPValueType.Displayed, false))
                ship.Game.NetManager.EnqueueInput(new MPCancelSalvagePartInput(ship, job.SalvagePart));
            if (ship.OptionalConstructionManager?.HasAnyQueued ?? false)
                ship.Game.NetManager.EnqueueInput(new MPClearConstructionsInput(ship, false));
            // The check and set happen before the first await, in the caller's synchronous run.
            // When OnSummonCrewClicked loops over three ships, the first ship sets the flag and
            // the next two stay silent.
            if (playSound && !s_isPlayingSummonSound)
            {
                s_isPlayingSummonSound = true;
                // A null play result falls back to a completed task, so the flag is cleared
                // straight away.
                await (App.Audio.Play(GameApp.Rules.Game.GameGui.SummonCrewSound, AudioGroups.Interface, false)?.UntilStopped() ?? Task.CompletedTask);
                s_isPlayingSummonSound = false;
            }
        }

        /// <summary>
        /// Checks for the kinds of work SummonCrew cancels. It returns true only if the local
        /// player may give this ship crew commands and the ship has manual external transfers,
        /// salvage jobs or queued construction.
        /// </summary>
        public static bool CanSummonCrew(Ship ship)
        {
            if (ship == null)
                throw new ArgumentNullException(nameof(ship));
            if (!ship.Commands.CanExecuteCrewCommandsFromLocalPlayer)
                return false;
            if (ship.Resources.HasManualExternalTransferJobs(MPValueType.Displayed, true))
                return true;
            if (ship.Resources.HasSalvageJobs(MPValueType.Displayed))
                return true;
            if (ship.OptionalConstructionManager?.HasAnyQueued ?? false)
                return true;
            return false;
        }

        #region Updating UI State

        /// <summary>
        /// Runs the same refresh as the per-input hook immediately, passing a null sender.
        /// </summary>
        public void ForceUpdateUIState()
        {
            OnUpdatingUIState(null, EventArgs.Empty);
        }

        private void OnUpdatingUIState(object sender, EventArgs e)
        {
            // The pooled temporary list is disposed when the using block ends, so no reference to
            // it may outlive the block.
            using (var ships = TempList<Ship>.Alloc())
            {
                GetShipsToDisplay(ships);

                var singleShip = Sim.PlayerInput.GetSingleSelectedShip(true);
                // The single-ship view needs both exactly one displayed ship and a single selected
                // ship. In display-all mode with two owned ships and one of them selected,
                // ships.Count is 2, so the icons show names and the info box hides.
                bool showSingleShip = ships.Count == 1 && singleShip != null;
                UpdateShipIcons(ships, !showSingleShip);
                if (showSingleShip)
                    UpdateForSingleShip(singleShip);
                else
                    UpdateForMultipleShips();

                // The counts cover only selected ships, not every displayed ship, so icons shown
                // in display-all mode never enable commands by themselves.
                int shipCount = 0, commandableShipCount = 0, commandExecutableShipCount = 0,
                    crewCommandableShipCount = 0, viewableShipCount = 0, ftlShipCount = 0, attackDefaultShipCount = 0;
                foreach (var ship in Sim.PlayerInput.SelectedShips)
                {
                    ++shipCount;
                    // Attack defaults count only on ships the local player can command;
                    // SaveDefaultsButton's input depends on this count.
                    if (ship.Commands.IsCommandableByLocalPlayer)
                    {
                        ++commandableShipCount;
                        if (AttackCommand.GetLastAttackCommand(ship) != null)
                            ++attackDefaultShipCount;
                    }
                    if (ship.Commands.CanExecuteCommandsFromLocalPlayer)
                    {
                        ++commandExecutableShipCount;
                        // FTL drives count only on ships that can execute commands now, so the
                        // jump button hides when no such ship has drives.
                        if (ship.Ftl.HasFtlDrives)
                            ++ftlShipCount;
                    }
                    if (ship.Commands.CanExecuteCrewCommandsFromLocalPlayer && ship.Crew.Assigned.Count > 0)
                        ++crewCommandableShipCount;
                    if (ship.IsViewableByLocalPlayer)
                        ++viewableShipCount;
                }

                UpdateShipMenu(shipCount, commandableShipCount, commandExecutableShipCount, crewCommandableShipCount, attackDefaultShipCount);
                UpdateCommandButtons(shipCount, commandableShipCount, commandExecutableShipCount, crewCommandableShipCount, viewableShipCount, ftlShipCount);
            }
        }

        /// <summary>
        /// Reconciles the icons with the list in three steps: drop icons for ships no longer
        /// listed, create icons for new ships, then refresh color, name and tooltip on every icon.
        /// Existing icons are reused, not rebuilt.
        /// </summary>
        private void UpdateShipIcons(List<Ship> ships, bool showNames)
        {
            // Removals are collected first because _shipButtons can't be changed while its keys
            // are being enumerated.
            using (var toRemove = TempList<Ship>.Alloc())
            {
                foreach (var ship in _shipButtons.Keys)
                {
                    if (!ships.Contains(ship))
                        toRemove.Add(ship);
                }
                foreach (var ship in toRemove)
                {
                    _shipsBox.Children.Remove(_shipButtons[ship]);
                    _shipButtons.Remove(ship);
                }

                // The icon side is the card's screen height minus 20, floored to an even number: a
                // height of 117 gives 97, floored to 96. Only icons created in this pass take this
                // size.
                float size = Mathx.MultipleFloor(NineSlice.ScreenRect.Height - 20, 2);
                foreach (var ship in ships)
                {
                    if (!_shipButtons.TryGetValue(ship, out var shipIcon))
                    {
                        // The allegiance color is passed as a lambda, so the icon can read the
                        // current value instead of one fixed at creation.
                        shipIcon = new ShipIconButton(Game, ship, () => ship.GetAllegianceColor(), true)
                        {
                            Height = size,
                            Width = size,
                            InflateLogo = new Borders(-5f),
                            StateNormalTextRenderer = { Font = WidgetRules.Instance.ShadowFont },
                            StateHighlightedTextRenderer = { Font = WidgetRules.Instance.ShadowFont },
                            StatePressedTextRenderer = { Font = WidgetRules.Instance.ShadowFont },
                            StateDisabledTextRenderer = { Font = WidgetRules.Instance.ShadowFont },
                            StateNormalNineSlice = { Flags = NineSliceFlags.None },
                            StateHighlightedNineSlice = { Flags = NineSliceFlags.None },
                            StatePressedNineSlice = { Flags = NineSliceFlags.None },
                            StateDisabledNineSlice = { Flags = NineSliceFlags.None },
                            ShowRedprints = true,
                        };
                        shipIcon.Clicked += (a, b) =>
                        {
                            // With the append modifier, a click toggles this ship in the
                            // selection. Deselecting is refused when the ship is the only one
                            // selected, unless Settings.AllowShipDeselection is set.
                            if (Inputs.Game.AppendSelection)
                            {
                                if (Sim.PlayerInput.IsShipSelected(ship))
                                {
                                    if (Settings.AllowShipDeselection || Sim.PlayerInput.SelectedShips.Count > 1)
                                        Sim.PlayerInput.DeselectShip(ship);
                                }
                                else
                                    Sim.PlayerInput.SelectShip(ship, false);
                            }
                            else
                            {
                                // Without the modifier, a click on the ship that is already the
                                // single selection, or any click in focus-cursor mode, moves the
                                // camera to it. Otherwise the ship becomes the sole selection. The
                                // first click therefore selects and a second click focuses.
                                bool? focusResult = null;
                                if (ship.IsSelected)
                                {
                                    var curShip = Sim.PlayerInput.GetSingleSelectedShip(true);
                                    if (curShip == ship)
                                        focusResult = true;
                                }
                                if (focusResult != true && Inputs.View.FocusCursorMode)
                                    focusResult = true;
                                if (focusResult == true)
                                {
                                    Sim.Camera.ViewController.FocusOn(
                                        ship, Inputs.Game.AppendSelection, true,
                                        false, true, Inputs.View.FocusCursorMode, true, false, true);
                                }
                                else
                                    Sim.PlayerInput.SelectSingleShip(ship, true);
                            }
                        };
                        // The focus-click binding goes straight to the camera focus, with the same
                        // arguments as the second-click path above.
                        shipIcon.ConfigureAltClick(
                            Inputs.General.UIFocusClick,
                            (a2, b2) =>
                            {
                                Sim.Camera.ViewController.FocusOn(ship,
                                Inputs.Game.AppendSelection, true, false, true,
                                Inputs.View.FocusCursorMode, true, false, true);
                            });
                        _shipsBox.AddChild(shipIcon);
                        _shipButtons.Add(ship, shipIcon);
                    }

                    // Selected ships draw at full color and the others are scaled by the
                    // unselected factor. Names appear only when the single-ship info box is
                    // hidden, since that box shows the name.
                    shipIcon.RenderSettings.ColorScale = ship.IsSelected ? Color.White : Rules.ShipLogoUnselectedColorFactor;
                    shipIcon.Text = showNames ? ship.Metadata.PlainShipName : "";
                    // The tooltip tells the player what the next click does, matching the
                    // focus-or-select choice in the click handler.
                    shipIcon.ToolTips.TextProvider = Sim.PlayerInput.GetSingleSelectedShip(true) == ship
                        ? Strings.KeyString("Hud/ClickToFocus")
                        : Strings.KeyString("Hud/ClickToSelect");
                }

                // Width is the icons plus the gaps between them plus the left and right border
                // padding. Three 96 pixel icons with a padding X of 10 give 288 + 20 plus the
                // borders. With zero icons the gap term is -10, but the Max provider keeps the box
                // at its other sizes.
                _shipsBoxDesiredSizeProvider.DesiredScreenWidth =
                    size * _shipButtons.Count +
                    _shipsBox.Children.WidgetPadding.X * (_shipButtons.Count - 1) +
                    _shipsBox.Children.BorderPadding.Left +
                    _shipsBox.Children.BorderPadding.Right;
            }
        }

        /// <summary>
        /// Appends to the list without clearing it. In display-all mode it adds significant
        /// local-player ships first, in Sim.Ships order, then any selected ships not already
        /// listed. A selected ship owned by someone else therefore still appears, after the owned
        /// ones. The Contains checks keep each ship in the list once.
        /// </summary>
        private void GetShipsToDisplay(List<Ship> ships)
        {
            if (Settings.DisplayAllShips)
            {
                for (int i = 0; i < Sim.Ships.Count; ++i)
                {
                    var ship = Sim.Ships[i];
                    if (ship.IsLocalPlayerShip && ship.IsSignificant && !ships.Contains(ship))
                        ships.Add(ship);
                }
            }
            foreach (var ship in Sim.PlayerInput.SelectedShips)
            {
                if (!ships.Contains(ship))
                    ships.Add(ship);
            }
        }

        /// <summary>
        /// Fills the info box for one ship: its name, then either the speed gauge or the
        /// EVA/construction slot, then the no-control and command gauges. The _prev caches limit
        /// text formatting to actual changes.
        /// </summary>
        private void UpdateForSingleShip(Ship ship)
        {
            _infoBox.SelfActive = true;
            // The icon row's width padding is 0 while the info box is shown and 10 while it is
            // hidden.
            _shipsBox.AutoSize.WidthPadding = 0;
            _shipName.Text = ship.Metadata.PlainShipName;
            // Gauges are hidden for ships the local player can't view; the name still shows.
            _infoIconsBox.SelfActive = ship.IsViewableByLocalPlayer;
            int crewEvaCount = ship.Crew.OffShipAssigned.Count;
            bool isUnderConstruction = ship.OptionalConstructionManager?.HasAnyQueued ?? false;
            // Crew on EVA or queued construction takes the speed gauge's slot; otherwise the speed
            // gauge shows.
            if (crewEvaCount > 0 || isUnderConstruction)
            {
                _crewEvaBox.SelfActive = true;
                bool isConstructionBlocked = ship.OptionalConstructionManager?.HasAnyBlocked ?? false;
                // Construction takes priority over EVA in the tooltip, and a blocked construction
                // takes priority over a running one.
                _crewEvaBox.ToolTips.TextProvider = isUnderConstruction
                    ? (isConstructionBlocked
                        ? Strings.KeyString("Hud/ConstructionBlockedTip")
                        : Strings.KeyString("Hud/UnderConstructionTip"))
                    : Strings.KeyString("Hud/CrewEvaTip");
                _underConstructionIcon.SelfActive = isUnderConstruction && !isConstructionBlocked;
                _constructionBlockedIcon.SelfActive = isUnderConstruction & isConstructionBlocked;
                _crewEvaIcon.SelfActive = !isUnderConstruction;
                _speedBox.SelfActive = false;
                if (crewEvaCount != _prevCrewEva)
                {
                    _crewEvaLbl.Text = Strings.FormatText("Hud/CrewEvaFmt", crewEvaCount);
                    _prevCrewEva = crewEvaCount;
                }
            }
            else
            {
                _speedBox.SelfActive = true;
                _crewEvaBox.SelfActive = false;
                // Speed is the body's linear velocity magnitude, rounded to one decimal. Label and
                // needle therefore only change when the tenth changes.
                float speed = Mathx.Round(ship.Physics.Body.LinearVelocity.Length(), 1);
                if (!speed.Equals(_prevSpeed))
                {
                    _speedLbl.Text = Strings.FormatText("Hud/ShipSpeedFmt", speed);
                    // Speed is mapped to a fraction of the speed range, then onto the angle range,
                    // both unclamped. With a speed range of 0 to 100, a speed of 150 gives 1.5,
                    // swinging the needle past the maximum angle.
                    float needleAngle = Mathx.UnclampedInverseLerp(Rules.SpeedometerNeedleSpeedRange, speed);
                    _speedNeedle.RenderSettings.Rotation = (Angle)Mathx.UnclampedLerp(Rules.SpeedometerNeedleAngleRange.Min, Rules.SpeedometerNeedleAngleRange.Max, needleAngle);
                    _prevSpeed = speed;
                }
            }
            // Uses CanExecuteCommands without a local-player check, so this shows for any ship
            // that can't act. Junk ships get a fixed text; other ships show command points used
            // against those provided.
            _noControlBox.SelfActive = !ship.Commands.CanExecuteCommands;
            if (_noControlBox.SelfActive)
            {
                if (ship.IsJunk)
                {
                    _noControlLbl.Text = Strings.FormatText("Hud/ShipNoControlJunkFmt");
                    _noControlBox.ToolTips.TextProvider = Strings.KeyString("Hud/ShipNoControlJunkTip");
                }
                else
                {
                    _noControlLbl.Text = Strings.FormatText("Hud/ShipNoControlFmt",
                        ship.Commands.CommandPointsUsed,
                        ship.Commands.CommandPointsProvided);
                    _noControlBox.ToolTips.TextProvider = Strings.KeyString("Hud/ShipNoControlTip");
                }
            }
            // These defaults stay in place when there is no displayed command, because
            // TryGetIconInfo is then never called.
            ISprite icon = null;
            float value = 0;
            IconValueMode valueMode = IconValueMode.None;
            // The null-conditional call compared with == true folds a missing command and a failed
            // TryGetIconInfo into false.
            bool showCommand = ship.Commands.CanExecuteCommands && ship.Commands.CurDisplayedCommand?.TryGetIconInfo(out icon, out value, out valueMode) == true;
            // The box follows CanExecuteCommands alone, so a controllable ship with no command
            // icon keeps an empty box.
            _commandIconDistBox.SelfActive = ship.Commands.CanExecuteCommands;
            _commandIconImage.SelfActive = showCommand;
            // The value label appears only when the command reports a value mode.
            _commandValueLbl.SelfActive = showCommand && valueMode != IconValueMode.None;
            if (showCommand)
            {
                if (_prevCommandIcon != icon)
                {
                    _commandIconImage.Sprite.CopySpriteFrom(icon);
                    _prevCommandIcon = icon;
                }
                switch (valueMode)
                {
                    case IconValueMode.Distance:
                        {
                            // The value is divided by 1000 and rounded to two places: 12500 gives
                            // 12.5.
                            float dist = Mathx.Round((float)value / 1000, 2);
                            var newValue = (dist, valueMode);
                            // The tuple is compared with the rounded number, so changes smaller
                            // than the displayed precision don't reformat the label.
                            if (_prevCommandValue != newValue)
                            {
                                _commandValueLbl.Text = Strings.FormatText("Hud/ShipCommandDistFmt", dist);
                                _commandValueLbl.ToolTips.TextProvider = Strings.KeyString("Hud/ShipCommandDistTip");
                                _prevCommandValue = newValue;
                            }
                            break;
                        }
                    case IconValueMode.Percentage:
                        {
                            // A fraction turned into a whole percent, rounded down: 0.876 gives
                            // 87.
                            float perc = Mathx.Floor(value * 100);
                            var newValue = (perc, valueMode);
                            if (_prevCommandValue != newValue)
                            {
                                _commandValueLbl.Text = Strings.FormatText("Hud/ShipCommandPercFmt", perc);
                                _commandValueLbl.ToolTips.TextProvider = Strings.KeyString("Hud/ShipCommandPercTip");
                                _prevCommandValue = newValue;
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Hides the info box and sets the icon row's padding. The _prev caches are left as they
        /// are.
        /// </summary>
        private void UpdateForMultipleShips()
        {
            _infoBox.SelfActive = false;
            _shipsBox.AutoSize.WidthPadding = 10;
        }

        /// <summary>
        /// Sets each menu item's visibility from the selection counts. Items for a single ship need
        /// exactly one selected ship that the local player can command.
        /// </summary>
        private void UpdateShipMenu(int shipCount, int commandableShipCount, int commandExecutableShipCount, int crewCommandableShipCount, int shipsWithAttackDefaultsCount)
        {
            EditInfoButton.SelfActive = shipCount == 1 && commandableShipCount > 0;
            SaveButton.SelfActive = shipCount == 1 && commandableShipCount > 0;
            ShipDirectionMenu.SelfActive = commandableShipCount > 0;
            FormationOrderMenu.SelfActive = commandableShipCount > 0;
            ScreenshotMenu.SelfActive = shipCount == 1 && commandableShipCount > 0;
            TransferCrewOrResourcesButton.SelfActive = shipCount >= 1 && commandableShipCount > 0;
            // Shown with any commandable ship, but enabled only when the transfer window reports
            // valid ships.
            TransferCrewOrResourcesButton.SelfInputActive = TransferCrewOrResourcesButton.SelfActive &&
                ResourceTransferWindow.HasValidShips(Sim);
            DestructButton.SelfActive = commandableShipCount > 0;
            // Self destruct is shown with any commandable ship. When the mode doesn't allow
            // unlimited self destruct, it also needs a ship that can execute commands now.
            // OnDestructClicked picks the matching set of ships.
            DestructButton.SelfInputActive = Sim.Mode.AllowUnlimitedSelfDestruct()
                ? commandableShipCount > 0
                : commandExecutableShipCount > 0;
            AbandonButton.SelfActive = commandableShipCount > 0;
            AbandonButton.SelfInputActive = commandableShipCount > 0;
            SaveDefaultsButton.SelfActive = commandableShipCount > 0;
            // Enabled only when some commandable selected ship has a last attack command to save.
            SaveDefaultsButton.SelfInputActive = shipsWithAttackDefaultsCount > 0;
            ResetDefaultsButton.SelfActive = commandExecutableShipCount > 0;
            // Shown only if some crew-commandable selected ship builds with crew resources. It is
            // ticked if any of them has the flag displayed, so a mixed selection shows ticked, and
            // a click then sends false to all of them.
            HelpsWithConstructionToggle.SelfActive = crewCommandableShipCount > 0 &&
                Sim.PlayerInput.SelectedCrewCommandableShips.Any(ship => ship.Sim.Mode.GetConstructionMode(ship) == ConstructionMode.CrewResources);
            HelpsWithConstructionToggle.IsSelected = HelpsWithConstructionToggle.SelfActive &&
                Sim.PlayerInput.SelectedCrewCommandableShips.Any(ship => ship.Metadata.HelpsWithConstruction.Displayed);
            // The hamburger hides when all its items are hidden. This must run after the item
            // updates above.
            Menu.SelfActive = Menu.MenuBox.Children.Any(w => w.SelfActive);
            // An order is ticked if any commandable selected ship uses it, so a mixed selection
            // can tick several radio items at once.
            foreach (var (order, item) in _formationOrderItems)
                item.IsSelected = Sim.PlayerInput.SelectedCommandableShips.Any(ship => ship.Metadata.FormationOrder == order);
        }

        /// <summary>
        /// Works in two passes: SelfActive decides whether a button shows, and SelfInputActive
        /// whether it takes input. Visible buttons without input show their disabled tooltip
        /// instead.
        /// </summary>
        private void UpdateCommandButtons(int shipCount, int commandableShipCount,
            int commandExecutableShipCount, int crewCommandableShipCount,
            int viewableShipCount, int ftlShipCount)
        {
            _interiorToggleBtn.SelfActive = viewableShipCount > 0;
            _interiorToggleBtn.IsSelected = Settings.ShowInteriors;
            _directControlBtn.SelfActive = commandableShipCount > 0;
            _moveBtn.SelfActive = commandableShipCount > 0;
            _attackBtn.SelfActive = commandableShipCount > 0;
            _salvageCollectBtn.SelfActive = commandableShipCount > 0;
            _ftlJumpBtn.SelfActive = ftlShipCount > 0;
            _rotateBtn.SelfActive = commandableShipCount > 0;
            _strafeBtn.SelfActive = commandableShipCount > 0;
            // Summon crew shows only with crew to command, command widgets not forced on, and at
            // least one selected ship with work that SummonCrew would cancel.
            _summonCrewBtn.SelfActive = crewCommandableShipCount > 0 && !Inputs.Game.ShowCommandWidgets && Sim.PlayerInput.SelectedShips.Any(CanSummonCrew);
            // Halt takes the summon button's place and needs a commandable ship.
            _haltBtn.SelfActive = !_summonCrewBtn.SelfActive && commandableShipCount > 0;
            _formationBtn.SelfActive = commandExecutableShipCount > 1;

            // Direct control needs exactly one selected ship, and that ship must be able to
            // execute commands. Whenever this fails, the toggle is switched off.
            _directControlBtn.SelfInputActive = shipCount == 1 && commandExecutableShipCount == 1;
            if (!_directControlBtn.SelfInputActive)
                _directControlBtn.IsSelected = false;
            _moveBtn.SelfInputActive = commandExecutableShipCount > 0;
            _attackBtn.SelfInputActive = commandExecutableShipCount > 0;
            // Salvage depends on crew commands, not ship commands, so it can be enabled on ships
            // that can't execute ship commands.
            _salvageCollectBtn.SelfInputActive = crewCommandableShipCount > 0;
            _ftlJumpBtn.SelfInputActive = commandExecutableShipCount > 0;
            _rotateBtn.SelfInputActive = commandExecutableShipCount > 0;
            _strafeBtn.SelfInputActive = commandExecutableShipCount > 0;
            // Halt is enabled when some executable ship has a command worth cancelling or explicit
            // weapon targets. These are the same tests OnHaltClicked applies.
            _haltBtn.SelfInputActive = !_summonCrewBtn.SelfActive && Sim.PlayerInput.SelectedShips.Any(s =>
                s.Commands.CanExecuteCommandsFromLocalPlayer &&
                (ShouldCancelShipCommand(s) || s.Weapons.HasExplicitTargetsDisplayed));
            _formationBtn.SelfInputActive = commandExecutableShipCount >= 2;

            // Applied after SelfActive is set. Salvage, FTL, summon crew and part buttons are not
            // passed here, so they stay visible without advanced commands.
            SetAdvancedCommandButtonVisibility(_directControlBtn);
            SetAdvancedCommandButtonVisibility(_moveBtn);
            SetAdvancedCommandButtonVisibility(_attackBtn);
            SetAdvancedCommandButtonVisibility(_rotateBtn);
            SetAdvancedCommandButtonVisibility(_strafeBtn);
            SetAdvancedCommandButtonVisibility(_haltBtn);
            SetAdvancedCommandButtonVisibility(_formationBtn);
            // Counts the visible buttons that take layout space, leaving out the filler. With
            // none, the whole command column leaves the layout; with an odd count, the filler
            // shows.
            int selfActiveCount = _commandsBox.Children.Count(w => w != _extraCmdBtn && w.SelfActive && !w.IgnoreInLayout);
            _commandsBox.IgnoreInLayout = selfActiveCount == 0;
            _extraCmdBtn.SelfActive = selfActiveCount % 2 == 1;
        }

        /// <summary>
        /// Hides a button by giving it zero size, removing it from layout and parent auto-size, and
        /// making it transparent, instead of clearing SelfActive. SelfActive therefore stays under
        /// UpdateCommandButtons' control.
        /// </summary>
        private static void SetAdvancedCommandButtonVisibility(Widget w)
        {
            if (Settings.ShowAdvancedCommands)
            {
                w.Size = ShipGui.SHIP_COMMAND_BUTTON.Size;
                w.IgnoreInLayout = false;
                w.AutoSize.IgnoreForParentAutoSize = false;
                w.RenderSettings.ColorScale = Color.White;
            }
            else
            {
                w.Size = Vector2.Zero;
                w.IgnoreInLayout = true;
                w.AutoSize.IgnoreForParentAutoSize = true;
                w.RenderSettings.ColorScale = Color.TransparentWhite;
            }
        }

        /// <summary>
        /// Drops every icon, clearing the children and the dictionary together. The first update
        /// after reactivation creates them again.
        /// </summary>
        private void OnDeactivated(object sender, EventArgs e)
        {
            _shipsBox.Children.Clear();
            _shipButtons.Clear();
        }

        #endregion

        #region Events

        /// <summary>
        /// The state check stops name clicks while the menu item is hidden or detached. The dialog
        /// only opens for a single selected ship.
        /// </summary>
        private void OnEditInfoClicked(object sender, EventArgs e)
        {
            if (EditInfoButton.Parent != null && EditInfoButton.SelfActive)
            {
                var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
                if (ship != null)
                    App.Director.PushState(new ShipInfoDialog(ship), PopTaskMode.PopSelf);
            }
        }

        /// <summary>
        /// Does nothing without a single selected ship.
        /// </summary>
        private void OnSaveClicked(object sender, EventArgs e)
        {
            var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
            ship?.ShowSaveDialog(true);
        }

        /// <summary>
        /// Writes FormationOrder directly on each ship that can execute commands. UpdateShipMenu
        /// ticks items from the wider set of commandable ships.
        /// </summary>
        private void OnFormationOrderSelected(int order)
        {
            foreach (var ship in Sim.PlayerInput.SelectedCommandExecutableShips)
                ship.Metadata.FormationOrder = order;
        }

        /// <summary>
        /// Reads the tick before anything changes, since the toggle can't select itself, and sends
        /// the opposite value to every crew-commandable selected ship.
        /// </summary>
        private void OnHelpsWithConstructionClicked(object sender, EventArgs e)
        {
            bool value = !HelpsWithConstructionToggle.IsSelected;
            foreach (var ship in Sim.PlayerInput.SelectedCrewCommandableShips)
                Game.NetManager.EnqueueInput(new MPSetHelpsWithConstructionInput(ship, value));
        }

        /// <summary>
        /// Saves each commandable ship's last attack command as its defaults; ships without one are
        /// skipped.
        /// </summary>
        private void OnSaveDefaultsClicked(object sender, EventArgs e)
        {
            foreach (var ship in Sim.PlayerInput.SelectedCommandableShips)
            {
                var lastInfo = AttackCommand.GetLastAttackCommand(ship);
                if (lastInfo != null)
                    Game.NetManager.EnqueueInput(new MPSetAttackDefaultsInput(ship, lastInfo));
            }
        }

        /// <summary>
        /// Sends all-null defaults only to ships with at least one default set, so unchanged ships
        /// produce no input.
        /// </summary>
        private void OnResetDefaultsClicked(object sender, EventArgs e)
        {
            foreach (var ship in Sim.PlayerInput.SelectedCommandExecutableShips)
            {
                if (ship.Metadata.DefaultAttackRadius.Displayed != null ||
                    ship.Metadata.DefaultAttackRotation.Displayed != null ||
                    ship.Metadata.DefaultAttackFollowAngle.Displayed != null)
                {
                    Game.NetManager.EnqueueInput(new MPSetAttackDefaultsInput(ship, new AttackCommandDefaultInfo(null, null, null)));
                }
            }
        }

        /// <summary>
        /// Holding SuppressConfirmation skips the dialog. Otherwise the dialog is awaited, and the
        /// selection is read after it closes, so the abandoned ships are the ones selected at
        /// confirmation.
        /// </summary>
        private async void OnAbandonClicked(object sender, EventArgs e)
        {
            bool confirm = Inputs.General.SuppressConfirmation || await TwoButtonDialog.Show(Strings.GetText("Hud/ConfirmAbandonShip")) == TwoButtonDialog.DialogResponse.Yes;
            if (confirm)
            {
                var input = new MPAbandonShipsInput(Sim.PlayerInput.SelectedCommandableShips);
                Game.NetManager.EnqueueInput(input);
            }
        }

        /// <summary>
        /// The ship set depends on the mode in the same way as DestructButton's input state:
        /// commandable ships in unlimited mode, ships that can execute commands otherwise.
        /// </summary>
        private async void OnDestructClicked(object sender, EventArgs e)
        {
            bool confirm = Inputs.General.SuppressConfirmation || await TwoButtonDialog.Show(Strings.GetText("Hud/ConfirmSelfDestruct"), Strings.GetText("Hud/SelfDestructOkay")) == TwoButtonDialog.DialogResponse.Yes;
            if (confirm)
            {
                var input = new MPSelfDestructShipsInput(Sim.Mode.AllowUnlimitedSelfDestruct()
                    ? Sim.PlayerInput.SelectedCommandableShips
                    : Sim.PlayerInput.SelectedCommandExecutableShips);
                Game.NetManager.EnqueueInput(input);
            }
        }

        /// <summary>
        /// Copies the commandable ships into a pooled list so they can be indexed. The window gets
        /// the first ship and, if present, the second; any further ships are ignored.
        /// </summary>
        private void OnTransferCrewOrResourcesClicked(object sender, EventArgs e)
        {
            using (var ships = TempList<Ship>.Alloc(Sim.PlayerInput.SelectedCommandableShips))
            {
                if (ships.Count >= 1)
                {
                    ResourceTransferWindow.OpenWindow(Game,
                        ships[0], ships.Count >= 2 ? ships[1] : null);
                }
            }
        }

        /// <summary>
        /// The boolean argument to CaptureFullSizeScreenShot is the only difference between the
        /// exterior and interior captures.
        /// </summary>
        private void OnExteriorScreenshotClicked(object sender, EventArgs e)
        {
            var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
            if (ship != null)
            {
                var texture = ship.Renderer.CaptureFullSizeScreenShot(true);
                SaveMediaDialog.SaveImage(texture);
            }
        }

        private void OnInteriorScreenshotClicked(object sender, EventArgs e)
        {
            var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
            if (ship != null)
            {
                var texture = ship.Renderer.CaptureFullSizeScreenShot(false);
                SaveMediaDialog.SaveImage(texture);
            }
        }

        private void OnBlueprintScreenshotClicked(object sender, EventArgs e)
        {
            var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
            if (ship != null)
            {
                var texture = ship.BlueprintRenderer.CaptureFullSizeScreenShot();
                SaveMediaDialog.SaveImage(texture);
            }
        }

        /// <summary>
        /// Batches every per-ship command clear into one multi input and every weapon with an
        /// explicit target into one clear-targets input. Both inputs are enqueued even when empty.
        /// </summary>
        private void OnHaltClicked(object sender, EventArgs e)
        {
            var multiInput = new MPMultiInput();
            var clearTargetInput = new MPClearTargetsInput();
            foreach (var ship in Sim.PlayerInput.SelectedCommandExecutableShips)
            {
                // Formation follows toward a selected ship and direct control are kept; see
                // ShouldCancelShipCommand.
                if (ShouldCancelShipCommand(ship))
                    multiInput.SubInputs.Add(MPRemoveCommandInput.ClearCommands(ship, true));
                if (ship.Weapons.HasExplicitTargetsDisplayed)
                {
                    // Only weapons that currently show an explicit target are added.
                    foreach (var weapon in ship.Weapons.GetShipWideTargetableWeapons(false))
                    {
                        if (weapon.ExplicitTargets.CurDisplayedTarget != null)
                            clearTargetInput.Weapons.Add(weapon);
                    }
                }
            }

            Game.NetManager.EnqueueInput(multiInput);
            Game.NetManager.EnqueueInput(clearTargetInput);
        }

        /// <summary>
        /// Passes true for the sound on every ship; the static flag in SummonCrew keeps it to one
        /// sound per click.
        /// </summary>
        private void OnSummonCrewClicked(object sender, EventArgs e)
        {
            foreach (var ship in Sim.PlayerInput.SelectedCrewCommandableShips)
                SummonCrew(ship, true);
        }

        /// <summary>
        /// Builds a new context menu on each alt-click. It holds one checkmark per stackable
        /// resource, ticked if any crew-commandable selected ship allows that resource, plus enable
        /// all, disable all and a resource limits entry.
        /// </summary>
        private void OnSalvageAltClicked(object sender, EventArgs e)
        {
            var menu = new ContextMenu();
            var toggles = new Dictionary<ResourceRules, MenuToggleItem>();
            foreach (var resourceRules in GameApp.Rules.Resources)
            {
                if (resourceRules.IsStackable)
                {
                    // Icon markup is followed by the XML-escaped plural name, falling back to the
                    // singular name. Escaping stops the name from being read as markup, since
                    // XmlFormatting is on.
                    string name = resourceRules.TextIconXml + StringTools.EscapeForXml(resourceRules.PluralNameKey?.Text ?? resourceRules.NameKey.Text);
                    bool selected = Sim.PlayerInput.SelectedCrewCommandableShips.Any(s => !s.Metadata.IsResourceTypeBanned(resourceRules.ID));
                    // The item is declared before assignment so the click lambda can refer to it.
                    MenuToggleItem item = null;
                    item = menu.AddToggleItem(MenuToggleItem.Style.Checkmark, name, selected);
                    item.StateNormalTextRenderer.XmlFormatting = true;
                    item.StateNormalTextRenderer.Padding = new Borders(0, 0, 8, 0);
                    item.StateHighlightedTextRenderer.XmlFormatting = true;
                    item.StateHighlightedTextRenderer.Padding = new Borders(0, 0, 8, 0);
                    item.StatePressedTextRenderer.XmlFormatting = true;
                    item.StatePressedTextRenderer.Padding = new Borders(0, 0, 8, 0);
                    item.StateDisabledTextRenderer.XmlFormatting = true;
                    item.StateDisabledTextRenderer.Padding = new Borders(0, 0, 8, 0);
                    item.SelectionController.EnableSelect = false;
                    item.SelectionController.EnableDeselect = false;
                    item.CloseWhenClicked = false;
                    // Items never toggle themselves, so a click sends the current tick as the
                    // banned value: a ticked, allowed resource gets banned and an unticked one
                    // unbanned.
                    item.Clicked += (sender2, e2) =>
                    {
                        foreach (var ship in Sim.PlayerInput.SelectedCrewCommandableShips)
                            Game.NetManager.EnqueueInput(new MPSetResourceBannedInput(ship, resourceRules.ID, item.IsSelected));
                    };
                    toggles.Add(resourceRules, item);
                    // Before each input pass the tick is read again from the ships, so it follows
                    // the game state once the inputs are applied.
                    item.BeforeInputWhileActive(
                        (a, b) => item.IsSelected = Sim.PlayerInput.SelectedCrewCommandableShips.Any(s => !s.Metadata.IsResourceTypeBanned(resourceRules.ID)));
                }
            }
            menu.AddSeparator();
            var enableAllItem = menu.AddItem(Strings.KeyString("Hud/EnableAll"), null, OnEnableAll);
            enableAllItem.CloseWhenClicked = false;
            var disableAllItem = menu.AddItem(Strings.KeyString("Hud/DisableAll"), null, OnDisableAll);
            disableAllItem.CloseWhenClicked = false;
            menu.AddSeparator();
            var setLimitsItem = menu.AddItem(Strings.KeyString("ResourcesBox/SetResourceLimits"), null, (aa, bb) =>
                Game.Gui.ShipGui.ResourcesToolbox.ShowResourceLimitsWindow());
            // Resource limits need a single selected ship.
            setLimitsItem.SelfInputActive = Sim.PlayerInput.GetSingleSelectedShip(true) != null;
            menu.ShowNear(Root, _salvageCollectBtn.ScreenRect, Corner.TopLeft, Corner.BottomLeft);

            void OnEnableAll(object sender3, EventArgs e3) { OnSetAllEnabled(true); }
            void OnDisableAll(object sender4, EventArgs e4) { OnSetAllEnabled(false); }
            // Sends the banned flag for every stackable resource to every crew-commandable
            // selected ship, then sets the ticks right away. The per-item refresh then replaces
            // the ticks with the ships' actual state.
            void OnSetAllEnabled(bool enabled)
            {
                foreach (var resourceRules in GameApp.Rules.Resources)
                {
                    if (resourceRules.IsStackable)
                    {
                        foreach (var ship in Sim.PlayerInput.SelectedCrewCommandableShips)
                            Game.NetManager.EnqueueInput(new MPSetResourceBannedInput(ship, resourceRules.ID, !enabled));
                        toggles[resourceRules].IsSelected = enabled;
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether halt has anything to clear. It returns false with no command, for a
        /// formation follow whose target is selected, and for direct control; every other command
        /// returns true.
        /// </summary>
        private bool ShouldCancelShipCommand(Ship ship)
        {
            var cmd = ship.Commands.CurDisplayedCommand;
            if (cmd == null)
                return false;
            if (cmd is FollowCommand follow && follow.IsFormation && Sim.PlayerInput.IsShipSelected(follow.Target))
                return false;
            if (cmd is DirectControlCommand)
                return false;
            return true;
        }

        #endregion
    }
}
