/*
 * Collects a batch of resource edits for one ship as from/to records: tile resource types,
 * consumption and supply toggles, and supplier-to-target links. The recording methods add a change
 * only when it differs from the current state. CanApply checks each From value against the ship's
 * saved metadata, then checks it against the displayed state through CanApplyOptimistic. Apply
 * writes the To values into the live components and the metadata, then calls ApplyOptimistic to
 * update the displayed values. Instances are pooled and reference-counted: get one from Alloc or
 * ReadFrom, and Destroy empties it and returns it to the pool.
 */
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Resources;
using Halfling;
using Halfling.Collections;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Garvetix.Ships.Resources;

[ReflectiveSerialization(Explicit = true)]
class ResourcesUpdateInfo : ReferenceCounted, ICloneable<ResourcesUpdateInfo>, ICloneable {

    /// <summary>
    /// Serialized under the name Ship, so ReadFrom restores the ship association from data rather
    /// than through Alloc.
    /// </summary>
    [Serialize(Alias="Ship")]
    Ship? p_ship;
    /// <summary>
    /// Throws instead of returning null. The check, apply, clone and supplier-link methods all read
    /// the ship through this property, so they throw on an instance with no ship, such as one
    /// emptied by Destroy.
    /// </summary>
    public Ship Ship => p_ship ?? throw new InvalidOperationException(nameof(ResourcesUpdateInfo) + " isn't associated with a ship.");
    /// <summary>
    /// Lets callers test for a ship before reading Ship. The attribute tells nullable analysis that
    /// p_ship is set whenever this returns true.
    /// </summary>
    [MemberNotNullWhen(true, nameof(p_ship))] public bool HasShip => p_ship is not null;
    /// <summary>
    /// True if any of the five collections has an entry, whether that entry adds, removes or clears
    /// something.
    /// </summary>
    public bool HasModifications =>
        TileTypeChanges.Count > 0 ||
        ConsumptionToggleChanges.Count > 0 ||
        SupplyToggleChanges.Count > 0 ||
        SupplierTargetAdds.Count > 0 ||
        SupplierTargetRemoves.Count > 0;
    /// <summary>Whether the update info makes any additions to the data that makes resource simulation work.</summary>
    /// <remarks>ResourcesUpdateInfos that aren't additive might contain deletions or other data that shouldn't be
    /// applied to loaded, saved ships that might have resource networks from other versions of the ship.</remarks>
    public bool IsAdditive =>
        TileTypeChanges.Any(ttc => ttc.ToResourceType.HasValue) ||
        ConsumptionToggleChanges.Count > 0 ||
        SupplyToggleChanges.Count > 0 ||
        SupplierTargetAdds.Count > 0;

    /// <summary>
    /// Kept in recording order and compared in order by MatchesUpdates. Nothing prevents the same
    /// cell from appearing more than once.
    /// </summary>
    [Serialize]
    public readonly List<ResourceTileTypeChange> TileTypeChanges = new();
    [Serialize]
    public readonly List<ResourceToggleChange> ConsumptionToggleChanges = new();
    [Serialize]
    public readonly List<ResourceToggleChange> SupplyToggleChanges = new();
    /// <summary>
    /// These are sets, so recording the same supplier and target pair twice keeps a single entry,
    /// and MatchesUpdates ignores their order.
    /// </summary>
    [Serialize]
    public readonly HashSet<SupplierTargetChange> SupplierTargetAdds = new();
    [Serialize]
    public readonly HashSet<SupplierTargetChange> SupplierTargetRemoves = new();

    /// <summary>
    /// Sets up the pool once for the type. New instances come from the private constructor, and
    /// every allocation, whether new or reused, starts with a reference count of one.
    /// </summary>
    static ResourcesUpdateInfo() {
        ObjectPool<ResourcesUpdateInfo>.Allocator = () => new();
        ObjectPool<ResourcesUpdateInfo>.Initializer = (ref ResourcesUpdateInfo rui) =>
            rui._refCount = 1;
    }
    /// <summary>
    /// Private, so instances only come from the pool, through Alloc, ReadFrom, Clone or Reverse.
    /// </summary>
    private ResourcesUpdateInfo() { }

