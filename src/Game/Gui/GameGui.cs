/*
 * Builds the in-game heads-up interface as a single root layout and runs its per-frame input
 * handling, drawing and indicator upkeep. The constructor creates the tooltip labels, the menu
 * bar, the currency box and the child panels, marks some of them as indicator blockers, and
 * subscribes to game activation and selection-manager events. Each frame, Input refreshes the
 * pause label and map button, decides whether the interface took the click, handles hotkeys and
 * picks a command context from the minimap or the hovered indicators. InputSelectionState reads
 * the Reacted value that Input sets, then forwards input to the single selected selection state.
 * UpdateIndicators keeps a dictionary of indicators in step with the indicator sources in the sim.
 * Draw hands the tooltip object stored by SetGameObjectForToolTip to the tooltip source and then
 * clears it.
 */
using Garvetix.Codex;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.SelectionStates;
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints.Graphics;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Application;
using Halfling.Audio;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vector2 = Halfling.Geometry.Vector2;

namespace Garvetix.Game.Gui;

/// <summary>
/// Root of the game interface. It owns the interface audio group and the codex panel, and Dispose
/// releases both.
/// </summary>
internal class GameGui : GuiRoot<LayoutBox>, IDisposable
{
    /// <summary>
    /// Raised again from the window's DragEnter, with this object as sender. It fires only between
    /// the game's delayed activation and deactivation, because the window handler is attached and
    /// detached in those two handlers.
    /// </summary>
    public event EventHandler<Halfling.Windows.DragEventArgs> DragEnter;
    
    /// <summary>
    /// Holds one indicator per source that is currently shown. UpdateIndicators always adds and
    /// removes an entry here together with the matching child of _indicatorsBox, so the two stay in
    /// step.
    /// </summary>
    private readonly Dictionary<ObjectIndicatorSource, ObjectIndicator> _indicators =
        new Dictionary<ObjectIndicatorSource, ObjectIndicator>();
    
    /// <summary>
    /// Full-screen container for the indicators. It does not block input, so clicks pass through
    /// empty space to the world.
    /// </summary>
    private readonly SimpleBox<ObjectIndicator> _indicatorsBox;
    
    private readonly GameObjectToolTipSource _gameObjectToolTipSource;
    
    /// <summary>
    /// Parts whose flash is still running. A HashSet.Add that returns false means a flash is
    /// already running, and FlashProhibitingPart then returns without starting another.
    /// </summary>
    private readonly HashSet<CommonBasePart> _flashingParts = new HashSet<CommonBasePart>();
    
    private readonly ImageButton _menuButton;
    
    /// <summary>
    /// Non-null only while an error sound plays. PlayErrorSound uses it to stop sounds from
    /// overlapping.
    /// </summary>
    private SoundInstance _errorSound;
    
    /// <summary>
    /// The object whose tooltip is shown this frame. It is set by SetGameObjectForToolTip and reset
    /// to null after Draw hands it on, so callers must set it again every frame to keep the
    /// tooltip.
    /// </summary>
    private IGameObjectToolTip _gameObjectForToolTip;
    
    private SceneViewport _viewportForGameObjectToolTip;
    
    /// <summary>
    /// Stored command context. Reads go through UICommandContext, which hides the value once its
    /// target has left the current sim.
    /// </summary>
    private CommandContext p_uiCommandContext;

    public override LayoutBox RootWidget
    {
        // The base class is constructed with null and the constructor assigns the root right
        // after, so reading before that point throws instead of returning null.
        get => base.RootWidget ?? throw new InvalidOperationException("No RootWidget set.");
    }

    public GameRoot Game { get; }

    public SimRoot Sim => Game.Sim;

    public GameGuiRules Rules => Game.Rules.GameGui;

    public ToolTipLabel ToolTipLabelRight { get; }

    public ToolTipLabel ToolTipLabelRightNoWrap { get; }

    public ToolTipLabel ToolTipLabelLeft { get; }

    public ToolTipLabel ToolTipLabelBelow { get; }

    public ToolTipLabel ToolTipLabelAbove { get; }

    public ToolTipLabel ToolTipLabelAboveNoWrap { get; }

    public LayoutBox MenuBar { get; }

    public ToggledImageButton ToggleMapButton { get; }

    public GameSpeedBar GameSpeedBar { get; }

    public Label PausedLabel { get; }

    public Minimap Minimap { get; }

    public ShipGui ShipGui { get; }

    public Miniview Miniview { get; }

    public FtlJumpGui FtlJumpGui { get; }

    public CodexHudGui CodexHudGui { get; }

    public LayoutBox CurrenciesBox { get; }

    public PlayerMoneyLabel PlayerMoneyLabel { get; }

    public PlayerResourcesDisplay PlayerResourcesDisplay { get; }

    public SimpleBox<WindowBox> FloatingWindows { get; }

    public Garvetix.GalaxyMap.Gui.MapGui MapGui { get; }

    public Label MapLoadingLbl { get; }

    /// <summary>
    /// MinSelected 0 and MaxSelected 1 allow at most one selection-state widget to be selected, and
    /// none is also valid. GetSelectionState relies on this when it reads only index 0.
    /// </summary>
    public Halfling.Gui.Components.Selection.SelectionManager StateSelectionManager { get; } =
        new Halfling.Gui.Components.Selection.SelectionManager()
        {
            MinSelected = 0,
            MaxSelected = 1,
        };

    /// <summary>
    /// Maps widgets to their selection states. Lookups by widget serve the selection events, and
    /// ActivateSelectionState uses the reverse lookup from state back to widget.
    /// </summary>
    public ReversibleDictionary<Widget, ISelectionState> SelectionStates { get; } =
        new ReversibleDictionary<Widget, ISelectionState>();

    /// <summary>
    /// Input sets this each frame. It is true when world mouse input is off. Otherwise it takes
    /// base.Reacted, but only on frames where no click button is held from earlier or just
    /// released. This keeps the value from the press frame through the hold and the release.
    /// </summary>
    public bool Reacted { get; private set; }

    public bool IsMouseOverIndicator =>
        _indicators.Any(si => si.Value.IsMouseOver);

    /// <summary>
    /// Widgets that screen-edge indicators are pushed out of. AdjustShipIndicatorLocation skips any
    /// blocker that is inactive.
    /// </summary>
    public List<Widget> IndicatorBlockers { get; } = new List<Widget>();

    public Dictionary<CommandID, VoteWindow> OngoingVotes { get; } = 
        new Dictionary<CommandID, VoteWindow>();

