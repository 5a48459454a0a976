/*
 * Turns saved ship data from raw bytes, streams, image files, file paths or base64 text into a
 * parsed OBNode, then hands that node to the node-based Load overload with the same options. The
 * path entry point checks for a fixed header to choose between a plain save stream and an image
 * that carries the ship data. LoadMetrics reads the same node format to total costs, crew and
 * required techs without building a ship. Static mirroring helpers reflect cells, points and rects
 * across ship bounds. The explicit interface members forward to the SimObject base.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Localization;
using Garvetix.Modes.Career.TechTree;
using Garvetix.Resources;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Paint;
using Halfling;
using Halfling.ObjectBits;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.Gui.Dialogs;
using Halfling.Logging;
using Halfling.Pooling;

namespace Garvetix.Ships

{
    internal partial class Ship : SimObject, IGenericSerializable, IDeletableSimObject, IFocusTarget, IFrameOfReference, IFrameOfRotation, ISelectableSimObject, ITarget, ITransformableSimObject
    {
        // Fields
        private static readonly char[] SAVE_FILE_HEADER = new char[] { 'C', 'O', 'S', 'M', 'O', 'S', 'H', 'I', 'P' };
        /// <summary>
        /// Per-ship string sets held in a ConditionalWeakTable, so an entry does not keep its ship
        /// alive and goes away once the ship is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Ship, HashSet<string>> s_labels = new ConditionalWeakTable<Ship, HashSet<string>>();

        /// <summary>
        /// Each explicit interface rotation or transform member below returns the matching base
        /// SimObject value unchanged.
        /// </summary>
        Direction ITarget.WorldRotation =>
            base.WorldRotation;

        // Events
        event EventHandler<EventArgs> IFrameOfReference.WorldTransformChanged { add { base.WorldTransformChanged += value; } remove { base.WorldTransformChanged -= value; } }

        // Explicit interface implementations
        Direction IFrameOfReference.Rotation => 
            base.Rotation;
        /// <summary>
        /// Same base world rotation, exposed through the rotation-frame interface.
        /// </summary>
        Direction IFrameOfRotation.WorldRotation => 
            base.WorldRotation;
        /// <summary>
        /// Same base world rotation, exposed through the transformable interface.
        /// </summary>
        Direction ITransformableSimObject.WorldRotation => 
            base.WorldRotation;

        /// <summary>
        /// The bytes are wrapped in a MemoryStream that is disposed as soon as the stream overload
        /// returns.
        /// </summary>
        public static Ship Load(byte[] bytes, string shipName, int playerIndex = 0, bool blueprintsOnly = false, bool centerOnZero = false, bool spawnWithCrew = true, bool initializeToMax = false, bool builtByPlayer = false, ulong? randSeed = null, ObjectID id = default(ObjectID))
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                return Load(stream, shipName, playerIndex, blueprintsOnly, centerOnZero, spawnWithCrew, initializeToMax, builtByPlayer, randSeed, id);
            }
        }

        /// <summary>
        /// The stream is parsed from its current position into a node, and all options pass through
        /// unchanged.
        /// </summary>
        public static Ship Load(Stream stream, string shipName, int playerIndex = 0, bool blueprintsOnly = false, bool centerOnZero = false, bool spawnWithCrew = true, bool initializeToMax = false, bool builtByPlayer = false, ulong? randSeed = null, ObjectID id = default(ObjectID))
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }
            OBNode node = LoadOBNode(stream);
            return Load(node, shipName, playerIndex, blueprintsOnly, centerOnZero, spawnWithCrew, initializeToMax, builtByPlayer, randSeed, id);
        }

        /// <summary>
        /// Image-based saves are decoded into a node first, then follow the same node path as a
        /// stream.
        /// </summary>
        public static Ship Load(TextureData data, string shipName, int playerIndex = 0, bool blueprintsOnly = false, bool centerOnZero = false, bool spawnWithCrew = true, bool initializeToMax = false, bool builtByPlayer = false, ulong? randSeed = null, ObjectID id = default(ObjectID))
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            OBNode node = LoadOBNode(data);
            return Load(node, shipName, playerIndex, blueprintsOnly, centerOnZero, spawnWithCrew, initializeToMax, builtByPlayer, randSeed, id);
        }

        /// <summary>
        /// The ship name comes only from the file name and is null unless the file ends in
        /// ".ship.png".
        /// </summary>
        public static Ship Load(string filepath, int playerIndex = 0, bool blueprintsOnly = false, bool centerOnZero = false, bool spawnWithCrew = true, bool initializeToMax = false, bool builtByPlayer = false, ulong? randSeed = null, ObjectID id = default(ObjectID))
        {
            if (filepath == null)
            {
                throw new ArgumentNullException(nameof(filepath));
            }
            string nameFromFilename = GetNameFromFilename(filepath);
            using (FileStream fileStream = File.OpenRead(filepath))
            {
                // A file starting with the save header is read as a node stream; any other file is
                // treated as an image holding ship data.
                if (fileStream.CheckHeader(SAVE_FILE_HEADER))
                {
                    // Rewind so parsing starts at the first byte, whatever the header check
                    // consumed.
                    fileStream.Position = 0;
                    OBNode node = LoadOBNode(fileStream);
                    return Load(node, nameFromFilename, playerIndex, blueprintsOnly, centerOnZero, spawnWithCrew, initializeToMax, builtByPlayer, randSeed, id);
                }
                // Rewind again so the image decoder also sees the whole file.
                fileStream.Position = 0;

                // The decoded image data is disposed when Load returns.
                using (TextureData data = TextureData.LoadFrom(fileStream))
                {
                    return Load(data, nameFromFilename, playerIndex, blueprintsOnly, centerOnZero, spawnWithCrew, initializeToMax, builtByPlayer, randSeed, id);
                }
            }
        }

        /// <summary>
        /// Any exception from loading, including a missing file or a bad format, is logged and
        /// turns into a null result rather than propagating.
        /// </summary>
        public static Ship TryLoad(string filepath, bool showErrorDialog, int playerIndex = 0, bool blueprintsOnly = false, bool centerOnZero = false, bool spawnWithCrew = true, bool initializeToMax = false, bool builtByPlayer = false, ulong? randSeed = null, ObjectID id = default(ObjectID))
        {
            try
            {
                return Load(filepath, playerIndex, blueprintsOnly, centerOnZero, spawnWithCrew, initializeToMax, builtByPlayer, randSeed, id);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                if (showErrorDialog)
                {
                    // The exception message is XML-escaped before it goes into the localized error
                    // text.
                    OneButtonDialog.Show(Strings.FormatText("Misc/LoadShipError", StringTools.EscapeForXml(ex.Message)), null);
                }
            }
            return null;
        }

        /// <summary>
        /// Invalid base64 makes Convert.FromBase64String throw a FormatException, which is not
        /// caught here.
        /// </summary>
        public static Ship LoadFromBase64(string base64, string shipName, int playerIndex = 0, bool blueprintsOnly = false, bool centerOnZero = false, bool spawnWithCrew = true, bool initializeToMax = false, bool builtByPlayer = false, ulong? randSeed = null, ObjectID id = default(ObjectID))
        {
            if (base64 == null)
            {
                throw new ArgumentNullException(nameof(base64));
            }
            byte[] buffer = Convert.FromBase64String(base64);
            using (MemoryStream stream = new MemoryStream(buffer))
            {
                // The node is built straight from the decoded buffer rather than through
                // LoadOBNode.
                OBNode node = new OBNode(stream, false);
                return Load(node, shipName, playerIndex, blueprintsOnly, centerOnZero, spawnWithCrew, initializeToMax, builtByPlayer, randSeed, id);
            }
        }

        /// <summary>
        /// Fills every out value from a saved node without creating a ship. A node with no
        /// ShipRulesID falls back to the first entry in the ship rules list.
        /// </summary>
        public static void LoadMetrics(OBNode node, out ShipRules rules, out int baseCost, out int totalCost, out int techsCost, out int crew, out string author, out string description)
        {
            if (node == null)
            {
                throw new ArgumentNullException(nameof(node));
            }
            rules = node.ContainsChild("ShipRulesID")
                ? GameApp.Rules.GetShipRules(App.ObjectBitsSerializer.Read<ID<ShipRules>>(node["ShipRulesID"]))
                : GameApp.Rules.Ships[0];

            // All totals start at zero, so a node without parts or doors reports zero costs and
            // zero crew.
            baseCost = 0;
            totalCost = 0;
            techsCost = 0;
            crew = 0;

            // Toggle states are keyed by part and toggle ID; when the node has none, an empty
            // dictionary means every lookup below misses.
            Dictionary<(PartSaveData, ID<PartToggleGuiRules>), int> partUIToggleStates = App.ObjectBitsSerializer.ReadOptionalFromPath(node, "PartUIToggleStates", new Dictionary<(PartSaveData, ID<PartToggleGuiRules>), int>());
            // The set collects each required tech once, however many parts or doors need it.
            using var techsRequired = TempHashSet<TechRules>.Alloc();
            // A tech brings its prerequisites, recursively; a tech already in the set stops the
            // recursion, so shared or cyclic prerequisites are visited once. Prerequisite IDs not
            // found in the career rules are skipped.
            void AddTechWithPrerequisites(TechRules tech)
            {
                if (techsRequired.Add(tech) && tech.Prerequisites != null)
                {
                    foreach (var prerequisite in tech.Prerequisites)
                    {
                        if (GameApp.Rules.CareerMode.TechsByID.TryGetValue(prerequisite, out var prerequisiteRules))
                            AddTechWithPrerequisites(prerequisiteRules);
                    }
                }
            }
            if (node.ExistsAtPath("Parts"))
            {
                PartSaveData[] parts = App.ObjectBitsSerializer.ReadFromPath<PartSaveData[]>(node, "Parts");
                foreach (var psd in parts)
                {
                    // Parts whose ID is not in the chosen ship rules add nothing to any total.
                    if (rules.PartsByID.TryGetValue(psd.ID, out var partRules))
                    {
                        baseCost += partRules.Cost;
                        // The stored-resource cost asks for each toggle's saved state and gets
                        // null where none was saved. For example, a part costing 100 that stores
                        // resources worth 30 adds 100 to baseCost and 130 to totalCost.
                        totalCost += partRules.Cost + partRules.GetStoredResourcesCost(partID => partUIToggleStates.TryGetValue((psd, partID), out var toggleState) ? toggleState : null);
                        // Crew capacity is summed here and priced once at the end.
                        crew += partRules.CrewCapacity;

                        // The tech that unlocks this part, together with its prerequisites, is
                        // added to the required set.
                        if (GameApp.Rules.CareerMode.TechsByPart.TryGetValue(partRules.ID, out var techRules2))
                        {
                            AddTechWithPrerequisites(techRules2);
                        }
                    }
                }
            }

            Garvetix.Ships.Blueprints.DoorSaveData[] doors = default;
            if (node.ExistsAtPath("Doors"))
            {
                doors = App.ObjectBitsSerializer.ReadFromPath<Garvetix.Ships.Blueprints.DoorSaveData[]>(node, "Doors");
                foreach (var doorInfo in doors)
                {
                    // A door saved without an ID counts as the rules' default door.
                    ID<DoorRules> doorID = doorInfo.ID ?? rules.DefaultDoorID;
                    if (rules.DoorsByID.TryGetValue(doorID, out var doorRules))
                    {
                        baseCost += doorRules.Cost;
                        totalCost += doorRules.Cost;
                        if (GameApp.Rules.CareerMode.TechsByDoor.TryGetValue(doorRules.ID, out var techRules6))
                        {
                            AddTechWithPrerequisites(techRules6);
                        }
                    }
                }
            }
            // The sum runs over distinct techs. For example, two parts unlocked by tech A (cost
            // 50), whose prerequisite B costs 20, give 70 rather than 140.
            techsCost += techsRequired.Sum(t => t.Cost);

            // The newer per-tile resource map takes precedence; the older per-part map is read
            // only when the newer one is absent, so the same tiles are never counted twice.
            if (node.ContainsChild("NewFlexResourceGridTypes"))
            {
                Dictionary<IntVector2, ID<ResourceRules>> tiles = App.ObjectBitsSerializer.Read<Dictionary<IntVector2, ID<ResourceRules>>>(node["NewFlexResourceGridTypes"]);
                foreach (var (_, resourceType) in tiles)
                {
                    // Only stackable resources add a StackCost per tile; unknown resource IDs are
                    // skipped.
                    if (GameApp.Rules.TryGetResourceRules(resourceType, out var resourceRules) && resourceRules.IsStackable)
                    {
                        totalCost += resourceRules.StackCost;
                    }
                }
            }
            else if (node.ExistsAtPath("FlexResourceGridTypes"))
            {
                Dictionary<PartSaveData, Dictionary<IntVector2, ID<ResourceRules>>> flexResourceGridTypes = App.ObjectBitsSerializer.ReadFromPath<Dictionary<PartSaveData, Dictionary<IntVector2, ID<ResourceRules>>>>(node, "FlexResourceGridTypes");
                // The older format nests tiles under each part, so every part's tiles are walked
                // in turn.
                foreach (var (_, tiles) in flexResourceGridTypes)
                {
                    foreach (var (_, resourceType) in tiles)
                    {
                        if (GameApp.Rules.TryGetResourceRules(resourceType, out var resourceRules) && resourceRules.IsStackable)
                        {
                            totalCost += resourceRules.StackCost;
                        }
                    }
                }
            }

            // Crew is priced only into totalCost. For example, 4 crew at a CostPerCrew of 10 adds
            // 40, and baseCost is unchanged.
            totalCost += crew * GameApp.Rules.Crew.CostPerCrew;
            // A missing author or description becomes an empty string, so the truncation below
            // never sees null.
            author = App.ObjectBitsSerializer.ReadOptionalFromPath(node, "Author", "");
            description = App.ObjectBitsSerializer.ReadOptionalFromPath(node, "Description", "");
            // Descriptions are cut to at most 1000 characters; shorter ones are kept whole.
            description = description.Substring(0, Mathx.Min(1000, description.Length));
        }

        public static void LoadMetrics(TextureData data, out ShipRules rules, out int baseCost, out int totalCost, out int techsCost, out int crew, out string author, out string description)
        {
            OBNode node = LoadOBNode(data);
            LoadMetrics(node, out rules, out baseCost, out totalCost, out techsCost, out crew, out author, out description);
        }

        public static void LoadMetrics(Stream stream, out ShipRules rules, out int baseCost, out int totalCost, out int techsCost, out int crew, out string author, out string description)
        {
            OBNode node = LoadOBNode(stream);
            LoadMetrics(node, out rules, out baseCost, out totalCost, out techsCost, out crew, out author, out description);
        }

        /// <summary>
        /// A path is always decoded as image data here, with no header check as in Load(string).
        /// </summary>
        public static void LoadMetrics(string filepath, out ShipRules rules, out int baseCost, out int totalCost, out int techsCost, out int crew, out string author, out string description)
        {
            using TextureData textureData = TextureData.LoadFrom(filepath);
            LoadMetrics(textureData, out rules, out baseCost, out totalCost, out techsCost, out crew, out author, out description);
        }

        /// <summary>
        /// Directories are stripped and the suffix is matched case-insensitively. For example,
        /// "dir/Foo.SHIP.PNG" yields the sanitized form of "Foo"; any other file name yields null.
        /// </summary>
        public static string GetNameFromFilename(string filename)
        {
            filename = Path.GetFileName(filename);
            if (filename.EndsWith(".ship.png", StringComparison.OrdinalIgnoreCase))
            {
                return TextUtils.SanitizeShipName(filename[..^".ship.png".Length]);
            }
            return null;
        }

        /// <summary>
        /// Only the format query value changes; the rest of the URL is kept as is.
        /// </summary>
        public static string FixShipDownloadURL(string url)
        {
            return url.Replace("format=webp", "format=png");
        }

        /// <summary>
        /// Floor rather than a plain cast, so -0.5 maps to cell -1 instead of 0.
        /// </summary>
        public static IntVector2 GetCellFromShipLoc(Vector2 loc)
        {
            return new IntVector2((int)Mathx.Floor(loc.X), (int)Mathx.Floor(loc.Y));
        }

        /// <summary>
        /// Cells are unit squares, hence the -1. With bounds 0..10, cell 2 maps to 7 and cell 9 to
        /// 0. The same range serves both axes.
        /// </summary>
        public static IntVector2 MirrorCellX(IntVector2 cell, Range<int> shipBounds)
        {
            cell.X = shipBounds.Min + (shipBounds.Max - cell.X) - 1;
            return cell;
        }

        /// <summary>
        /// Same reflection as MirrorCellX, applied to Y only.
        /// </summary>
        public static IntVector2 MirrorCellY(IntVector2 cell, Range<int> shipBounds)
        {
            cell.Y = shipBounds.Min + (shipBounds.Max - cell.Y) - 1;
            return cell;
        }

        /// <summary>
        /// Swaps the axes while reflecting both. With bounds 0..10, cell (2,3) becomes (6,7).
        /// </summary>
        public static IntVector2 MirrorCellNESW(IntVector2 cell, Range<int> shipBounds)
        {
            IntVector2 result;
            result.X = shipBounds.Min + (shipBounds.Max - cell.Y) - 1;
            result.Y = shipBounds.Min + (shipBounds.Max - cell.X) - 1;
            return result;
        }

        /// <summary>
        /// Swaps the axes using the formula as written. With bounds 0..10, cell (2,3) becomes
        /// (-7,12).
        /// </summary>
        public static IntVector2 MirrorCellNWSE(IntVector2 cell, Range<int> shipBounds)
        {
            IntVector2 result;
            result.X = cell.Y - shipBounds.Min - shipBounds.Max;
            result.Y = shipBounds.Max + cell.X + shipBounds.Min;
            return result;
        }

        /// <summary>
        /// Points are continuous, so there is no -1. With bounds 0..10, 2.5 maps to 7.5, inside
        /// mirrored cell 7, which matches cell 2's mirror.
        /// </summary>
        public static Vector2 MirrorPointX(Vector2 point, Range<int> shipBounds)
        {
            point.X = shipBounds.Min + (shipBounds.Max - point.X);
            return point;
        }

        /// <summary>
        /// Same point reflection, applied to Y only.
        /// </summary>
        public static Vector2 MirrorPointY(Vector2 point, Range<int> shipBounds)
        {
            point.Y = shipBounds.Min + (shipBounds.Max - point.Y);
            return point;
        }

        /// <summary>
        /// Point version of the NESW cell mirror, again without the -1.
        /// </summary>
        public static Vector2 MirrorPointNESW(Vector2 point, Range<int> shipBounds)
        {
            Vector2 result;
            result.X = shipBounds.Min + (shipBounds.Max - point.Y);
            result.Y = shipBounds.Min + (shipBounds.Max - point.X);
            return result;
        }

        /// <summary>
        /// Point version of the NWSE cell formula. With bounds 0..10, (2,3) becomes (-7,12).
        /// </summary>
        public static Vector2 MirrorPointNWSE(Vector2 point, Range<int> shipBounds)
        {
            Vector2 result;
            result.X = point.Y - shipBounds.Min - shipBounds.Max;
            result.Y = shipBounds.Max + point.X + shipBounds.Min;
            return result;
        }

        /// <summary>
        /// Subtracting the width moves the far edge to the new origin. With bounds 0..10, X 2 and
        /// width 3 (covering 2..5) becomes X 5 (covering 5..8).
        /// </summary>
        public static IntRect MirrorRectX(IntRect rect, Range<int> shipBounds)
        {
            rect.X = shipBounds.Min + (shipBounds.Max - rect.X) - rect.Width;
            return rect;
        }

        /// <summary>
        /// Same as MirrorRectX, applied to Y and height.
        /// </summary>
        public static IntRect MirrorRectY(IntRect rect, Range<int> shipBounds)
        {
            rect.Y = shipBounds.Min + (shipBounds.Max - rect.Y) - rect.Height;
            return rect;
        }

        /// <summary>
        /// Width and height trade places because the axes are swapped, and each origin subtracts
        /// the extent that lies along its new axis.
        /// </summary>
        public static IntRect MirrorRectNESW(IntRect rect, Range<int> shipBounds)
        {
            return new IntRect(
                    shipBounds.Min + (shipBounds.Max - rect.Y) - rect.Height,
                    shipBounds.Min + (shipBounds.Max - rect.X) - rect.Width,
                    rect.Height,
                    rect.Width);
        }

        /// <summary>
        /// Axes and sizes are swapped, and the origin uses the same formula as MirrorCellNWSE.
        /// </summary>
        public static IntRect MirrorRectNWSE(IntRect rect, Range<int> shipBounds)
        {
            return new IntRect(
                    rect.Y - shipBounds.Min - shipBounds.Max,
                    shipBounds.Max + rect.X + shipBounds.Min,
                    rect.Height,
                    rect.Width);
        }

        /// <summary>
        /// An ID missing from the game rules throws DeserializeAsNullException instead of returning
        /// a null rules object.
        /// </summary>
        private static ShipRules LoadRules(GenericSerialReader reader)
        {
            ID<ShipRules> id = reader.ReadFromPath<ID<ShipRules>>("RulesID");
            if (!GameApp.Rules.TryGetShipRules(id, out var rules))
            {
                throw new DeserializeAsNullException();
            }
            return rules;
        }

        /// <summary>
        /// The transform members below forward to SimObject to satisfy IFrameOfReference
        /// explicitly.
        /// </summary>
        Vector2 IFrameOfReference.TransformPointToWorld(Vector2 point)
        {
            return base.TransformPointToWorld(point);
        }

        Vector2 IFrameOfReference.TransformPointFromWorld(Vector2 point)
        {
            return base.TransformPointFromWorld(point);
        }

        Vector2 IFrameOfReference.TransformOffsetToWorld(Vector2 offset)
        {
            return base.TransformOffsetToWorld(offset);
        }

        Vector2 IFrameOfReference.TransformOffsetFromWorld(Vector2 offset)
        {
            return base.TransformOffsetFromWorld(offset);
        }

        T IFrameOfReference.TransformShapeToWorld<T>(T shape)
        {
            return base.TransformShapeToWorld(shape);
        }

        T IFrameOfReference.TransformShapeFromWorld<T>(T shape)
        {
            return base.TransformShapeFromWorld(shape);
        }

        float IFrameOfReference.TransformScaleToWorld(float scale)
        {
            return base.TransformScaleToWorld(scale);
        }

        float IFrameOfReference.TransformScaleFromWorld(float scale)
        {
            return base.TransformScaleFromWorld(scale);
        }
    }
}