    /// <summary>Whether a given update info has the same set of updates as this one. Other doesn't have to be the same
    /// object.</summary>
    public bool MatchesUpdates(ResourcesUpdateInfo other) {
        // Both Ship reads below throw if either side has no ship. The lists must match entry for
        // entry in the same order, while the sets only need the same members.
        if (other is null) throw new ArgumentNullException(nameof(other));
        return Ship == other.Ship &&
            TileTypeChanges.SequenceEqual(other.TileTypeChanges) &&
            ConsumptionToggleChanges.SequenceEqual(other.ConsumptionToggleChanges) &&
            SupplyToggleChanges.SequenceEqual(other.SupplyToggleChanges) &&
            SupplierTargetAdds.SetEquals(other.SupplierTargetAdds) &&
            SupplierTargetRemoves.SetEquals(other.SupplierTargetRemoves);
    }
    object ICloneable.Clone() => Clone();
    /// <summary>
    /// Allocates a separate pooled instance for the same ship and copies the entries. Later edits
    /// to either instance's collections therefore leave the other's collections unchanged.
    /// </summary>
    public ResourcesUpdateInfo Clone() {
        ResourcesUpdateInfo clone = Alloc(Ship);
        clone.TileTypeChanges.AddRange(TileTypeChanges);
        clone.ConsumptionToggleChanges.AddRange(ConsumptionToggleChanges);
        clone.SupplyToggleChanges.AddRange(SupplyToggleChanges);
        clone.SupplierTargetAdds.AddRange(SupplierTargetAdds);
        clone.SupplierTargetRemoves.AddRange(SupplierTargetRemoves);
        return clone;
    }
    /// <summary>
    /// Empties the change collections but keeps the ship, so the instance can be refilled. Destroy
    /// also calls this before pooling.
    /// </summary>
    public void Clear() {
        TileTypeChanges.Clear();
        ConsumptionToggleChanges.Clear();
        SupplyToggleChanges.Clear();
        SupplierTargetAdds.Clear();
        SupplierTargetRemoves.Clear();
    }

    /// <summary>
    /// Builds the undo batch. Each tile and toggle change has its From and To swapped, and links
    /// added here become removals there, and the reverse. Example: a tile change (cell, X, Y) plus
    /// an added link becomes (cell, Y, X) plus a removal of that link.
    /// </summary>
    public ResourcesUpdateInfo Reverse() {
        ResourcesUpdateInfo reverse = Alloc(Ship);
        foreach (ResourceTileTypeChange change in TileTypeChanges) {
            reverse.TileTypeChanges.Add(change.Reverse());
        }
        foreach (ResourceToggleChange change in ConsumptionToggleChanges) {
            reverse.ConsumptionToggleChanges.Add(change.Reverse());
        }
        foreach (ResourceToggleChange change in SupplyToggleChanges) {
            reverse.SupplyToggleChanges.Add(change.Reverse());
        }
        foreach (var change in SupplierTargetAdds) {
            reverse.SupplierTargetRemoves.Add(change);
        }
        foreach (var change in SupplierTargetRemoves) {
            reverse.SupplierTargetAdds.Add(change);
        }
        return reverse;
    }