    public CommandContext UICommandContext
    {
        // Returns the stored context only while its ship, part, nugget, doodad or landmark still
        // belongs to the current Sim, and null otherwise. Other context kinds are returned as they
        // are. The setter stores values unchecked, so a stale context is hidden on read rather
        // than cleared.
        get
        {
            switch (p_uiCommandContext)
            {
                case CommandContext.ShipContext shipContext:
                    return shipContext.Ship.ExistsInSim(Sim) ? p_uiCommandContext : (CommandContext) null;
                case CommandContext.PartContext partContext:
                    return partContext.Part.ExistsInSim(Sim) ? p_uiCommandContext : (CommandContext) null;
                case CommandContext.NuggetContext nuggetContext:
                    return nuggetContext.Nugget.Sim == Sim ? p_uiCommandContext : (CommandContext) null;
                case CommandContext.DoodadContext doodadContext:
                    return doodadContext.Doodad.Sim == Sim ? p_uiCommandContext : (CommandContext) null;
                case CommandContext.StasisLandmarkContext landmarkContext:
                    return landmarkContext.Landmark.Sim == Sim ? p_uiCommandContext : (CommandContext) null;
                default:
                    return p_uiCommandContext;
            }
        }
        set => p_uiCommandContext = value;
    }

    public AudioGroup InterfaceAudioGroup { get; }

