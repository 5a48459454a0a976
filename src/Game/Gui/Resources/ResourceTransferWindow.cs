/*
 * Builds and runs a floating window for moving stackable resources between two ships, one window
 * per GameRoot at most. OpenWindow creates the window or raises the existing one, and
 * OnUpdatingUIState runs before input on every frame the window is active. That update refreshes
 * both ship lists, the per-resource TransferWidgets and which bottom-bar control is shown. The
 * transfer button turns each widget's Delta against its InProgress value into cancellations and
 * new MPMoveResourcesInput jobs via DoMultiResourceTransfer. All changes go through
 * game.NetManager.EnqueueInput rather than touching the ships directly.
 */
using Garvetix.Data;
using Garvetix.Game.Gui.Crew;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Resources;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Dialogs;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Garvetix.Game.Gui.Resources;

partial class ResourceTransferWindow : WindowBox
{
    /// <summary>
    /// Holds the open window for each game. OpenWindow adds the entry and OnUnparenting removes it,
    /// so a later OpenWindow builds a fresh window. Because the table is weak, an entry does not
    /// keep its GameRoot alive.
    /// </summary>
    static readonly ConditionalWeakTable<GameRoot, ResourceTransferWindow> s_openWindows = new();

    public GameRoot Game { get; }
    public SimRoot Sim => Game.Sim;
    public ResourceGuiRules Rules => Game.Rules.GameGui.Resources;

    readonly ShipSelector _ship1, _ship2;
    readonly Button _doTransferBtn, _cancelTransferBtn;
    readonly Label _tooFarLbl;
    readonly Button _resetBtn;

    /// <summary>
    /// One widget per stackable resource, in the order of GameApp.Rules.Resources. Index order here
    /// is the order DoMultiResourceTransfer handles them, which matters because sinks used by an
    /// earlier resource are skipped for later ones.
    /// </summary>
    readonly List<TransferWidget<ID<ResourceRules>>> _transferWidgets = new();