    /// <summary>Returns true if the "From" state for all properties and changes matches the ship's current state. Meant
    /// for seeing if an update can be applied to a ship.</summary>
    public bool CanApply() {
        foreach (ResourceTileTypeChange change in TileTypeChanges) {
            // The saved metadata stores a type only for cells that have one, so a missing entry
            // must match a null From. A change from X on a cell with no entry fails.
            if (Ship.Metadata.FlexResourceGridTypes.TryGetValue(change.ShipCell, out var type_id)) {
                if (type_id != change.FromResourceType) return false;
            }
            else if (change.FromResourceType.HasValue) {
                return false;
            }
        }
        foreach (ResourceToggleChange change in ConsumptionToggleChanges) {
            // A toggle with no saved entry counts as enabled, so a change whose From is false
            // fails on a part that was never toggled.
            if (!Ship.Metadata.ResourceConsumptionToggles.TryGetValue((new PartSaveData(change.Part), change.ComponentID), out bool current_state)) {
                current_state = true;
            }
            if (current_state != change.FromToggle) return false;
        }
        foreach (ResourceToggleChange change in SupplyToggleChanges) {
            if (!Ship.Metadata.ResourceSupplyToggles.TryGetValue((new PartSaveData(change.Part), change.ComponentID), out bool current_state)) {
                current_state = true;
            }
            if (current_state != change.FromToggle) return false;
        }
        // An add is valid only if the link isn't saved yet, and a remove only if it is.
        foreach (var change in SupplierTargetAdds) {
            if (Ship.Metadata.ResourceSupplierTargets.Contains(new PartSaveData(change.SupplierPart), new PartSaveData(change.TargetPart))) {
                return false;
            }
        }
        foreach (var change in SupplierTargetRemoves) {
            if (!Ship.Metadata.ResourceSupplierTargets.Contains(new PartSaveData(change.SupplierPart), new PartSaveData(change.TargetPart))) {
                return false;
            }
        }
        // Passing the saved-state checks still requires the displayed state to match.
        return CanApplyOptimistic();
    }
    /// <summary>Returns true if the "From" state for all properties and changes matches the ship's <b>displayed</b> state.
    /// This allows checking things that will happen soon after this change was confirmed.</summary>
    public bool CanApplyOptimistic() {
        // Cells with no part, grids with no tile on the cell, and parts or components that can't
        // be found are skipped. These checks therefore fail only on an actual mismatch.
        foreach (ResourceTileTypeChange change in TileTypeChanges) {
            Part? part = Ship.Parts[change.ShipCell, PartRectType.Normal];
            if (part is not null) {
                foreach (FlexResourceGrid grid in FlexResourceGrid.GetAllOnPart(part)) {
                    var tile = grid.GetShipCellTile(change.ShipCell);
                    if (tile is not null) {
                        if (tile.PreferredResourceType.Displayed != change.FromResourceType) return false;
                    }
                }
            }
        }
        foreach (ResourceToggleChange change in ConsumptionToggleChanges) {
            var part_info = change.Part;
            Part? part = part_info.GetPart(Ship, false);
            if (part is not null && part.TryGetComponent(change.ComponentID, out ResourceConsumer? consumer)) {
                if (consumer.IsConsumptionEnabled.Displayed != change.FromToggle) return false;
            }
        }
        foreach (ResourceToggleChange change in SupplyToggleChanges) {
            var part_info = change.Part;
            Part? part = part_info.GetPart(Ship, false);
            if (part is not null && part.TryGetComponent(change.ComponentID, out BaseResourceStorage? storage)) {
                if (storage.IsSupplyEnabled.Displayed != change.FromToggle) return false;
            }
        }
        return true;
    }

