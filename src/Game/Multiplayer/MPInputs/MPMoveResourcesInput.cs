/*
 * Requests a manual transfer of resources from a source to a sink, either as a plain move or as a
 * buy or sell at an agreed price per unit. ExecuteLocalImmediate creates a local, unconfirmed job
 * at once and keeps it in _localJob. Execute first resets that job's requested amount to its
 * confirmed value. It then runs a chain of checks (existence, distance, rights for each trade
 * type, resource type, tile kinds, available amount and capacity, price and money) and returns at
 * the first failure. If every check passes it creates a confirmed job, with the amount clamped, on
 * the ship chosen by GetJobOwner.
 */
using System;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Resources;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "MoveResources")]
class MPMoveResourcesInput : MPInput
{
    /// <summary>
    /// Not serialized, so _localJob is set only on the instance that ran ExecuteLocalImmediate and
    /// stays null on every deserialized copy.
    /// </summary>
    private ResourceTransferJob _localJob;
    
    [Serialize]
    public IResourceSource Source { get; private set; }
    
    [Serialize]
    public IResourceSink Sink { get; private set; }
    
    [Serialize]
    public int Amount { get; private set; }
    
    [Serialize]
    public bool Sticky { get; private set; }
    
    [Serialize]
    public TradeType TradeType { get; private set; }
    
    [Serialize]
    public int PricePerResource { get; private set; }
    
    /// <summary>
    /// The same ManualID is passed to both the local and the confirmed ManualResourceTransfer call.
    /// </summary>
    [Serialize]
    public CommandID ManualID { get; private set; }