    public GameGui(GameRoot game)
        : base(null!)
    {
        // The game must be non-null, because every panel below and the Sim and Rules properties
        // read from it.
        if (game == null)
            throw new ArgumentNullException(nameof (game));
        this.Game = game;
        this.AutoClear = false;
        // Audio group for interface sounds; Dispose releases it.
        this.InterfaceAudioGroup =
            GameApp.Audio.CreateAudioGroup("GameInterface", AudioGroups.Interface);
        this._gameObjectToolTipSource = new GameObjectToolTipSource(this);
        this.RootWidget = new LayoutBox();
        this.RootWidget.AnchorRect = AnchorPresets.Fill;
        this.RootWidget.NineSlice.Flags = NineSliceFlags.None;
        this.RootWidget.InputBlockMode = InputBlockMode.None;
        // ToolTipLabelRight is the default tooltip display for the whole interface. The other
        // labels are built from it and then change only their placement or wrapping.
        this.ToolTipLabelRight = new ToolTipLabel();
        this.ToolTipLabelRight.InputBlockMode = InputBlockMode.None;
        this.AddDropTarget(this.ToolTipLabelRight);
        this.ToolTipDisplay = (IToolTipDisplay) this.ToolTipLabelRight;
        this.ToolTipLabelRightNoWrap = new ToolTipLabel(this.ToolTipLabelRight);
        // A maximum width of 1,000,000 means the width limit never makes the text wrap in
        // practice, which is what the NoWrap variants are for.
        this.ToolTipLabelRightNoWrap.AutoSize.MaxWidth = 1000000f;
        this.ToolTipLabelRightNoWrap.TextRenderer.OversizeMode = OversizeMode.GrowFont;
        this.AddDropTarget(this.ToolTipLabelRightNoWrap);
        // The tooltip's top-right corner is placed on the source's top-left corner, shifted 5
        // pixels left, so the tooltip opens to the left of the source.
        this.ToolTipLabelLeft = new ToolTipLabel(this.ToolTipLabelRight);
        this.ToolTipLabelLeft.ToolTipDisplayController.SourceCorner = Corner.TopLeft;
        this.ToolTipLabelLeft.ToolTipDisplayController.ToolTipCorner = Corner.TopRight;
        this.ToolTipLabelLeft.ToolTipDisplayController.PositionOffset = new Vector2(-5f, 0.0f);
        this.ToolTipLabelLeft.ToolTipDisplayController.PreferredHorizontalSpace =
            float.NegativeInfinity;
        this.AddDropTarget(this.ToolTipLabelLeft);
        // The tooltip's top-left corner is placed on the source's bottom-left corner, 5 pixels
        // lower, so it opens below the source.
        this.ToolTipLabelBelow = new ToolTipLabel(this.ToolTipLabelRight);
        this.ToolTipLabelBelow.ToolTipDisplayController.SourceCorner = Corner.BottomLeft;
        this.ToolTipLabelBelow.ToolTipDisplayController.ToolTipCorner = Corner.TopLeft;
        this.ToolTipLabelBelow.ToolTipDisplayController.PositionOffset = new Vector2(0.0f, 5f);
        this.AddDropTarget(this.ToolTipLabelBelow);
        // The tooltip's bottom-left corner is placed on the source's top-left corner, 5 pixels
        // higher, so it opens above the source.
        this.ToolTipLabelAbove = new ToolTipLabel(this.ToolTipLabelRight);
        this.ToolTipLabelAbove.ToolTipDisplayController.SourceCorner = Corner.TopLeft;
        this.ToolTipLabelAbove.ToolTipDisplayController.ToolTipCorner = Corner.BottomLeft;
        this.ToolTipLabelAbove.ToolTipDisplayController.PositionOffset = new Vector2(0.0f, -5f);
        this.AddDropTarget(this.ToolTipLabelAbove);
        // Built from the Above label, so it keeps the above placement and only drops the wrapping.
        this.ToolTipLabelAboveNoWrap = new ToolTipLabel(this.ToolTipLabelAbove);
        this.ToolTipLabelAboveNoWrap.AutoSize.MaxWidth = 1000000f;
        this.ToolTipLabelAboveNoWrap.TextRenderer.OversizeMode = OversizeMode.GrowFont;
        this.AddDropTarget(this.ToolTipLabelAboveNoWrap);
        this._indicatorsBox = new SimpleBox<ObjectIndicator>();
        this._indicatorsBox.AnchorRect = AnchorPresets.Fill;
        this._indicatorsBox.NineSlice.Flags = NineSliceFlags.None;
        this._indicatorsBox.InputBlockMode = InputBlockMode.None;
        // Adds a fader component tied to the galaxy map's visibility to the indicator layer.
        this._indicatorsBox.Components.Add((WidgetComponent) WidgetFader.ShowWhenMapHidden(game,
            true, true));
        this.RootWidget.AddChild((Widget) this._indicatorsBox);
        this.MenuBar = new LayoutBox();
        this.MenuBar.AnchorRect = AnchorPresets.TopLeft;
        this.MenuBar.Location = new Vector2(0.0f, 0.0f);
        this.MenuBar.AutoSize.AutoWidthMode = AutoSizeMode.OnlyGrow;
        this.MenuBar.AutoSize.AutoHeightMode = AutoSizeMode.OnlyGrow;
        this.MenuBar.InputBlockMode = InputBlockMode.None;
        this.MenuBar.NineSlice.Flags = NineSliceFlags.None;
        this.MenuBar.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;
        this.MenuBar.Children.BorderPadding = new Borders(5f);
        this.MenuBar.Children.WidgetPadding = new Vector2(5f, 0.0f);
        this.MenuBar.Children.ClipChildren = false;
        this.MenuBar.ToolTipDisplay = (IToolTipDisplay) this.ToolTipLabelBelow;
        this.MenuBar.RenderSettings.PerformanceMode = RenderPerformanceMode.Performant;
        WidgetRules.AddBlur(this.MenuBar);
        this.RootWidget.AddChild((Widget) this.MenuBar);
        // Indicators clamped to the screen edge are pushed off the menu bar, the speed bar, the
        // currency box and the resources display, which are the four blockers registered in this
        // constructor.
        this.IndicatorBlockers.Add((Widget) this.MenuBar);
        this._menuButton = new ImageButton(this.Rules.MenuIcon);
        this._menuButton.CopySettingsFrom(WidgetRules.Instance.FlatButton);
        this._menuButton.Size = new Vector2(40f, 40f);
        this._menuButton.ToolTips.TextProvider = (ITextProvider) Strings.KeyString("Hud/MenuTip");
        this._menuButton.Clicked += new EventHandler<EventArgs>(this.OnMenuButtonClicked);
        this.MenuBar.AddChild((Widget) this._menuButton);
        this.ToggleMapButton = new ToggledImageButton(this.Rules.GalaxyMapIcon);
        this.ToggleMapButton.CopySettingsFrom(WidgetRules.Instance.ToolButton);
        this.ToggleMapButton.Size = new Vector2(40f, 40f);
        this.ToggleMapButton.ToolTips.TextProvider = (ITextProvider) Strings.KeyString("Hud/MapTip");
        this.ToggleMapButton.Hotkey = (IInputButton) Inputs.Game.ToggleMap;
        // Clicking never changes the selection directly. Input sets IsSelected from Game.ShowMap
        // every frame, so the button always mirrors whether the map is shown.
        this.ToggleMapButton.SelectionController.EnableSelect = false;
        this.ToggleMapButton.SelectionController.EnableDeselect = false;
        // While the map is shown, the map icon is drawn with the disabled shader. The close icon
        // added below is shown in its place.
        this.ToggleMapButton.Selected += (EventHandler<EventArgs>) ((_, _) =>
            this.ToggleMapButton.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader);
        this.ToggleMapButton.Deselected += (EventHandler<EventArgs>) ((_, _) =>
            this.ToggleMapButton.ImageSprite.Shader = null);
        // A close icon drawn on the selected-state nine-slice. The AndToggle makes it active only
        // while the button is selected and its own input-active toggle holds.
        WidgetSingleSprite widgetSprite = new WidgetSingleSprite(
            (IRectProvider) this.ToggleMapButton.StateNormalSelectedNineSlice,
            GameApp.Rules.Game.GameGui.CloseHudButtonIcon);
        this.ToggleMapButton.Components.Add((WidgetComponent) widgetSprite);
        this.ToggleMapButton.ComponentToggles[(IActiveStateToggled) widgetSprite] =
            (IToggle) new AndToggle(
                new SelectionStateToggle(this.ToggleMapButton
                    .SelectionController, true),
                new SelfInputActiveStateToggle((Widget) this.ToggleMapButton, true));
        this.ToggleMapButton.Clicked += new EventHandler<EventArgs>(this.OnToggleMapClicked);
        this.MenuBar.AddChild((Widget) this.ToggleMapButton);
        // Speed bar and resources display are also indicator blockers, since both are added to
        // IndicatorBlockers right after creation.
        this.GameSpeedBar = new GameSpeedBar(this.Game, this);
        this.RootWidget.AddChild((Widget) this.GameSpeedBar);
        this.IndicatorBlockers.Add((Widget) this.GameSpeedBar);
        this.Miniview = new Miniview(this.Game, this);
        this.RootWidget.AddChild((Widget) this.Miniview);
        this.CurrenciesBox = new LayoutBox();
        this.CurrenciesBox.NineSlice.Flags = NineSliceFlags.None;
        this.CurrenciesBox.InputBlockMode = InputBlockMode.None;
        this.CurrenciesBox.AnchorRect = AnchorPresets.TopRight;
        this.CurrenciesBox.AutoSize.AutoWidthMode = AutoSizeMode.OnlyGrow;
        this.CurrenciesBox.AutoSize.AutoHeightMode = AutoSizeMode.OnlyGrow;
        this.CurrenciesBox.AutoSize.Anchor = new Vector2(1f, 0.0f);
        this.CurrenciesBox.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;
        this.CurrenciesBox.Children.WidgetPadding = new Vector2(10f, 10f);
        this.CurrenciesBox.Children.BorderPadding = new Borders(10f, 6f, 10f, 10f);
        this.CurrenciesBox.ToolTipDisplay = (IToolTipDisplay) this.ToolTipLabelBelow;
        this.RootWidget.AddChild((Widget) this.CurrenciesBox);
        this.IndicatorBlockers.Add((Widget) this.CurrenciesBox);
        this.PlayerMoneyLabel = new PlayerMoneyLabel(this.Game);
        this.PlayerMoneyLabel.TextRenderer.Font = WidgetRules.Instance.ShadowGlowFont;
        this.PlayerMoneyLabel.TextRenderer.FontSize = 24;
        this.PlayerMoneyLabel.TextRenderer.OversizeMode = OversizeMode.GrowFont;
        this.PlayerMoneyLabel.TextRenderer.HAlignment = HAlignment.Right;
        this.PlayerMoneyLabel.TextRenderer.VAlignment = VAlignment.Top;
        this.PlayerMoneyLabel.TextRenderer.InternalLineAlignment = VAlignment.Center;
        this.PlayerMoneyLabel.AutoSize.AutoHeightMode = AutoSizeMode.OnlyGrow;
        this.PlayerMoneyLabel.AutoSize.AutoWidthMode = AutoSizeMode.OnlyGrow;
        this.PlayerMoneyLabel.AnticipatedFontSize = 20;
        this.CurrenciesBox.AddChild((Widget) this.PlayerMoneyLabel);
        this.PlayerResourcesDisplay = new PlayerResourcesDisplay(this.Game, this);
        this.RootWidget.AddChild((Widget) this.PlayerResourcesDisplay);
        this.IndicatorBlockers.Add((Widget) this.PlayerResourcesDisplay);
        this.Minimap = new Minimap(this.Game, this);
        this.RootWidget.AddChild((Widget) this.Minimap);
        this.ShipGui = new ShipGui(this.Game, this);
        this.RootWidget.AddChild((Widget) this.ShipGui);
        this.FtlJumpGui = new FtlJumpGui(this.Game, this);
        this.RootWidget.AddChild((Widget) this.FtlJumpGui);
        this.CodexHudGui = new CodexHudGui(this.Game, this);
        this.CodexHudGui.Location = new Vector2(10f, 50f);
        this.RootWidget.AddChild((Widget) this.CodexHudGui);
        this.PausedLabel = new Label();
        this.PausedLabel.TextProvider = (ITextProvider) Strings.KeyString("Hud/Paused");
        this.PausedLabel.AnchorRect = AnchorPresets.TopCenter;
        this.PausedLabel.Y = 50f;
        this.PausedLabel.TextRenderer.Color = WidgetRules.Instance.GoodTextColor;
        this.PausedLabel.TextRenderer.Font = WidgetRules.Instance.ShadowGlowFont;
        this.PausedLabel.TextRenderer.FontSize = 32;
        this.PausedLabel.TextRenderer.HAlignment = HAlignment.Center;
        this.PausedLabel.TextRenderer.VAlignment = VAlignment.Top;
        this.PausedLabel.TextRenderer.OversizeMode = OversizeMode.GrowFont;
        this.PausedLabel.TextRenderer.Clip = false;
        this.PausedLabel.AutoSize.AutoHeightMode = AutoSizeMode.OnlyGrow;
        this.PausedLabel.Components.Add((WidgetComponent) WidgetFader.ShowWhenMapHidden(game,
            false, true, new Vector2(0.0f, -50f)));
        this.RootWidget.AddChild((Widget) this.PausedLabel);
        this.MapGui = new Garvetix.GalaxyMap.Gui.MapGui(game, this);
        this.RootWidget.AddChild((Widget) this.MapGui);
        this.MapLoadingLbl = new Label();
        this.MapLoadingLbl.TextProvider = (ITextProvider) Strings.KeyString("GalaxyMap/Loading");
        this.MapLoadingLbl.AnchorRect = AnchorPresets.Center;
        this.MapLoadingLbl.Y = 50f;
        this.MapLoadingLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
        this.MapLoadingLbl.TextRenderer.FontSize = 24;
        this.MapLoadingLbl.TextRenderer.HAlignment = HAlignment.Center;
        this.MapLoadingLbl.TextRenderer.VAlignment = VAlignment.Top;
        this.MapLoadingLbl.TextRenderer.OversizeMode = OversizeMode.GrowFont;
        this.MapLoadingLbl.TextRenderer.Clip = false;
        // Starts hidden.
        this.MapLoadingLbl.SelfActive = false;
        this.RootWidget.AddChild((Widget) this.MapLoadingLbl);
        // Container for floating windows. CloseOpenWindows walks its children, and delayed
        // activation raises it in front of the other root children.
        this.FloatingWindows = new SimpleBox<WindowBox>();
        this.FloatingWindows.NineSlice.Flags = NineSliceFlags.None;
        this.FloatingWindows.AnchorRect = AnchorPresets.Fill;
        this.FloatingWindows.InputBlockMode = InputBlockMode.None;
        this.RootWidget.AddChild((Widget) this.FloatingWindows);
        // Activation and deactivation attach and detach the window drag handler. Selection-manager
        // events forward to the selection states' OnSelected and OnDeselected.
        this.Game.ActivatingDelayed += new EventHandler<EventArgs>(this.OnGameActivatingDelayed);
        this.Game.DeactivatingDelayed += new EventHandler<EventArgs>(this.OnGameDeactivatingDelayed);
        this.StateSelectionManager.WidgetSelected += new EventHandler<WidgetEventArgs>(this.OnSelectionStateSelected);
        this.StateSelectionManager.WidgetDeselected += new EventHandler<WidgetEventArgs>(this.OnSelectionStateDeselected);
    }