    ResourceTransferWindow(GameRoot game, Ship defaultShip, Ship? defaultShip2 = null)
    {
        if (game == null)
            throw new ArgumentNullException(nameof(game));

        Game = game;

        TitleTextProvider = Strings.KeyString("ResourceTransfer/Title");

        Size = new Vector2(700, 600);
        ResizeController.MinSize = new Vector2(700, 400);

        Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
        Children.BorderPadding = new Borders(10);
        Children.WidgetPadding = new Vector2(10);

        // The top strip holding both ship selectors. It is docked directly above the title box.
        var centerContent = new SimpleBox();
        centerContent.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
        centerContent.DockMode = DockMode.Top;
        centerContent.NineSlice.Flags = NineSliceFlags.SideLines;
        centerContent.Height = 71;
        centerContent.Children.BorderPadding = new Borders(65, 10, 10, 10);
        DockedChildren.InsertAbove(TitleBox, centerContent);

        // The two selectors split the strip in half, each pulled 25 px from the centre to leave
        // room for the arrow label.
        _ship1 = new ShipSelector
        {
            PercentileRect = new Rect(0, 0, 50, 100),
            Right = -25,
        };
        centerContent.AddChild(_ship1);
        _ship2 = new ShipSelector
        {
            PercentileRect = new Rect(50, 0, 50, 100),
            Left = 25,
        };
        centerContent.AddChild(_ship2);

        var transferLabel = new Label
        {
            PercentileRect = new Rect(50, 0, 0, 100),
            Left = -25,
            Right = 25,
            Text = "⇄",
        };
        transferLabel.TextRenderer.FontSize = 40;
        centerContent.AddChild(transferLabel);

        // Non-stackable resources get no widget, so they can never be transferred from this
        // window.
        foreach (var resource in GameApp.Rules.Resources)
        {
            if (!resource.IsStackable)
                continue;

            // The fifth argument is the resource's MaxStackSize when that is above 1, otherwise
            // 10.
            var widget = new TransferWidget<ID<ResourceRules>>(
                    resource.ID,
                    resource.PluralNameKey ?? resource.NameKey,
                    resource.Icon,
                    1,
                    resource.MaxStackSize > 1 ? resource.MaxStackSize : 10,
                    null,
                    resource.DescriptionKey)
            {
                ToolTipDisplay = game.Gui.ToolTipLabelLeft,
            };
            AddChild(widget);
            _transferWidgets.Add(widget);
        }

        var bottomContent = new LayoutBox();
        bottomContent.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
        bottomContent.Height = 70;
        bottomContent.DockMode = DockMode.Bottom;
        bottomContent.NineSlice.Flags = NineSliceFlags.HorzLine;
        bottomContent.Children.BorderPadding = new Borders(10);
        DockedChildren.InsertAbove(centerContent, bottomContent);

        // The transfer button, the cancel button and the too-far label share the right edge.
        // OnUpdatingUIState keeps exactly one of the three active: cancel and transfer exclude
        // each other, and the label shows only when both are off.
        _doTransferBtn = new Button(WidgetRules.Instance.GoodButton)
        {
            AnchorRect = AnchorPresets.RightStretch,
            TextProvider = Strings.KeyString("ResourceTransfer/InitiateTransfer"),
            AutoSize =
            {
                AutoWidthMode = AutoSizeMode.Enable,
                WidthPadding = 40,
                Anchor = new Vector2(1, 0),
            },
        };
        _doTransferBtn.Clicked += OnDoTransferClicked;
        bottomContent.AddChild(_doTransferBtn);

        _cancelTransferBtn = new Button(WidgetRules.Instance.BadButton)
        {
            SelfActive = false,
            AnchorRect = AnchorPresets.RightStretch,
            TextProvider = Strings.KeyString("ResourceTransfer/CancelTransfer"),
            AutoSize =
            {
                AutoWidthMode = AutoSizeMode.Enable,
                WidthPadding = 40,
                Anchor = new Vector2(1, 0),
            },
        };
        _cancelTransferBtn.Clicked += OnCancelTransferClicked;
        bottomContent.AddChild(_cancelTransferBtn);

        _tooFarLbl = new Label
        {
            SelfActive = false,
            AnchorRect = AnchorPresets.RightStretch,
            TextProvider = Strings.KeyString("ResourceTransfer/ShipsTooFar"),
            TextRenderer =
            {
                Color = WidgetRules.Instance.BadTextColor,
            },
            AutoSize =
            {
                AutoWidthMode = AutoSizeMode.Enable,
                WidthPadding = 40,
                Anchor = new Vector2(1, 0),
            },
        };
        bottomContent.AddChild(_tooFarLbl);

        _resetBtn = new Button
        {
            AnchorRect = AnchorPresets.LeftStretch,
            TextProvider = Strings.KeyString("ResourceTransfer/Reset"),
            AutoSize =
            {
                AutoWidthMode = AutoSizeMode.Enable,
                WidthPadding = 40,
            },
        };
        _resetBtn.Clicked += OnResetClicked;
        bottomContent.AddChild(_resetBtn);

        Parented += OnParented;
        Unparenting += OnUnparenting;

        // OnUpdatingUIState recomputes all state from the simulation before each input pass while
        // the window is active, so no cached ship state survives between frames.
        this.BeforeInputWhileActive(OnUpdatingUIState);

        WidgetRules.AddDialogTweens(this);
        WidgetRules.AddBlur(this);

        // Runs one update before the defaults are applied so the lists and widgets are filled. The
        // two assignments below then override whatever the ??= in that update picked. A null
        // defaultShip2 leaves the receiver empty until the next update picks the nearest eligible
        // ship.
        OnUpdatingUIState(null, null!);

        _ship1.SelectedShip = defaultShip;
        _ship2.SelectedShip = defaultShip2;
    }