    public MPMoveResourcesInput(IResourceSource source, IResourceSink sink, int amount, CommandID manualID, 
                                bool sticky = false, TradeType tradeType = TradeType.None, int pricePerResource = 0)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));
        if (sink == null)
            throw new ArgumentNullException(nameof(sink));
        // Zero and negative amounts are rejected here, so a serialized input starts with a
        // positive request.
        if (amount <= 0)
            throw new ArgumentOutOfRangeException(nameof(amount));
        
        Source = source;
        Sink = sink;
        Amount = amount;
        Sticky = sticky;
        TradeType = tradeType;
        PricePerResource = pricePerResource;
        ManualID = manualID;
    }

    public override void ExecuteLocalImmediate(GameRoot game)
    {
        // Locally the job goes to the sink ship if the local player commands it, else to the
        // source ship if there is one. Execute uses the same rule via GetJobOwner with the sender's index.
        var jobOwner = Sink.Ship.Commands.IsCommandableByLocalPlayer || Source.Ship == null ? Sink.Ship : Source.Ship;
        
        _localJob = jobOwner.Resources.ManualResourceTransfer(Source, Sink, Amount, Sticky, TradeType, PricePerResource, autoCancel: false, confirmed: false, manualID: ManualID);
        _localJob.PlayerTimeIssued = App.Clock.Time;
    }

    public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
    {
        if (_localJob != null)
        {
            // This runs before any check, so the request made locally is collapsed to its
            // confirmed value even when the input is then rejected below.
            _localJob.ResourcesRequested = new(_localJob.ResourcesRequested.Confirmed);
        }
        
        if (Source == null || !Source.HasResources || Sink?.Ship == null
                           || !Sink.Ship.ExistsInSim(game.Sim))
        {
            return;
        }

        if (Source.Ship != null)
        {
            if (!Source.Ship.ExistsInSim(game.Sim))
            {
                return;
            }

            // When the source has no ship this distance check is skipped. Otherwise the two
            // bounding circles must be no farther apart than LoseHomeShipWarningDistance.
            var sourceCircle = Source.Ship.DetWorldBoundingCircle;
            var sinkCircle = Sink.Ship.DetWorldBoundingCircle;
            
            if (sourceCircle.DistanceTo(ref sinkCircle) > GameApp.Rules.Crew.LoseHomeShipWarningDistance)
            {
                return;
            }
        }
        
        switch (TradeType)
        {
            case TradeType.None:
                // Since && binds tighter than ||, the move is rejected when the sender can neither
                // command the sink's crew nor is allied with it, or when a source ship exists
                // whose crew the sender cannot command.
                if (!Sink.Ship.Commands.CanExecuteCrewCommandsFrom(playerIndex) && !Sink.Ship.IsAlliesWith(playerIndex)
                    || Source.Ship != null && !Source.Ship.Commands.CanExecuteCrewCommandsFrom(playerIndex))
                {
                    return;
                }
                break;
            case TradeType.Buy:
                // For a buy, the sender must command the sink's crew, the source must be a ship,
                // and the mode must allow trade with the sink ship passed first.
                if (!Sink.Ship.Commands.CanExecuteCrewCommandsFrom(playerIndex)
                    || Source.Ship == null || !game.Sim.Mode.AllowResourceTrade(Sink.Ship, Source.Ship))
                {
                    return;
                }
                break;
            case TradeType.Sell:
                // For a sell the roles swap: the sender must command the source ship's crew, and
                // the source ship is passed first to AllowResourceTrade.
                if (Source.Ship == null || !Source.Ship.Commands.CanExecuteCrewCommandsFrom(playerIndex)
                    || !game.Sim.Mode.AllowResourceTrade(Source.Ship, Sink.Ship))
                {
                    return;
                }
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        var sinkResourceType = Sink.GetManualReceivableResourceType(MPValueType.Confirmed);
        
        // The default type means the sink accepts any type. Otherwise the types must match.
        if (sinkResourceType != default(ID<ResourceRules>) && sinkResourceType != Source.ResourceType)
        {
            return;
        }

        // The same classifier checks both ends; the flag lets airlocks pass only as sinks and
        // nuggets only as sources.
        if (!SourceIsValid(Source, false) || !SourceIsValid(Sink, true))
        {
            return;
        }

        var amount = Amount;
        // Both clamps subtract transfers already planned. Example: Amount 50, source holds 30 with
        // 10 anticipated for pickup, giving 20; sink has 15 capacity left with 5 anticipated for
        // delivery, giving 10, so 10 is moved.
        amount = Mathx.Min(amount, Source.Resources - Sink.Ship.Resources.GetAnticipatedPickUp(Source, MPValueType.Confirmed));
        amount = Mathx.Min(amount, Sink.GetRemainingCapacity(Source.ResourceType, false) - Sink.Ship.Resources.GetAnticipatedDelivery(Sink, MPValueType.Confirmed));

        // If the source is drained or the sink is full once the planned transfers are counted, no
        // job is created.
        if (amount <= 0)
        {
            return;
        }

        switch (TradeType)
        {
            case TradeType.Buy:
                // The price the sender saw must equal the mode's current price; if it changed
                // before Execute ran, the trade is dropped and not repriced.
                var cost = game.Sim.Mode.GetResourceBuyCost(Source.ResourceType, Source.Ship?.Metadata.PlayerIndex);
                if (cost != PricePerResource)
                {
                    return;
                }
                var totalCost = cost * Amount;
                // A total of zero or less skips the money check entirely.
                if (totalCost > 0 && totalCost > game.GetPlayerState(playerIndex).Money)
                {
                    return;
                }
                break;
            case TradeType.Sell:
                var refund = game.Sim.Mode.GetResourceSellRefund(Source.ResourceType, Sink.Ship?.Metadata.PlayerIndex);
                if (refund != PricePerResource)
                {
                    return;
                }
                break;
        }

        // For a sink that takes one type only, its other manual jobs of a different resource type
        // get a zero request, and jobs of the same type are reset to their confirmed request.
        if (!Sink.AllowMultipleReceivedTypes)
        {
            foreach (var sinkJob in ResourceTransferJob.GetTransferJobsFor(Sink, MPValueType.Displayed))
            {
                if (sinkJob.IsManual)
                {
                    if (sinkJob.ResourceType != Source.ResourceType)
                    {
                        sinkJob.ResourcesRequested = new(0, sinkJob.ResourcesRequested.Confirmed);
                    }
                    else
                    {
                        sinkJob.ResourcesRequested = new(sinkJob.ResourcesRequested.Confirmed);
                    }
                }
            }
        }

        // Uses the sender's index here, where ExecuteLocalImmediate uses the local player's
        // commandability, so both sides pick the same ship when the sender is local.
        var jobOwner = GetJobOwner(Source, Sink, playerIndex);
        
        jobOwner.Resources.ManualResourceTransfer(Source, Sink, amount, Sticky, TradeType, PricePerResource, autoCancel: false, confirmed: true, manualID: ManualID);
        
        return;

        // Accepts grid resource tiles of either grid kind, storages whose rules have a UITileRect,
        // airlocks only on the sink side and nuggets only on the source side; any other object
        // fails.
        static bool SourceIsValid(object tile, bool sink)
            => tile switch
               {
                   TypedResourceGrid.ResourceTile or FlexResourceGrid.ResourceTile => true,
                   BaseResourceStorage { Rules.UITileRect: not null } => true,
                   Airlock when sink => true,
                   Nugget when !sink => true,
                   _ => false
               };
    }

    /// <summary>
    /// The job goes to the sink ship when the player can command it or when the source has no ship;
    /// otherwise it goes to the source ship.
    /// </summary>
    public static Ship GetJobOwner(IResourceSource source, IResourceSink sink, int playerIndex)
    {
        return sink.Ship.Commands.IsCommandableBy(playerIndex) || source.Ship == null ? sink.Ship : source.Ship;
    }
}