    /// <summary>
    /// Releases the interface audio group and the codex panel.
    /// </summary>
    public void Dispose()
    {
        this.InterfaceAudioGroup.Dispose();
        this.CodexHudGui.Dispose();
    }

    /// <summary>
    /// Looks up the state of the single selected widget. Returns null when nothing is selected, and
    /// also when the state reports IsTempDisabled, unless evenWhenTempDisabled is true.
    /// </summary>
    public ISelectionState GetSelectionState(bool evenWhenTempDisabled = false)
    {
        if (this.StateSelectionManager.SelectedCount <= 0)
            return (ISelectionState) null;
        ISelectionState selectionState = this.GetSelectionState(this.StateSelectionManager[0]);
        return selectionState != null && !evenWhenTempDisabled && selectionState.IsTempDisabled ? (ISelectionState)
            null : selectionState;
    }

    /// <summary>
    /// Returns null for a widget that has no registered selection state.
    /// </summary>
    public ISelectionState GetSelectionState(Widget widget)
    {
        if (widget == null)
            throw new ArgumentNullException(nameof (widget));
        ISelectionState selectionState;
        this.SelectionStates.TryGetValue(widget, out selectionState);
        return selectionState;
    }

    /// <summary>
    /// Takes the first widget mapped to the state and selects it through the manager. With
    /// MaxSelected 1 this replaces any earlier selection, and OnSelectionStateSelected calls the
    /// state's OnSelected.
    /// </summary>
    public void ActivateSelectionState(ISelectionState state)
    {
        if (state == null)
            throw new ArgumentNullException(nameof (state));
        Widget widget = this.SelectionStates.GetKeys(state).First<Widget>();
        this.StateSelectionManager.SetSelectedWidget(widget);
    }

    /// <summary>
    /// For each active blocker, intersects the segment from viewCenter to the indicator with the
    /// blocker's screen rect. If they cross, the indicator moves to the end of the crossing closest
    /// to the centre, so it sits on the blocker's near side. Blockers run in list order, and each
    /// one sees the location already moved by the ones before it.
    /// </summary>
    public void AdjustShipIndicatorLocation(
        ref Vector2 indicatorLoc,
        Vector2 viewCenter)
    {
        foreach (Widget indicatorBlocker in this.IndicatorBlockers)
        {
            if (indicatorBlocker.IsActive)
            {
                Rect blockerRect = indicatorBlocker.ScreenRect;
                Segment segment = new Segment(ref viewCenter, ref indicatorLoc);
                Segment? intersection = blockerRect.FindIntersection(ref segment);
                if (intersection.HasValue)
                {
                    Segment found = intersection.Value;
                    indicatorLoc = viewCenter.FindClosest(ref found.Point1, ref found.Point2);
                }
            }
        }
    }

    public Rect GetScreenViewRect()
    {
        // Starts from the interface's screen rect and lets ShipGui adjust it for the area it
        // takes. The result is in pixels, not UI units.
        Rect screenRect = this.ScaledBoundsProvider.ScreenRect;
        this.ShipGui.AdjustViewingRect(ref screenRect);
        return this.TransformToPixels(screenRect);
    }

    /// <summary>
    /// The same uncovered screen area as GetScreenViewRect, mapped into world space through the
    /// given viewport as a rotated rect.
    /// </summary>
    public RotRect GetWorldViewRect(SceneViewport viewport)
    {
        SceneViewport sceneViewport = viewport;
        Rect screenViewRect = this.GetScreenViewRect();
        return sceneViewport.TransformScreenShapeToWorld<RotRect>((RotRect)screenViewRect);
    }

