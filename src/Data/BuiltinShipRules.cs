/*
 * Describes one built-in ship loaded from rules data. The reflective read fills the marked fields,
 * and then the generic constructor does three things: it checks that the ship file exists, it
 * derives the lookup ID and aliases, and it can build stasis landmark icons from a texture.
 * BuiltinShipsDatabase indexes these objects by ID and alias and filters them. BuiltinShipTag has
 * only a private constructor and is used here as the type argument of tag IDs.
 */
using System.Numerics;
using Halfling;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Factions;
using Garvetix.Ships;
using Garvetix.Ships.Special;

namespace Garvetix.Data;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class BuiltinShipRules
{
    /// <summary>
    /// ID and OtherIDs have no Serialize attribute, so the constructor sets them itself after the
    /// reflective read.
    /// </summary>
    [PortableHash]
    public ID<BuiltinShipRules> ID;
    [PortableHash]
    public List<ID<BuiltinShipRules>>? OtherIDs;
    [Serialize(Optional = true), PortableHash]
    public string? IDPrefix;
    [Serialize, PortableHash]
    public ShipFile File;
    [Serialize(Optional = true), PortableHash]
    public ID<FactionRules>? Faction;
    [Serialize(Optional = true), PortableHash]
    public int? Tier,
                SpawnTier,
                Difficulty;
    [Serialize(Optional = true), PortableHash]
    public HashSet<ID<BuiltinShipTag>>? Tags;
    /// <summary>
    /// Stays null unless the entry has a StasisIcon value, and it carries no Serialize or
    /// PortableHash attribute.
    /// </summary>
    public StasisLandmarkIcons? StasisLandmarkIcons;

    [GenericConstructor]
    protected BuiltinShipRules(GenericSerialReader reader)
    {
        reader.ReflectiveRead(this);

        // A missing ship file fails deserialization of this entry, with the path in the message.
        if (!System.IO.File.Exists(File.FilePath))
        {
            throw new DeserializeException($"Ship file at path '{File.FilePath}' does not exist.");
        }

        // Example: ShipName "Wasp" with IDPrefix "Mk2" and no ID value gives the ID "Mk2 Wasp"; an
        // explicit ID "Hornet" would give "Mk2 Hornet".
        string idString = reader.HasValueAt("ID")
                          ? reader.ReadFromPath<string>("ID")!
                          : File.ShipName;
        if (IDPrefix != null)
        {
            idString = IDPrefix + " " + idString;
        }
        ID = new ID<BuiltinShipRules>(idString);

        if (reader.HasValueAt("OtherIDs"))
        {
            var otherIDs = reader.ReadFromPath<List<string>>("OtherIDs")!;
            OtherIDs = new List<ID<BuiltinShipRules>>();

            foreach (var otherID in otherIDs)
            {
                OtherIDs.Add(new ID<BuiltinShipRules>(otherID));
            }
        }

        if (reader.HasValueAt("StasisIcon"))
        {
            var iconPath = reader.ReadFromPath<AbsolutePath>("StasisIcon");
            var icon = App.Graphics.Textures.Load(iconPath, mipLevels: 2, sampleMode: TextureSampleMode.Smooth);

            var indicatorRules = GameApp.Rules.Game.GameGui.ObjectIndicators;
            // FlightDirection defaults to Up when absent and is converted to a direction for the
            // icons.
            var iconFlightDir = reader.ReadOptionalFromPath("FlightDirection", ShipFlightDirection.Up);

            // Each of the three states is built from the matching neutral ship dot sprite in the
            // GUI indicator rules with the loaded texture set on it, so the states differ only in
            // the sprite they start from.
            StasisLandmarkIcons = new StasisLandmarkIcons(
                normal      : new Sprite(indicatorRules.NeutralShipDotNormalSprite)     { Texture = icon },
                highlighted : new Sprite(indicatorRules.NeutralShipDotHighlightedSprite){ Texture = icon },
                pressed     : new Sprite(indicatorRules.NeutralShipDotPressedSprite)    { Texture = icon },
                flightDirection: iconFlightDir.ToDirection()
            );
        }
    }
}

internal sealed class BuiltinShipTag
{
    private BuiltinShipTag() { }
}