    /// <summary>Apply the updates in this ResourcesUpdateInfo to its Ship's resource grid and metadata.</summary>
    public void Apply() {
        foreach (ResourceTileTypeChange change in TileTypeChanges) {
            Part? part = Ship.Parts[change.ShipCell, PartRectType.Normal];
            if (part is not null) {
                foreach (FlexResourceGrid grid in FlexResourceGrid.GetAllOnPart(part)) {
                    var tile = grid.GetShipCellTile(change.ShipCell);
                    if (tile is not null) {
                        // Built from the new type alone, unlike ApplyOptimistic, which keeps the
                        // tile's earlier Confirmed value.
                        tile.PreferredResourceType = new(change.ToResourceType);
                    }
                }
            }
            Ship.Metadata.SetFlexResourceGridType(change.ShipCell, change.ToResourceType);
        }
        foreach (ResourceToggleChange change in ConsumptionToggleChanges) {
            var part_info = change.Part;
            Part? part = part_info.GetPart(Ship, false);
            if (part is not null && part.TryGetComponent(change.ComponentID, out ResourceConsumer? consumer)) {
                // The component's flag changes only when its rules allow the toggle, but the
                // metadata entry below is written regardless.
                if (consumer.Rules.HasConsumptionToggle) {
                    consumer.IsConsumptionEnabled = new(change.ToToggle);
                }
            }
            Ship.Metadata.ResourceConsumptionToggles[(new PartSaveData(change.Part), change.ComponentID)] = change.ToToggle;
        }
        foreach (ResourceToggleChange change in SupplyToggleChanges) {
            var part_info = change.Part;
            Part? part = part_info.GetPart(Ship, false);
            if (part is not null && part.TryGetComponent(change.ComponentID, out BaseResourceStorage? storage)) {
                if (storage.Rules.HasSupplyToggle) {
                    storage.IsSupplyEnabled = new(change.ToToggle);
                }
            }
            Ship.Metadata.ResourceSupplyToggles[(new PartSaveData(change.Part), change.ComponentID)] = change.ToToggle;
        }
        foreach (var change in SupplierTargetAdds) {
            var supplier_info = change.SupplierPart;
            Part? supplier = supplier_info.GetPart(Ship, false);
            var target_info = change.TargetPart;
            Part? target = target_info.GetPart(Ship, false);
            // Links are made only for consumers on the target whose type the target accepts and
            // the supplier can serve. Consumers already targeting the supplier are skipped, so
            // applying again creates no duplicate links.
            if (supplier is not null && target is not null && supplier.Rules.CanBeResourceSupplierOf(target.Rules)) {
                foreach (var consumer_type_id in target.Rules.CanBeResourceSupplierTargetForTypes) {
                    if (supplier.Rules.CanBeResourceSupplierForType(consumer_type_id)) {
                        foreach (var consumer in BaseResourceConsumer.GetAllOfTypeOnPart(consumer_type_id, target)) {
                            if (!consumer.IsTargetingSupplier(supplier)) {
                                consumer.AddSupplierTarget(supplier);
                            }
                        }
                    }
                }
            }
            // Recorded in the metadata even if either part couldn't be found or the rules reject
            // the pair.
            Ship.Metadata.ResourceSupplierTargets.Add(new PartSaveData(supplier_info), new PartSaveData(target_info));
        }
        foreach (var change in SupplierTargetRemoves) {
            var supplier_info = change.SupplierPart;
            Part? supplier = supplier_info.GetPart(Ship, false);
            var target_info = change.TargetPart;
            Part? target = target_info.GetPart(Ship, false);
            // Mirrors the add path, unlinking each matching consumer that currently targets the
            // supplier.
            if (supplier is not null && target is not null && supplier.Rules.CanBeResourceSupplierOf(target.Rules)) {
                foreach (var consumer_type_id in target.Rules.CanBeResourceSupplierTargetForTypes) {
                    if (supplier.Rules.CanBeResourceSupplierForType(consumer_type_id)) {
                        foreach (var consumer in BaseResourceConsumer.GetAllOfTypeOnPart(consumer_type_id, target)) {
                            if (consumer.IsTargetingSupplier(supplier)) {
                                consumer.RemoveSupplierTarget(supplier);
                            }
                        }
                    }
                }
            }
            // Removed from the metadata whether or not the parts could be resolved.
            Ship.Metadata.ResourceSupplierTargets.Remove(new PartSaveData(supplier_info), new PartSaveData(target_info));
        }
        // Runs last, after the live values above are set, so the displayed values also show the To
        // side.
        ApplyOptimistic();
    }
    /// <summary>Set the displayed state of this update info's ship's resource grid to the updated values, keeping the
    /// confirmed multiplayer state.</summary>
    public void ApplyOptimistic() {
        foreach (ResourceTileTypeChange change in TileTypeChanges) {
            Part? part = Ship.Parts[change.ShipCell, PartRectType.Normal];
            if (part is not null) {
                foreach (FlexResourceGrid grid in FlexResourceGrid.GetAllOnPart(part)) {
                    var tile = grid.GetShipCellTile(change.ShipCell);
                    if (tile is not null) {
                        tile.PreferredResourceType = new(change.ToResourceType, tile.PreferredResourceType.Confirmed);
                    }
                }
            }
        }
        foreach (ResourceToggleChange change in ConsumptionToggleChanges) {
            var part_info = change.Part;
            Part? part = part_info.GetPart(Ship, false);
            if (part is not null && part.TryGetComponent(change.ComponentID, out ResourceConsumer? consumer)) {
                consumer.IsConsumptionEnabled = new(change.ToToggle, consumer.IsConsumptionEnabled.Confirmed);
            }
        }
        foreach (ResourceToggleChange change in SupplyToggleChanges) {
            var part_info = change.Part;
            Part? part = part_info.GetPart(Ship, false);
            if (part is not null && part.TryGetComponent(change.ComponentID, out BaseResourceStorage? storage)) {
                storage.IsSupplyEnabled = new(change.ToToggle, storage.IsSupplyEnabled.Confirmed);
            }
        }
    }