    /// <summary>
    /// The world offset from a focus target to where the camera goes, so that the target shows in
    /// the middle of the part of the view the interface leaves uncovered.
    /// </summary>
    public Vector2 GetFocusTargetWorldOffset(SceneViewport viewport)
    {
        // Example: a 1920x1080 view whose bottom 200 pixels are covered has a visible centre of
        // (960,440) and a full centre of (960,540). The screen offset is therefore (0,100), which
        // is then converted to world units.
        Vector2 fullCenter = ((Rect)viewport.GetScreenRect()).Center;
        Vector2 visibleCenter = this.GetScreenViewRect().Center;
        return viewport.TransformScreenOffsetToWorld(fullCenter - visibleCenter);
    }

    /// <summary>
    /// Shows text at a world position that fades to transparent and drifts by offsetTween over
    /// duration seconds; the default offset is 50 UI units up. Both tweens run together, and the
    /// label is removed once both finish. Callers can't await this method, so onFinished is the way
    /// to run code after removal.
    /// </summary>
    public async void CreateFloatingText(
        string text,
        Vector2 worldPos,
        Color color,
        float duration = 1f,
        Vector2? offsetTween = null,
        float scale = 1f,
        bool xmlFormatting = false,
        Action onFinished = null)
    {
        Label lbl = new Label();
        lbl.Text = text;
        // The position is converted once, world to screen to UI, so the label does not follow the
        // world point if the camera moves afterwards.
        lbl.Location = TransformToUI(Sim.Viewport.TransformScreenPointFromWorld(worldPos));
        lbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
        lbl.TextRenderer.HAlignment = HAlignment.Center;
        lbl.TextRenderer.VAlignment = VAlignment.Bottom;
        lbl.TextRenderer.OversizeMode = OversizeMode.GrowFont;
        lbl.TextRenderer.Clip = false;
        lbl.TextRenderer.Color = color;
        lbl.TextRenderer.FontStyle = FontStyle.Bold;
        lbl.TextRenderer.XmlFormatting = xmlFormatting;
        lbl.RenderSettings.ScaleFactor = new Vector2(scale, scale);
        // Added directly under the root, so it draws among the HUD widgets rather than inside the
        // indicator layer.
        RootWidget.AddChild(lbl);
        await Task.WhenAll(
            lbl.Animator.TweenColorTo(Color.TransparentWhite, (Time) duration, Mathx.EaseIn,
                channelMask: ColorChannelMask.ARGB),
            lbl.Animator.TweenOffsetTo((Vector2)(offsetTween ?? new Vector2(0.0f, -50f)), (Time)
                duration));
        RootWidget.Children.Remove((Widget) lbl);
        onFinished?.Invoke();
    }

    /// <summary>
    /// Shows the name near the top centre. It fades in for 1 second, holds for 2 and fades out for
    /// 1, about 4 seconds in all, then is removed. Calls that overlap stack labels at the same
    /// spot.
    /// </summary>
    public async void ShowAreaName(string areaName)
    {
        Label lbl = new Label();
        lbl.AnchorRect = AnchorPresets.TopCenter;
        lbl.Y = 100f;
        lbl.Text = areaName;
        lbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
        lbl.TextRenderer.FontSize = 48;
        lbl.TextRenderer.HAlignment = HAlignment.Center;
        lbl.TextRenderer.VAlignment = VAlignment.Top;
        lbl.TextRenderer.OversizeMode = OversizeMode.GrowFont;
        lbl.TextRenderer.Clip = false;
        lbl.TextRenderer.Padding = new Borders(10f, 0.0f, 10f, 0.0f);
        lbl.AutoSize.AutoWidthMode = AutoSizeMode.OnlyGrow;
        lbl.AutoSize.AutoHeightMode = AutoSizeMode.OnlyGrow;
        lbl.AutoSize.Anchor = new Vector2(0.5f, 0.0f);
        this.RootWidget.AddChild(lbl);
        await lbl.FadeIn((Time)1f);
        await GameApp.Clock.UntilElapsed((Time)2f);
        await lbl.FadeOut((Time)1f);
        this.RootWidget.Children.Remove(lbl);
    }

    public async Task<bool> ValidateRepairDebt(ShipCost cost, Ship contextShip)
    {
        // AllowRepairDebt runs before ValidateDebt is awaited, so its message is captured first.
        // When validation fails and the mode gave a message, that message is shown in a one-button
        // dialog and the result is false.
        if (await ValidateDebt(cost, contextShip, "BuildBox/RepairDebtFmt", 
            Sim.Mode.AllowRepairDebt(Game.LocalPlayerIndex, out var message)))
            return true;
        if (message != null)
            await OneButtonDialog.Show(message.Text);
        return false;
    }
    
    /// <summary>
    /// Checks a credits-only rehire cost under the same debt rule the mode gives for repairs.
    /// </summary>
    public async Task<bool> ValidateRehireDebt(int cost, Ship contextShip)
    {
        // The pooled cost is returned when the method ends, after every await has finished, so
        // ValidateDebt can use it throughout.
        using var shipCost = ShipCost.Alloc(cost);
        if (await ValidateDebt(shipCost, contextShip, "CommWindow/RehireDebtFmt", 
            Sim.Mode.AllowRepairDebt(Game.LocalPlayerIndex, out var message)))
            return true;
        if (message != null)
            await OneButtonDialog.Show(message.Text);
        return false;
    }
    
    /// <summary>
    /// Returns true when the local player can afford the cost. If only credits fall short, with no
    /// resource short, and debt is allowed: a player whose spendable money is 0 or more is asked to
    /// confirm, while a player already below zero is accepted without asking. Every other shortfall
    /// returns false. Example: a 500-credit cost with 200 spendable opens the dialog, and the same
    /// cost with -50 spendable returns true.
    /// </summary>
    public async Task<bool> ValidateDebt(ShipCost cost, Ship contextShip, string textFmtKey, bool allowDebt)
    {
        // Filled by CanLocalPlayerAfford with the resources that fall short, and returned to the
        // pool when the method ends.
        using var insufficientResources = TempList<ID<ResourceRules>>.Alloc();
        
        if (cost.CanLocalPlayerAfford(contextShip, out var insufficientCredits, insufficientResources
            , MPValueType.Displayed))
            return true;
        if (insufficientCredits && insufficientResources.Count == 0 && allowDebt)
        {
            if (this.Game.LocalPlayerSpendableMoney >= 0)
            {
                // The format receives the cost in credits and the current spendable money.
                string text = Strings.FormatText(textFmtKey, cost.Credits,
                    this.Game.LocalPlayerSpendableMoney);
                // Only the debt confirmation, the button given its text, accepts the cost; closing
                // or picking the other refuses it.
                return (await TwoButtonDialog.Show(text, Strings.GetText("Hud/DebtOkay"))) ==
                       TwoButtonDialog.DialogResponse.Action1;
            }
            return true;
        }
        return false;
    }

