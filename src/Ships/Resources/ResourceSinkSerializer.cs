/*
 * Saves and restores references to IResourceSink values by identity rather than by content. Write
 * tags each sink with a byte SinkType and stores the fields that locate it: for storages, grid
 * tiles and airlocks, the owning part, the component rules ID and, for tiles, the grid cell; for
 * construction and repair sinks, the ship, the owning queued job and the resource type. Read
 * switches on the same tag, resolves the owner first and then asks it for the sink, so the
 * referenced objects must be readable when the sink is. A null sink round-trips through its own
 * tag.
 */
using System;
using System.Reflection;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Parts.Resources;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Resources
{
    [DefaultSerializer]
    class ResourceSinkSerializer : IGenericSerializer, IGenericDeserializer
    {
        /// <summary>
        /// Tag values are stored in the serialized data, so renumbering or reusing one would make
        /// earlier data decode as another sink kind; a new kind needs a new value.
        /// </summary>
        private enum SinkType : byte
        {
            BaseResourceStorage = 0,
            TypedResourceGridTile = 1,
            FlexResourceGridTile = 2,
            Airlock = 3,
            PartConstructionSink = 4,
            DoorConstructionSink = 5,
            PartRepairSink = 6,
            Null = 7,
        }

        /// <summary>
        /// Matches only the declared interface type, so members typed as a concrete sink class are
        /// not routed here.
        /// </summary>
        public bool CanWrite(Type type)
        {
            return type == typeof(IResourceSink);
        }

        public void Write(GenericSerialWriter writer, object obj, Type type,
            ProgressTracker progressTracker, MemberInfo member)
        {
            // Each case writes SinkType first because Read needs it to know which paths follow.
            switch (obj){
                case BaseResourceStorage storage:
                    writer.WriteToPath("SinkType", SinkType.BaseResourceStorage);
                    // Ship is optional for component-based sinks and is written only when set;
                    // Read checks HasValueAt before reading it.
                    if (storage.Ship != null){
                        writer.WriteToPath("Ship", storage.Ship); }
                    writer.WriteToPath("Part", storage.Part);
                    writer.WriteToPath("ComponentID", storage.Rules.ID);
                    break;
                // Grid tiles are stored as grid part, grid component ID and cell, so Read can
                // rebuild the tile by indexing the grid with that cell.
                case TypedResourceGrid.ResourceTile tile:
                    writer.WriteToPath("SinkType", SinkType.TypedResourceGridTile);
                    if (tile.Grid.Ship != null){
                        writer.WriteToPath("Ship", tile.Grid.Ship); }
                    writer.WriteToPath("Part", tile.Grid.Part);
                    writer.WriteToPath("ComponentID", tile.Grid.Rules.ID);
                    writer.WriteToPath("Cell", tile.GridCell);
                    break;
                case FlexResourceGrid.ResourceTile tile:
                    writer.WriteToPath("SinkType", SinkType.FlexResourceGridTile);
                    if (tile.Grid.Ship != null){
                        writer.WriteToPath("Ship", tile.Grid.Ship); }
                    writer.WriteToPath("Part", tile.Grid.Part);
                    writer.WriteToPath("ComponentID", tile.Grid.Rules.ID);
                    writer.WriteToPath("Cell", tile.GridCell);
                    break;
                case Airlock airlock:
                    writer.WriteToPath("SinkType", SinkType.Airlock);
                    if (airlock.Ship != null){
                        writer.WriteToPath("Ship", airlock.Ship); }
                    writer.WriteToPath("Part", airlock.Part);
                    writer.WriteToPath("ComponentID", airlock.Rules.ID);
                    break;
                // Queued-job sinks are keyed by their owning job and resource type; Ship is
                // written unconditionally here because Read needs it before reading Owner.
                case QueuedPartConstruction.PartConstructionSink sink:
                    writer.WriteToPath("SinkType", SinkType.PartConstructionSink);
                    writer.WriteToPath("Ship", sink.Ship);
                    writer.WriteToPath("Owner", sink.Owner);
                    writer.WriteToPath("ResourceType",  sink.ResourceType);
                    break;
                case QueuedDoorConstruction.DoorConstructionSink sink:
                    writer.WriteToPath("SinkType", SinkType.DoorConstructionSink);
                    writer.WriteToPath("Ship", sink.Ship);
                    writer.WriteToPath("Owner", sink.Owner);
                    writer.WriteToPath("ResourceType",  sink.ResourceType);
                    break;
                case QueuedPartRepair.PartRepairSink sink:
                    writer.WriteToPath("SinkType", SinkType.PartRepairSink);
                    writer.WriteToPath("Ship", sink.Ship);
                    writer.WriteToPath("Owner", sink.Owner);
                    writer.WriteToPath("ResourceType",  sink.ResourceType);
                    break;
                case null:
                    writer.WriteToPath("SinkType", SinkType.Null);
                    break;
                // Reached only by a non-null object of a type not listed above, since null matches
                // its own case earlier.
                default:
                    throw new NotSupportedException($"Cannot serialize IResourceSink type {obj.GetType()}.");
            }
        }

        public bool CanRead(Type type)
        {
            return type == typeof(IResourceSink);
        }

        public object Read(GenericSerialReader reader, Type type,
            ProgressTracker progressTracker, MemberInfo member)
        {
            // The paths read in each case mirror the ones Write produced for that tag.
            var sinkType = reader.ReadFromPath<SinkType>("SinkType");
            switch (sinkType){
                case SinkType.BaseResourceStorage:
                    if (reader.HasValueAt("Ship")){
                        reader.ReadFromPath<Ship>("Ship"); }
                    var storagePart = reader.ReadFromPath<Part>("Part");
                    var storageId = reader.ReadFromPath<ID<PartComponentRules>>("ComponentID");
                    // If the part resolves to null, the result is null rather than an exception;
                    // otherwise the component is looked up by its rules ID.
                    return storagePart?.GetComponent<BaseResourceStorage>(storageId);
                case SinkType.TypedResourceGridTile:
                    if (reader.HasValueAt("Ship")){
                        reader.ReadFromPath<Ship>("Ship"); }
                    var typedGridPart = reader.ReadFromPath<Part>("Part");
                    var typedGridId = reader.ReadFromPath<ID<PartComponentRules>>("ComponentID");
                    var typedGridCell = reader.ReadFromPath<IntVector2>("Cell");
                    var typedGrid = typedGridPart?.GetComponent<TypedResourceGrid>(typedGridId);
                    // Example: a tile saved at cell (3, 2) is recovered by indexing the grid
                    // component with (3, 2); a missing part or grid yields null.
                    return typedGrid?[typedGridCell];
                case SinkType.FlexResourceGridTile:
                    if (reader.HasValueAt("Ship")){
                        reader.ReadFromPath<Ship>("Ship"); }
                    var flexGridPart = reader.ReadFromPath<Part>("Part");
                    var flexGridId = reader.ReadFromPath<ID<PartComponentRules>>("ComponentID");
                    var flexGridCell = reader.ReadFromPath<IntVector2>("Cell");
                    var flexGrid = flexGridPart?.GetComponent<FlexResourceGrid>(flexGridId);
                    return flexGrid?[flexGridCell];
                case SinkType.Airlock:
                    if (reader.HasValueAt("Ship")){
                        reader.ReadFromPath<Ship>("Ship"); }
                    var airlockPart = reader.ReadFromPath<Part>("Part");
                    var airlockId = reader.ReadFromPath<ID<PartComponentRules>>("ComponentID");
                    return airlockPart?.GetComponent<Airlock>(airlockId);
                case SinkType.PartConstructionSink:
                    var pcsShip = reader.ReadFromPath<Ship>("Ship");
                    // The ship read above becomes the custom object of a new serial operation that
                    // stays open while Owner and ResourceType are read, so the ship has to be read
                    // before the operation begins; the using block ends the operation even when
                    // reading throws.
                    using (SerialState.BeginOperation(null)){
                        SerialState.CurrentOperation.SetCustomObject(pcsShip);
                        var constructionSink = reader.ReadFromPath<QueuedPartConstruction>("Owner");
                        var pcsResourceRules = reader.ReadFromPath<ID<ResourceRules>>("ResourceType");
                        // The sink is obtained from the restored construction job for the saved
                        // resource type, or is null if the job did not resolve.
                        return constructionSink?.GetConstructionSink(pcsResourceRules);
                    }
                case SinkType.DoorConstructionSink:
                    var dcsShip = reader.ReadFromPath<Ship>("Ship");
                    using (SerialState.BeginOperation(null)){
                        SerialState.CurrentOperation.SetCustomObject(dcsShip);
                        var doorConstruction = reader.ReadFromPath<QueuedDoorConstruction>("Owner");
                        var dcsResourceRules = reader.ReadFromPath<ID<ResourceRules>>("ResourceType");
                        return doorConstruction?.GetConstructionSink(dcsResourceRules);
                    }
                case SinkType.PartRepairSink:
                    var prsShip = reader.ReadFromPath<Ship>("Ship");
                    using (SerialState.BeginOperation(null)){
                        SerialState.CurrentOperation.SetCustomObject(prsShip);
                        var repair = reader.ReadFromPath<QueuedPartRepair>("Owner");
                        var prsResourceRules = reader.ReadFromPath<ID<ResourceRules>>("ResourceType");
                        // Repair jobs hand out their sink through GetRepairSink rather than
                        // GetConstructionSink.
                        return repair?.GetRepairSink(prsResourceRules);
                    }
                case SinkType.Null:
                    return null;
                default:
                    // Any byte that matches no known tag throws.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