    /// <summary>
    /// If a window already exists for this game it is only raised to the front, and the default
    /// ship arguments are ignored.
    /// </summary>
    public static void OpenWindow(GameRoot game, Ship defaultShip, Ship? defaultShip2 = null)
    {
        if (game == null)
            throw new ArgumentNullException(nameof(game));

        if (s_openWindows.TryGetValue(game, out var window))
        {
            game.Gui.FloatingWindows.Children.RaiseToFront(window);
        }
        else
        {
            window = new ResourceTransferWindow(game, defaultShip, defaultShip2);
            game.Gui.FloatingWindows.AddChild(window);
            // Once the window stops rendering, for example after CloseAny deactivates it, it is
            // removed from FloatingWindows.
            window.SelfRenderingDeactivated += (_, _) => game.Gui.FloatingWindows.Children.Remove(window);

            s_openWindows.Add(game, window);
        }
    }

    public static void CloseAny(GameRoot game)
    {
        if (game == null)
            throw new ArgumentNullException(nameof(game));

        // Only deactivates the window. Removal from the GUI happens through the
        // SelfRenderingDeactivated handler added in OpenWindow.
        if (s_openWindows.TryGetValue(game, out var window))
            window.SelfActive = false;
    }

    /// <summary>
    /// Returns true when two different ships exist, one that can send and one that can receive. The
    /// receive test gets a null selection, so no distance limit applies. Example: with ships A
    /// (valid both ways) and B (receive only), A becomes sender and B receiver, giving true. With A
    /// alone, A cannot also be the receiver, giving false.
    /// </summary>
    public static bool HasValidShips(SimRoot sim)
    {
        if (sim == null)
            throw new ArgumentNullException(nameof(sim));

        Ship? selectSendShip = null, selectReceiveShip = null;
        foreach (var ship in sim.Ships)
        {
            if (selectSendShip == null && ship != selectReceiveShip && IsValidSendShip(ship))
                selectSendShip = ship;
            if (selectReceiveShip == null && ship != selectSendShip && IsValidReceiveShip(ship, null))
                selectReceiveShip = ship;

            if (selectSendShip != null && selectReceiveShip != null)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Per widget, amount is the change still to apply: a positive amount goes from ship1 to ship2,
    /// a negative one from ship2 to ship1. Opposite-direction jobs in progress are cancelled first,
    /// and only the remainder becomes new transfers. Returns false if any widget's amount was not
    /// fully covered. With trade set, ship1-to-ship2 moves are Buy and the reverse are Sell.
    /// </summary>
    public static bool DoMultiResourceTransfer(GameRoot game, Ship ship1, Ship ship2, IEnumerable<TransferWidget<ID<ResourceRules>>> transferWidgets,
        bool trade = false, Ship? perspectiveShip = null)
    {
        if (game == null)
            throw new ArgumentNullException(nameof(game));
        if (ship1 == null)
            throw new ArgumentNullException(nameof(ship1));
        if (ship2 == null)
            throw new ArgumentNullException(nameof(ship2));
        if (transferWidgets == null)
            throw new ArgumentNullException(nameof(transferWidgets));

        // Shared by every widget in this call, so a sink that got scheduled transfers for one
        // resource is not offered again for later resources.
        using (var usedSinks = TempHashSet<IResourceSink>.Alloc())
        {
            var success = true;
            foreach (var widget in transferWidgets)
            {
                var amount = widget.Delta - widget.InProgress;

                if (amount > 0)
                {
                    // Example: Delta 5, InProgress -3 gives amount 8. Up to 3 of the
                    // ship2-to-ship1 transfers are cancelled, and the remaining 5 are scheduled
                    // from ship1 to ship2. If only 2 could be cancelled, 6 would be scheduled.
                    var cancelAmount = Mathx.Min(-Mathx.Min(widget.InProgress, 0), amount);
                    if (cancelAmount > 0)
                        amount -= CancelTransfers(ship2, ship1, widget.ResourceType, cancelAmount);

                    if (amount > 0)
                        amount -= DoTransfer(game, ship1, ship2, widget.ResourceType, amount, usedSinks, trade ? TradeType.Buy : TradeType.None, perspectiveShip);
                }
                else if (amount < 0)
                {
                    // Example: Delta -2, InProgress 4 gives amount -6. Up to 4 of the
                    // ship1-to-ship2 transfers are cancelled, then 2 are scheduled from ship2 to
                    // ship1.
                    var cancelAmount = Mathx.Min(Mathx.Max(widget.InProgress, 0), -amount);
                    if (cancelAmount > 0)
                        amount += CancelTransfers(ship1, ship2, widget.ResourceType, cancelAmount);


                    if (amount < 0)
                        amount += DoTransfer(game, ship2, ship1, widget.ResourceType, -amount, usedSinks, trade ? TradeType.Sell : TradeType.None, perspectiveShip);
                }

                success &= amount == 0;
            }

            return success;
        }
    }

    /// <summary>
    /// Positive InProgress is cancelled as ship1-to-ship2 jobs and negative as ship2-to-ship1 jobs.
    /// Deltas are left unchanged.
    /// </summary>
    public static void CancelMultiResourceTransfer(Ship ship1, Ship ship2, IEnumerable<TransferWidget<ID<ResourceRules>>> transferWidgets)
    {
        if (ship1 == null)
            throw new ArgumentNullException(nameof(ship1));
        if (ship2 == null)
            throw new ArgumentNullException(nameof(ship2));
        if (transferWidgets == null)
            throw new ArgumentNullException(nameof(transferWidgets));

        foreach (var widget in transferWidgets)
        {
            if (widget.InProgress > 0)
                CancelTransfers(ship1, ship2, widget.ResourceType, widget.InProgress);
            else if (widget.InProgress < 0)
                CancelTransfers(ship2, ship1, widget.ResourceType, -widget.InProgress);
        }
    }

    /// <summary>
    /// Senders are sorted by name. Receivers are filtered by distance to the chosen sender and
    /// sorted nearest first, falling back to name order when there is no sender. The ??= keeps an
    /// existing selection and fills an empty one with the first candidate.
    /// </summary>
    void OnUpdatingUIState(object? sender, EventArgs e)
    {
        Ship? ship1;
        using (var ships = TempList<Ship>.Alloc())
        {
            GetEligibleSendShips(ships);
            ships.Sort((s1, s2) => string.Compare(s1.Metadata.PlainShipName, s2.Metadata.PlainShipName, StringComparison.CurrentCulture));
            _ship1.Update(ships);
            _ship1.SelectedShip ??= ships.FirstOrDefault();
            _ship1.SelfInputActive = ships.Count > 0;
            ship1 = _ship1.SelectedShip;

            ships.Clear();
            // Built after the sender is chosen, because both eligibility and sort order depend on
            // it.
            GetEligibleReceiveShips(ships, _ship1.SelectedShip);
            if (ship1 != null)
                ships.Sort((s1, s2) => s1.DetWorldBoundingCircle.DistanceTo(ship1.DetWorldBoundingCircle).CompareTo(s2.DetWorldBoundingCircle.DistanceTo(ship1.DetWorldBoundingCircle)));
            else
                ships.Sort((s1, s2) => string.Compare(s1.Metadata.PlainShipName, s2.Metadata.PlainShipName, StringComparison.CurrentCulture));
            _ship2.Update(ships);
            _ship2.SelectedShip ??= ships.FirstOrDefault();
            _ship2.SelfInputActive = ships.Count > 0;
            var ship2 = _ship2.SelectedShip;

            var ships1And2 = ship1 != null && ship2 != null;
            using var transferredFrom1To2 = TempDictionary<ID<ResourceRules>, int>.Alloc();
            using var transferredFrom2To1 = TempDictionary<ID<ResourceRules>, int>.Alloc();
            // && binds tighter than ||, so the setting alone shows every widget. Otherwise a
            // widget needs both ships selected and a displayed amount above zero on at least one
            // of them.
            foreach (var widget in _transferWidgets)
            {
                widget.SelfActive = Settings.ShowAllResourceTypes || ships1And2
                    && (ship1!.Resources.GetResourceTotal(widget.ResourceType, valueType: MPValueType.Displayed) > 0
                        || ship2!.Resources.GetResourceTotal(widget.ResourceType, valueType: MPValueType.Displayed) > 0);
                if (widget.SelfActive)
                {
                    // Positive Deltas are gathered for ship2's capacity query and negative ones
                    // for ship1's, as plannedDelivery.
                    if (widget.Delta > 0)
                        transferredFrom2To1.Add(widget.ResourceType, widget.Delta);
                    else if (widget.Delta < 0)
                        transferredFrom1To2.Add(widget.ResourceType, -widget.Delta);
                }
            }

            // Locally uncontrollable ships contribute 0 to the two plain totals passed to the
            // widget. Their anticipated total and capacity are still passed.
            var ship1ControllableFromHere = ship1 != null && ship1.Commands.CanExecuteCrewCommandsFromLocalPlayer;
            var ship2ControllableFromHere = ship2 != null && ship2.Commands.CanExecuteCrewCommandsFromLocalPlayer;
            var anyChange = false;
            var hadSendOrRecieveAmounts = false;
            foreach (var widget in _transferWidgets)
            {
                if (widget.SelfActive)
                {
                    widget.SelfInputActive = ships1And2;
                    // A positive value is a manual request from ship1 to ship2, a negative one the
                    // reverse, and 0 when either ship is missing. It is passed as the widget's
                    // last-but-one argument. Each of ship1's figures is raised by it and each of
                    // ship2's lowered by it, except the non-carried figures, which only gain the
                    // part flowing out of that ship.
                    var t1to2 = ships1And2 ? ship1!.Resources.GetRequestedManualTransferTo(widget.ResourceType, ship2!, MPValueType.Displayed) : 0;
                    widget.Update(
                        (ship1?.Resources.GetResourceTotal(widget.ResourceType, includeAnticipatedDeliveries: true, includeAnticipatedPickups: true, valueType: MPValueType.Displayed) ?? 0) + t1to2,
                        (ship1ControllableFromHere ? ship1!.Resources.GetResourceTotal(widget.ResourceType, includeCarried: false, valueType: MPValueType.Displayed) : 0) + Mathx.Max(t1to2, 0),
                        (ship1ControllableFromHere ? ship1!.Resources.GetResourceTotal(widget.ResourceType, valueType: MPValueType.Displayed) : 0) + t1to2,
                        ship1?.Resources.GetCapacityTotal(widget.ResourceType, plannedDelivery: transferredFrom1To2, valueType: MPValueType.Displayed) ?? 0,

                        (ship2?.Resources.GetResourceTotal(widget.ResourceType, includeAnticipatedDeliveries: true, includeAnticipatedPickups: true, valueType: MPValueType.Displayed) ?? 0) - t1to2,
                        (ship2ControllableFromHere ? ship2!.Resources.GetResourceTotal(widget.ResourceType, includeCarried: false, valueType: MPValueType.Displayed) : 0) - Mathx.Min(t1to2, 0),
                        (ship2ControllableFromHere ? ship2!.Resources.GetResourceTotal(widget.ResourceType, valueType: MPValueType.Displayed) : 0) - t1to2,
                        ship2?.Resources.GetCapacityTotal(widget.ResourceType, plannedDelivery: transferredFrom2To1, valueType: MPValueType.Displayed) ?? 0,

                        t1to2, int.MaxValue);

                    // anyChange means at least one visible widget has an unapplied edit.
                    // hadSendOrRecieveAmounts means some visible resource has a transfer in
                    // progress.
                    anyChange |= widget.Delta != widget.InProgress;
                    hadSendOrRecieveAmounts |= widget.InProgress != 0;
                }
            }

            // Cancel is offered only while transfers run and nothing has been edited. Any edit
            // switches back to the transfer button.
            _cancelTransferBtn.SelfActive = hadSendOrRecieveAmounts && !anyChange;

            // Missing ships count as close enough, so the transfer button stays visible but
            // disabled. Example: two ships further apart than LoseHomeShipWarningDistance with
            // nothing in progress hide both buttons and show the too-far label.
            var canTransferIfChanged = !ships1And2
                || ship1!.DetWorldBoundingCircle.DistanceTo(ship2!.DetWorldBoundingCircle) <= GameApp.Rules.Crew.LoseHomeShipWarningDistance;
            _doTransferBtn.SelfActive = !_cancelTransferBtn.SelfActive && canTransferIfChanged;
            _doTransferBtn.SelfInputActive = anyChange && ships1And2;
            _tooFarLbl.SelfActive = !_doTransferBtn.SelfActive && !_cancelTransferBtn.SelfActive;

            _resetBtn.SelfInputActive = anyChange;
        }
    }

    void GetEligibleSendShips(ICollection<Ship> ships)
    {
        foreach (var ship in Sim.Ships)
        {
            if (IsValidSendShip(ship))
                ships.Add(ship);
        }
    }

    void GetEligibleReceiveShips(ICollection<Ship> ships, Ship? selected)
    {
        foreach (var ship in Sim.Ships)
        {
            if (ship != selected && IsValidReceiveShip(ship, selected))
                ships.Add(ship);
        }
    }

    /// <summary>
    /// A sender must take crew commands from the local player, be in the local player's sight, and
    /// have capacity for at least one stackable resource.
    /// </summary>
    static bool IsValidSendShip(Ship ship)
    {
        if (!ship.Commands.CanExecuteCrewCommandsFromLocalPlayer || !ship.IsWithinSightOfLocalPlayer)
            return false;

        foreach (var resource in GameApp.Rules.Resources)
        {
            if (resource.IsStackable && ship.Resources.GetCapacityTotal(resource.ID) > 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Operator precedence makes the second test (not controllable and not allied) or not in sight.
    /// So a receiver must be in sight and either controllable or allied. The distance check against
    /// the selected sender runs first and is skipped when there is none.
    /// </summary>
    static bool IsValidReceiveShip(Ship ship, Ship? selected)
    {
        if (selected != null && ship.DetWorldBoundingCircle.DistanceTo(selected.DetWorldBoundingCircle) > GameApp.Rules.Crew.LoseHomeShipWarningDistance)
            return false;

        if (!ship.Commands.CanExecuteCrewCommandsFromLocalPlayer && !ship.IsAlliesWithLocalPlayer || !ship.IsWithinSightOfLocalPlayer)
            return false;

        foreach (var resource in GameApp.Rules.Resources)
        {
            if (resource.IsStackable && ship.Resources.GetCapacityTotal(resource.ID) > 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Dropping the table entry lets the next OpenWindow call build a new window instead of raising
    /// this one.
    /// </summary>
    void OnUnparenting(object? sender, ParentEventArgs e)
    {
        BoundsProvider = null;
        s_openWindows.Remove(Game);
    }

    void OnDoTransferClicked(object? sender, EventArgs e)
    {
        if (_ship1.SelectedShip == null || _ship2.SelectedShip == null)
            return;

        if (DoMultiResourceTransfer(Game, _ship1.SelectedShip, _ship2.SelectedShip, _transferWidgets))
            App.Audio.Play(Rules.PutDownResourcesSound, AudioGroups.Interface);
        else
        {
            App.Audio.Play(GameApp.Rules.Game.GameGui.ErrorSound, AudioGroups.Interface);
            OneButtonDialog.Show(Strings.GetText("ResourceTransfer/Failure"));
        }

        // Deltas are reset whether or not the transfer fully succeeded, so unmet amounts are not
        // kept as pending edits.
        OnResetClicked(null, null!);
    }

    void OnCancelTransferClicked(object? sender, EventArgs e)
    {
        if (_ship1.SelectedShip != null && _ship2.SelectedShip != null)
            CancelMultiResourceTransfer(_ship1.SelectedShip, _ship2.SelectedShip, _transferWidgets);
    }

    /// <summary>
    /// Greedily pairs sources and sinks and returns how many units were scheduled, which may be
    /// less than amount. Sources are ordered by ascending SortPriority, then the tuple's float.
    /// Sinks are ordered by descending GetSortPriority, then the float.
    /// </summary>
    static int DoTransfer(GameRoot game, Ship fromShip, Ship toShip, ID<ResourceRules> resourceType, int amount,
        HashSet<IResourceSink> usedSinks, TradeType tradeType, Ship? perspectiveShip)
    {
        var origAmount = amount;
        using var sources = TempList<(IResourceSource, int, float)>.Alloc();
        fromShip.Resources.SearchAllAvailableResourceSources(toShip, resourceType, MPValueType.Displayed, sources, perspectiveShip);
        sources.Sort(static (s1, s2) =>
        {
            var sortPrioChange = s1.Item1.SortPriority.CompareTo(s2.Item1.SortPriority);
            if (sortPrioChange != 0)
                return sortPrioChange;
            return s1.Item3.CompareTo(s2.Item3);
        });

        using var sinks = TempList<(IResourceSink, int, float)>.Alloc();
        toShip.Resources.SearchAllAvailableResourceSinks(fromShip, resourceType, MPValueType.Displayed, sinks, perspectiveShip);
        sinks.Sort(static (s1, s2) =>
        {
            var sortPrioChange = s2.Item1.GetSortPriority(true, MPValueType.Displayed).CompareTo(s1.Item1.GetSortPriority(true, MPValueType.Displayed));
            if (sortPrioChange != 0)
                return sortPrioChange;
            return s1.Item3.CompareTo(s2.Item3);
        });

        using var scheduled = TempDictionary<IResourceSink, int>.Alloc();
        // Example: 10 needed, source A holds 6, and sinks X and Y can take 4 and 8. This moves A
        // to X 4 and A to Y 2. For a next source B holding 5, X has 0 left after scheduling, so B
        // sends 4 to Y.
        for (var i = 0; i < sources.Count && amount > 0; i++)
        {
            var (source, sourceAmount, _) = sources[i];
            while (sourceAmount > 0 && amount > 0)
            {
                var (sink, sinkAmount) = GetNextTransferSink(source);
                if (sink == null)
                    break;


                // The predicted price is sent with the input. Buy uses the source ship's player
                // index and Sell the sink ship's.
                int predictedSinkPricePerItem = tradeType switch
                {
                    TradeType.Buy => game.Sim.Mode.GetResourceBuyCost(resourceType, source.Ship?.Metadata.PlayerIndex),
                    TradeType.Sell => game.Sim.Mode.GetResourceSellRefund(resourceType, sink.Ship?.Metadata.PlayerIndex),
                    _ => 0,
                };

                var actualAmount = Mathx.Min(amount, Mathx.Min(sourceAmount, sinkAmount));
                // The job ID is allocated from whichever ship's Jobs GetJobOwner returns for this
                // pair.
                var jobID = MPMoveResourcesInput.GetJobOwner(source, sink, game.LocalPlayerIndex)
                    .Jobs.AllocLocalJobID();
                game.NetManager.EnqueueInput(new MPMoveResourcesInput(source, sink, actualAmount, jobID,
                    false, tradeType, predictedSinkPricePerItem));
                amount -= actualAmount;
                sourceAmount -= actualAmount;

                // Tracks per-sink totals within this call so GetNextTransferSink subtracts what is
                // already scheduled, and so the sinks can be added to usedSinks afterwards.
                scheduled.TryGetValue(sink, out var totalScheduled);
                scheduled[sink] = totalScheduled + actualAmount;
            }
        }

        // Sinks join usedSinks only after the loop, so within one call a sink can still receive
        // from several sources.
        foreach (var sink in scheduled.Keys)
            usedSinks.Add(sink);

        return origAmount - amount;

        (IResourceSink? sink, int amount) GetNextTransferSink(IResourceSource source)
        {
            // Returns the first sink in sorted order that was not used by an earlier resource,
            // still has room after this call's scheduled amounts, and is reachable from source. A
            // null sink makes the caller move to the next source.
            for (var i = 0; i < sinks.Count; i++)
            {
                var (sink, sinkAmount, _) = sinks[i];
                if (usedSinks.Contains(sink))
                    continue;

                scheduled.TryGetValue(sink, out var schedAmount);
                sinkAmount -= schedAmount;
                if (sinkAmount > 0 && source.IsSinkReachable(sink, true, true))
                    return (sink, sinkAmount);
            }
            return (null!, 0);
        }
    }

    /// <summary>
    /// Cancels up to amount units of fromShip-to-toShip jobs for this resource and returns how many
    /// were cancelled. Jobs are gathered from whichever of the two ships accepts local crew
    /// commands.
    /// </summary>
    static int CancelTransfers(Ship fromShip, Ship toShip, ID<ResourceRules> resourceType, int amount)
    {
        var origAmount = amount;
        using var jobs = TempList<ResourceTransferJob>.Alloc();
        if (fromShip.Commands.CanExecuteCrewCommandsFromLocalPlayer)
            jobs.AddRange(fromShip.Resources.GetTransferJobs(false, true).Where(job => job.ResourceType == resourceType && job.Source?.Ship == fromShip && job.Sink.Ship == toShip));
        if (toShip.Commands.CanExecuteCrewCommandsFromLocalPlayer)
            jobs.AddRange(toShip.Resources.GetTransferJobs(false, true).Where(job => job.ResourceType == resourceType && job.Source?.Ship == fromShip && job.Sink.Ship == toShip));

        // With fewer units in hand first, the first pass cancels from the jobs that have picked up
        // the least.
        jobs.Sort((j1, j2) => j1.ResourcesInHand.CompareTo(j2.ResourcesInHand));

        using var toCancel = TempDictionary<ResourceTransferJob, int>.Alloc();
        // The first pass cancels only the not-yet-collected part of each job. Example: amount 5,
        // job J1 requests 4 with 0 in hand, and J2 requests 6 with 3 in hand. J1 loses 4 and J2
        // loses 1.
        for (var i = 0; amount > 0 && i < jobs.Count; i++)
        {
            var job = jobs[i];
            var jobDeficit = Mathx.Max(job.ResourcesRequested.Displayed - job.ResourcesInHand, 0);
            var cancelAmount = Mathx.Min(amount, jobDeficit);
            toCancel.AddCount(job, cancelAmount);
            amount -= cancelAmount;
        }

        // Only reached when the uncollected parts did not cover amount. It then cancels resources
        // already in hand, in the same job order.
        for (var i = 0; amount > 0 && i < jobs.Count; i++)
        {
            var job = jobs[i];
            var cancelAmount = Mathx.Min(amount, job.ResourcesInHand);
            toCancel.AddCount(job, cancelAmount);
            amount -= cancelAmount;
        }

        foreach (var (job, cancelAmount) in toCancel)
            fromShip.Game.NetManager.EnqueueInput(new MPCancelMoveResourcesInput(job, cancelAmount));

        return origAmount - amount;
    }

    /// <summary>
    /// Setting each Delta to InProgress clears anyChange on the next update, which disables Reset
    /// and the transfer button.
    /// </summary>
    void OnResetClicked(object? sender, EventArgs e)
    {
        foreach (var widget in _transferWidgets)
            widget.Delta = widget.InProgress;
    }
}