    public override void Draw()
    {
        base.Draw();
        // The selection state's overlay is drawn after the widgets, so it appears above them.
        this.GetSelectionState()?.DrawGuiOverlay();
        // Hands over whatever SetGameObjectForToolTip stored this frame, which may be null, and
        // then clears it. No tooltip object is kept into the next frame.
        this._gameObjectToolTipSource.UpdateGameObject(this._gameObjectForToolTip,
            this._viewportForGameObjectToolTip);
        this._viewportForGameObjectToolTip = (SceneViewport) null;
        this._gameObjectForToolTip = (IGameObjectToolTip) null;
    }

    public async void PlayErrorSound()
    {
        // Only one error sound plays at a time; calls made while one is playing do nothing.
        if (this._errorSound != null)
            return;
        this._errorSound = GameApp.Audio.Play(this.Rules.ErrorSound, AudioGroups.Interface, false);
        // When Play returns null the field stays null, so the next call tries again.
        if (this._errorSound == null)
            return;
        await this._errorSound.UntilStopped();
        this._errorSound = (SoundInstance) null;
    }

    public async void FlashProhibitingPart(CommonBasePart part, bool flashProhibitedZone)
    {
        // A part already flashing is skipped. The part leaves the set once the flash finishes, so
        // a later call can flash it again.
        if (!this._flashingParts.Add(part))
            return;
        await BlueprintRenderer.FlashInvalidPart(part,
            this.Game.Rules.GameGui.Build.ErrorFlashCount,
            this.Game.Rules.GameGui.Build.ErrorFlashInterval, flashProhibitedZone);
        this._flashingParts.Remove(part);
    }

    /// <summary>
    /// Returns the source's indicator, or null when it has none. offScreen null matches any
    /// indicator; true or false match only an indicator whose IsOffScreen equals it.
    /// </summary>
    public ObjectIndicator GetIndicatorFor(ObjectIndicatorSource source, 
        bool? offScreen = null)
    {
        if (source == null)
            throw new ArgumentNullException(nameof (source));
        ObjectIndicator objectIndicator;
        return this._indicators.TryGetValue(source, out objectIndicator) && (!offScreen.HasValue ||
            objectIndicator.IsOffScreen == offScreen.GetValueOrDefault()) ? objectIndicator : (ObjectIndicator)
            null;
    }

    public bool HasIndicatorFor(
        ObjectIndicatorSource source,
        bool? offScreen = null)
    {
        return this.GetIndicatorFor(source, offScreen) != null;
    }

    /// <summary>
    /// Takes the first hovered indicator in dictionary enumeration order. Returns null when none is
    /// hovered or when that indicator's source is not a ship source.
    /// </summary>
    public Ship GetMouseOverIndicatorShip()
    {
        return (this._indicators.Select<KeyValuePair<ObjectIndicatorSource, ObjectIndicator>, ObjectIndicator>((
            Func<KeyValuePair<ObjectIndicatorSource, ObjectIndicator>, ObjectIndicator>) (oi => oi.Value
        )).FirstOrDefault<ObjectIndicator>((Func<ObjectIndicator, bool>) (oi => oi.IsMouseOver
        ))?.Source as ShipIndicatorSource)?.Ship;
    }

    /// <summary>
    /// Sorting on the negated Sort value makes the hovered indicator with the highest Sort win, and
    /// OrderBy keeps ties in their existing order. Example: if hovered sources have Sort 3 and 5
    /// and the 5 is a ship, the result is null even when the 3 is a POI.
    /// </summary>
    public POIDoodad GetMouseOverIndicatorPOIDoodad()
    {
        return (this._indicators.Select<KeyValuePair<ObjectIndicatorSource, ObjectIndicator>, ObjectIndicator>((
                Func<KeyValuePair<ObjectIndicatorSource, ObjectIndicator>, ObjectIndicator>) (oi => oi.Value))
                .OrderBy<ObjectIndicator, int>((Func<ObjectIndicator, int>) (oi => -oi.Source.Sort))
                .FirstOrDefault<ObjectIndicator>((Func<ObjectIndicator, bool>) (oi => oi.IsMouseOver))?.Source as
            POIDoodad.POIIndicatorSource)?.Doodad;
    }

    public override void Input()
    {
        // The label appears only once the pause is confirmed, not while it is still pending.
        this.PausedLabel.SelfActive = this.Sim.IsPaused.Confirmed;
        this.ToggleMapButton.IsSelected = this.Game.ShowMap;
        base.Input();
        if (!Inputs.WorldMouseInputEnabled)
        {
            this.Reacted = true;
        }
        else
        {
            // Each condition holds when the button was just pressed or is neither held nor just
            // released. Reacted is refreshed only when all three buttons meet it, so a press that
            // began on the interface counts as handled until after its release.
            if (Inputs.General.UIClick.WasPressed ||
                !Inputs.General.UIClick && !Inputs.General.UIClick.WasReleased)
            {
                if (Inputs.General.UIAltClick.WasPressed ||
                    !Inputs.General.UIAltClick && !Inputs.General.UIAltClick.WasReleased)
                {
                    if (Inputs.General.UIFocusClick.WasPressed ||
                        !Inputs.General.UIFocusClick && !Inputs.General.UIFocusClick.WasReleased)
                        this.Reacted = base.Reacted;
                }
            }
        }
        this.HandleHotkeys();
        // The context is picked again only while the Command button is neither held nor just
        // released. During a hold and on the release frame, the context from before the press is
        // kept.
        if (!Inputs.Game.Command && !Inputs.Game.Command.WasReleased)
        {
            this.UICommandContext = this.Minimap.GetCommandContext();
            if (this.UICommandContext == null)
            {
                // Walks the indicators from the last child backwards and skips sources from
                // another sim. It stops at the first hovered indicator that gives a non-null
                // context; the minimap is checked before any of them.
                for (int index = this._indicatorsBox.Children.Count - 1; index >= 0; --index)
                {
                    ObjectIndicator child = this._indicatorsBox.Children[index];
                    if (child.IsMouseOver && child.Source.Sim == this.Sim)
                    {
                        this.UICommandContext = child.Source.CommandContext;
                        if (this.UICommandContext != null)
                            break;
                    }
                }
            }
        }
        // Set every frame, so non-world commands are enabled exactly while a UI context exists.
        Inputs.NonWorldCommandEnabled = this.UICommandContext != null;
    }