    /// <summary>
    /// Records a change only when the requested type differs from the displayed one, and uses that
    /// displayed type as From. Example: a tile displaying X asked for X records nothing, while
    /// asked for Y it records (cell, X, Y).
    /// </summary>
    public void SetTileType(FlexResourceGrid.ResourceTile tile, ID<ResourceRules>? preferredResourceType) {
        if (preferredResourceType != tile.PreferredResourceType.Displayed) {
            TileTypeChanges.Add(new(tile.ShipCell, tile.PreferredResourceType.Displayed, preferredResourceType));
        }
    }
    /// <summary>
    /// The part plus the consumer's rules ID form the key that Apply and CanApply use to find the
    /// component and its metadata toggle.
    /// </summary>
    public void SetResourceConsumptionEnabled(ResourceConsumer consumer, bool enabled) {
        if (enabled != consumer.IsConsumptionEnabled.Displayed) {
            ConsumptionToggleChanges.Add(new((PartInfo)consumer.Part, consumer.Rules.ID, enabled));
        }
    }
    public void SetResourceSupplyEnabled(BaseResourceStorage storage, bool enabled) {
        if (enabled != storage.IsSupplyEnabled.Displayed) {
            SupplyToggleChanges.Add(new((PartInfo)storage.Part, storage.Rules.ID, enabled));
        }
    }
    /// <summary>
    /// Checks only the saved metadata, not adds already pending in this batch. A repeated call is
    /// absorbed by the set.
    /// </summary>
    public void AddSupplierTarget(Part supplier, Part target) {
        if (!Ship.Metadata.ResourceSupplierTargets.Contains(new PartSaveData(supplier), new PartSaveData(target))) {
            SupplierTargetAdds.Add(new((PartInfo)supplier, (PartInfo)target));
        }
    }
    /// <summary>
    /// Queues a removal only if the link is already saved, so CanApply's matching check can pass.
    /// </summary>
    public void RemoveSupplierTarget(Part supplier, Part target) {
        if (Ship.Metadata.ResourceSupplierTargets.Contains(new PartSaveData(supplier), new PartSaveData(target))) {
            SupplierTargetRemoves.Add(new((PartInfo)supplier, (PartInfo)target));
        }
    }
    /// <summary>
    /// Queues removal of every link from the supplier to a consumer that currently targets it.
    /// Unlike RemoveSupplierTarget, it doesn't check the metadata first.
    /// </summary>
    public void ClearSupplierTargets(Part supplier) {
        // A pooled temporary list, released through using when the method returns.
        using var consumers = TempList<BaseResourceConsumer>.Alloc();
        BaseResourceConsumer.GetSupplierTargets(supplier, consumers);
        foreach (BaseResourceConsumer consumer in consumers) {
            var change = new SupplierTargetChange((PartInfo)supplier, (PartInfo)consumer.Part);
            if (!SupplierTargetRemoves.Contains(change)) {
                SupplierTargetRemoves.Add(change);
            }
        }
    }

    /// <summary>
    /// The ship is assigned after taking from the pool because Destroy clears it on recycled
    /// instances.
    /// </summary>
    public static ResourcesUpdateInfo Alloc(Ship ship) {
        if (ship is null) throw new ArgumentNullException(nameof(ship));
        var rui = ObjectPool<ResourcesUpdateInfo>.Alloc();
        rui.p_ship = ship;
        return rui;
    }
    [GenericConstructor]
    public static ResourcesUpdateInfo ReadFrom(GenericSerialReader reader) {
        if (reader is null) throw new ArgumentNullException(nameof(reader));
        var rui = ObjectPool<ResourcesUpdateInfo>.Alloc();
        reader.ReadContent(rui);
        return rui;
    }

    /// <summary>
    /// Empties the instance and drops its ship before recycling, so the next Alloc or ReadFrom
    /// starts blank and the pool holds no ship reference.
    /// </summary>
    protected override void Destroy() {
        Clear();
        p_ship = null;
        ObjectPool<ResourcesUpdateInfo>.Recycle(this);
    }
}