    public void InputSelectionState()
    {
        bool worldMouseInputEnabled = Inputs.WorldMouseInputEnabled;
        // When the interface handled the click, world mouse input is switched off for the state's
        // input. The original value is restored at the end, whatever the state does.
        if (this.Reacted)
            Inputs.WorldMouseInputEnabled = false;
        // A cancel-tool press clears the selection only when the state has ClearOnRightClick and
        // TryReset returns false. If TryReset succeeds, the press just resets the state. Because
        // of short-circuiting, TryReset is not called at all without ClearOnRightClick.
        if (Inputs.Game.CancelTool.WasPressed && ( this.GetSelectionState()
            ?.ClearOnRightClick ?? false ) && this.GetSelectionState()?.TryReset() == false)
            this.StateSelectionManager.ClearSelected();
        this.GetSelectionState()?.Input();
        Inputs.WorldMouseInputEnabled = worldMouseInputEnabled;
    }

    /// <summary>
    /// Only the last call before Draw counts, since Draw consumes and clears the stored values.
    /// </summary>
    public void SetGameObjectForToolTip(IGameObjectToolTip obj, SceneViewport viewport = null)
    {
        if (obj == null)
            throw new ArgumentNullException(nameof (obj));
        this._gameObjectForToolTip = obj;
        this._viewportForGameObjectToolTip = viewport;
    }

    public void UpdateIndicators()
    {
        using TempHashSet<ObjectIndicatorSource> unseenSources = TempHashSet<ObjectIndicatorSource>.Alloc(this._indicators.Keys);
        Rect screenRect = this._indicatorsBox.ScreenRect;
        RotRect worldViewRect = this.Sim.WorldViewRect;
        bool allowInteractions = this.GetSelectionState()?.AllowIndicatorInteractions != IndicatorInteractionsMode.None;
        foreach (ObjectIndicatorSource source in ObjectIndicatorSource.GetAllInScene(this.Sim))
        {
            Vector2 uiLoc = this.TransformToUI(this.Sim.Viewport.TransformScreenPointFromWorld(source.WorldLocation));
            // With ShowOffScreenBlips off, every source counts as on screen, so offScreen is
            // always false and no edge blips appear.
            bool isCenterOnScreen = !Settings.ShowOffScreenBlips || screenRect.Contains(ref uiLoc);
            bool isPingable = source.IsPingable;
            bool showPing;
            if (source.ShouldShow(isCenterOnScreen, out showPing))
            {
                float uiSize = source.UISize;
                Vector2 size = new Vector2(uiSize, uiSize);
                Rect indicatorRect = Rect.CenteredOn(ref uiLoc, ref size);
                // An indicator counts as off screen only when its centre is outside and the source
                // wants its ping shown.
                bool offScreen = !isCenterOnScreen & showPing;
                // A source is kept when its square touches the screen even if its centre is
                // outside. Example: a centre at x -10 with size 40 spans -30 to 10, which overlaps
                // a screen starting at 0. It is also kept as an off-screen blip.
                if (indicatorRect.IntersectsWith(ref screenRect) | offScreen)
                {
                    ObjectIndicator objectIndicator;
                    if (!this._indicators.TryGetValue(source, out objectIndicator))
                    {
                        objectIndicator = new ObjectIndicator(this, source);
                        this._indicators.Add(source, objectIndicator);
                        this._indicatorsBox.AddChild(objectIndicator);
                    }
                    else
                        unseenSources.Remove(source);
                    objectIndicator.Update(uiLoc, uiSize, screenRect, worldViewRect, offScreen,
                        allowInteractions);
                    // A ping fires only on the frame IsPingable turns from false to true.
                    if (isPingable && !source.WasPingable)
                    {
                        bool autoSlow = false;
                        // Auto-slow is requested for a newly pingable enemy when the mode allows
                        // it, unless another indicator from the same sim has
                        // SuppressFutureAutoSlow.
                        if (source.IsEnemy && this.Game.Mode.AllowAutoSlow())
                        {
                            autoSlow = true;
                            foreach (ObjectIndicator otherIndicator in this._indicators.Values)
                            {
                                if (otherIndicator != objectIndicator
                                    && otherIndicator.Source.Sim == this.Sim
                                    && otherIndicator.Source.SuppressFutureAutoSlow)
                                {
                                    autoSlow = false;
                                    break;
                                }
                            }
                        }
                        // The ping is heard as the Audio tab allows for enemies and for the others.
                        objectIndicator.ShowPing(source.IsEnemy ? Settings.PlayEnemyPings : Settings.PlayFriendlyPings, autoSlow);
                    }
                }
            }
            // Updated for every source, including hidden ones. A source that became pingable while
            // hidden therefore does not ping later when it appears.
            source.WasPingable = isPingable;
        }
        // Sources that were not shown this frame lose their indicator from both the dictionary and
        // the box.
        foreach (ObjectIndicatorSource key in unseenSources)
        {
            ObjectIndicator indicator = this._indicators[key];
            this._indicators.Remove(key);
            this._indicatorsBox.Children.Remove(indicator);
        }
        // Sorting happens only when a single pass finds an adjacent pair out of order under
        // CompareTo, which avoids a full sort on frames where the order is unchanged.
        if (!NeedsSort())
            return;
        this._indicatorsBox.Children.Sort();
        
        bool NeedsSort()
        {
            for (int index = 0; index < this._indicatorsBox.Children.Count - 1; ++index)
            {
                ObjectIndicator child1 = this._indicatorsBox.Children[index];
                ObjectIndicator child2 = this._indicatorsBox.Children[index + 1];
                if (child1.CompareTo(child2) > 0)
                    return true;
            }
            return false;
        }
    }

    private void HandleHotkeys()
    {
        // The network manager handles Escape first, and a true return consumes it. Otherwise one
        // action runs per press, in this order: reset the state; clear the parts selected in
        // direct control; clear a ClearOnEscape state; close windows or toolboxes; clear selected
        // parts; leave the map; open the menu.
        if (Inputs.General.Cancel.WasPressed && !this.Game.NetManager.OnEscapePressed())
        {
            if (this.GetSelectionState()?.TryReset() != true)
            {
                ISelectionState selectionState = this.GetSelectionState(true);
                if (selectionState is DirectControlState && this.Sim.PlayerInput.SelectedParts.Count > 0)
                    this.Sim.PlayerInput.ClearSelectedParts();
                else if (selectionState != null && selectionState.ClearOnEscape)
                    this.StateSelectionManager.ClearSelected();
                else if (!this.CloseOpenWindows() && !this.ShipGui.CloseOpenToolboxes())
                {
                    if (this.Sim.PlayerInput.SelectedParts.Count > 0)
                        this.Sim.PlayerInput.ClearSelectedParts();
                    else if (this.Game.ShowMap && !this.Game.IsMapInteractionBlocked)
                        this.ToggleMapButton.ClickController.InvokeClicked();
                    else
                        this.OnMenuButtonClicked((object) null, (EventArgs) null);
                }
            }
        }
        // Only the first matching save or load action runs in a frame.
        if (Inputs.Game.Save.WasPressed && !this.Game.IsGameSavingBlocked && this.Game.Mode.AllowSaveGame)
            this.Game.PromptToSave();
        else if (Inputs.Game.QuickSave.WasPressed && !this.Game.IsGameSavingBlocked && this.Game.Mode.AllowSaveGame)
            this.Game.QuickSave();
        else if (Inputs.Game.Load.WasPressed && this.Game.AllowLoadGame)
            this.Game.PromptToLoad();
        else if (Inputs.Game.QuickLoad.WasPressed && this.Game.AllowLoadGame)
            this.Game.QuickLoad();
        
        if (Inputs.Game.ToggleUI.WasPressed)
            this.RootWidget.SelfActive = !this.RootWidget.SelfActive;
        // While the interface is hidden, the pause and speed keys still reach the speed bar
        // through these calls, as long as the bar is attached.
        if (!this.RootWidget.SelfActive && this.GameSpeedBar.Parent != null)
        {
            if (Inputs.Game.PauseToggle.WasPressed)
                this.GameSpeedBar.TogglePaused();
            if (Inputs.Game.IncreaseSpeed.WasPressed)
                this.GameSpeedBar.IncreaseSpeed();
            if (Inputs.Game.DecreaseSpeed.WasPressed)
                this.GameSpeedBar.DecreaseSpeed();
        }
        if (!GameApp.IsDeveloperMode)
            return;
        if (Inputs.Debug.EditPart.WasPressed)
        {
            // The part under the mouse on the ship under the mouse, or null when either is
            // missing.
            Part part = this.Sim.Ships.FindUnderPoint(this.Sim.WorldMouseLoc)
                ?.Parts.GetPartUnderWorldPoint(this.Sim.WorldMouseLoc);
            if (part != null)
                GameApp.Dev.OpenEditorWindow((object) part);
        }
        if (Inputs.Debug.DestroyPart.WasPressed)
        {
            Part part = this.Sim.Ships.FindUnderPoint(this.Sim.WorldMouseLoc)
                ?.Parts.GetPartUnderWorldPoint(this.Sim.WorldMouseLoc);
            if (part != null)
                part.Health = 0;
        }
        if (Inputs.Debug.ToggleFire.WasPressed)
        {
            Ship ship = this.Sim.Ships.FindUnderPoint(this.Sim.WorldMouseLoc);
            if (ship != null)
            {
                // Converts the mouse to a ship cell and toggles fire there: a fire is added when
                // one can be, otherwise an existing fire is removed.
                IntVector2 cellFromShipLoc = Ship.GetCellFromShipLoc(ship.TransformPointFromWorld(this.Sim.WorldMouseLoc));
                if (ship.Fires.CanAddFireAt(cellFromShipLoc))
                    ship.Fires.AddFire(cellFromShipLoc);
                else if (ship.Fires.HasFireAt(cellFromShipLoc))
                    ship.Fires.RemoveFire(cellFromShipLoc);
            }
        }
        
        if (GameApp.Keyboard.HotkeyPressed(ViKey.Control, ViKey.Shift, ViKey.E, true))
        {
            this.Game.EventHub.OnDebugEvent();
        }
        if (GameApp.Keyboard.HotkeyPressed(ViKey.Control, ViKey.Shift, ViKey.P, true))
        {
            Game.DebugTools?.OpenPartDebugger();
        }
    }

    /// <summary>
    /// Clicks the close button of every active window whose close button is active, and returns
    /// true when at least one was clicked.
    /// </summary>
    private bool CloseOpenWindows()
    {
        bool closedAny = false;
        // Iterates over a pooled copy, since a close click may change FloatingWindows.Children
        // during the loop.
        using (TempList<WindowBox> windows = TempList<WindowBox>.Alloc(this.FloatingWindows.Children))
        {
            foreach (WindowBox windowBox in windows)
            {
                if (windowBox.IsActive && windowBox.CloseButton.IsActive)
                {
                    windowBox.CloseButton.ClickController.InvokeClicked();
                    closedAny = true;
                }
            }
            return closedAny;
        }
    }

    private async void OnMenuButtonClicked(object sender, EventArgs e)
    {
        // Acts only when the game is the top app state, so a menu that is already open is not
        // pushed a second time.
        if (!ReferenceEquals(GameApp.Director.PeekState(), (IAppState) this.Game))
            return;
        // The button's tooltip is hidden while the menu is up and turned back on when PushState's
        // task completes.
        this._menuButton.ToolTips.SelfActive = false;
        await GameApp.Director.PushState((IAppState) new GameMenu(this.Game));
        this._menuButton.ToolTips.SelfActive = true;
    }

    private async void OnToggleMapClicked(object sender, EventArgs e)
    {
        // Clicks are ignored while a node jump is running.
        if (this.Game.IsDoingNodeJump)
            return;
        if (this.Game.ShowMap)
        {
            // With the map shown, jumping to the current node is how the map gets closed.
            await this.Game.JumpToNode(this.Game.CurrentMapNode, false);
        }
        else
        {
            IShipToolbox toolbox = this.ShipGui.CurOpenToolbox;
            // An open toolbox may refuse to close; in that case the map stays hidden.
            if (toolbox == null || await toolbox.RequestClose())
            {
                this.ShipGui.CloseOpenToolboxes(true);
                // Centres the map camera on the current node before showing the map.
                this.Game.Map.Camera.Node.Location = this.Game.CurrentMapNode.Location;
                this.Game.ShowMap = true;
            }
        }
    }

    private void OnSelectionStateSelected(object sender, WidgetEventArgs e)
    {
        this.GetSelectionState(e.Widget)?.OnSelected();
    }

    private void OnSelectionStateDeselected(object sender, WidgetEventArgs e)
    {
        this.GetSelectionState(e.Widget)?.OnDeselected();
    }

    private void OnGameActivatingDelayed(object sender, EventArgs e)
    {
        GameApp.Window.DragEnter += new EventHandler<Halfling.Windows.DragEventArgs>(this.OnDragEnter);
        this.ActivatedDelayed();
        // Puts floating windows in front of the root's other children again on each activation.
        this.RootWidget.Children.RaiseToFront((Widget) this.FloatingWindows);
    }

    private void OnGameDeactivatingDelayed(object sender, EventArgs e)
    {
        // The handler is removed from the window on deactivation, matching the one added on
        // activation.
        GameApp.Window.DragEnter -= new EventHandler<Halfling.Windows.DragEventArgs>(this.OnDragEnter);
        this.DeactivatedDelayed();
    }

    private void OnDragEnter(object sender, Halfling.Windows.DragEventArgs e)
    {
        this.DragEnter?.Invoke((object) this, e);
    }
}
