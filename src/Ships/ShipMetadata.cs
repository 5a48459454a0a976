/*
 * Holds a ship's settings that sit beside its parts: name, author, owning player, roof paint,
 * mirror and centerline editing aids, attack defaults, resource bans and limits, and many tables
 * keyed by PartSaveData. ReadFrom first lets the reflective reader fill every [Serialize]
 * property, then reads each hand-written path. Each stored part key goes through
 * Ship.Rules.TryUpgradePartSaveData, and entries it rejects are dropped; roof colors are clamped
 * last. WriteTo writes the same paths but keeps only entries whose parts still resolve exactly in
 * Ship.Parts, Ship.BlueprintParts or Ship.DestroyedParts, and CullPartMetadata applies that test
 * in place. The part tables are public mutable collections, and CopyPartMetadataFrom fills most of
 * them with Add, so it expects the target tables not to hold the copied keys yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Paint;
using Garvetix.Ships.Parts;
using Garvetix.Modes;
using Halfling;
using Halfling.Collections;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Serialization.Generic;
using IntRange = Halfling.Range<int>;

namespace Garvetix.Ships
{
  /// <summary>
  /// Ship, Sim and Game are inherited members used throughout; Sim and Game are null-checked where
  /// used, so the metadata can exist with no running simulation or game.
  /// </summary>
  class ShipMetadata : SimpleShipComponent
  {
    /// <summary>
    /// Raised only by the PlayerIndex setter and only on a real change, after the team sight and
    /// radar circles are invalidated; the args carry the old and new index.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<int>> PlayerIndexChanged;

    /// <summary>
    /// The constructor writes this field directly, so the initial name skips IsValidShipName and
    /// does not update Ship.Name; only the PlainShipName setter does both.
    /// </summary>
    string p_shipName;
    /// <summary>
    /// Taken from Settings.DefaultAuthorName when the object is created, so later changes to that
    /// setting do not reach existing ships.
    /// </summary>
    string p_author = Settings.DefaultAuthorName;
    string p_description = "";
    /// <summary>
    /// Starts at 0, so the constructor's assignment through PlayerIndex runs the change logic and
    /// event only when the given index is nonzero.
    /// </summary>
    int p_playerIndex;

    Color p_roofBaseColor;
    bool p_hasUnsavedChanges;

    /// <summary>
    /// Saved under the key "ShipName" rather than the property name, so renaming the property does
    /// not change the stored key.
    /// </summary>
    [Serialize(Alias = "ShipName")]
    public string PlainShipName
    {
      get => p_shipName;
      set
      {
        // Validation runs before the equality test, so even re-assigning the current name throws
        // if it holds a character the file-name filter rejects.
        if (!IsValidShipName(value))
          throw new InvalidOperationException($"Ship name '{value}' is not a valid ship name.");

        if (value != p_shipName)
        {
          p_shipName = value;
          // Ship.Name is only refreshed on a real change and carries a prefix; for example the
          // name "Comet" gives "Ship: Comet".
          Ship.Name = $"Ship: {value}";
        }
      }
    }

    /// <summary>
    /// Recomputed from PlainShipName on every read, never stored.
    /// </summary>
    public string XmlShipName => StringTools.EscapeForXml(PlainShipName);

    [Serialize(Optional = true)]
    public string Author
    {
      get => p_author;
      // Null is rejected with ArgumentNullException; an empty author is accepted.
      set => p_author = value ?? throw new ArgumentNullException(nameof(value));
    }

    [Serialize(Optional = true)]
    public string Description
    {
      get => p_description;
      // Keeps at most the first 1000 characters, e.g. a 1500-character text is cut to 1000 and a
      // 20-character one is kept whole; unlike Author there is no null check, so a null value
      // fails on the Length access.
      set => p_description = value.Substring(0, Mathx.Min(1000, value.Length));
    }

    [Serialize]
    public int PlayerIndex
    {
      get => p_playerIndex;
      set
      {
        if (p_playerIndex != value)
        {
          int old = p_playerIndex;
          p_playerIndex = value;
          // Ship.Metadata.Team is read after the new index is stored; when Sim is null the
          // invalidation is skipped but the event still fires.
          Sim?.Ships.InvalidateTeamSightAndRadarCircles(Ship.Metadata.Team);
          // Raised last, so handlers already see the new index and the invalidated circles.
          PlayerIndexChanged?.Invoke(this, new ValueChangedEventArgs<int>(old, value));
        }
      }
    }

    [Serialize(Optional = true)]
    public int? OriginalPlayerIndex { get; set; }

    /// <summary>
    /// With no Game the player index itself serves as the team, e.g. player 2 is team 2; otherwise
    /// the game's player state decides.
    /// </summary>
    public int Team => Game?.GetPlayerState(PlayerIndex).Team ?? PlayerIndex;

    [Serialize(Optional = true)]
    public Color RoofBaseColor
    {
      get => p_roofBaseColor;
      set => p_roofBaseColor = value;
    }
    /// <summary>
    /// Not marked [Serialize]; WriteTo stores it as a file name and ReadFrom resolves it again
    /// through the roof rules.
    /// </summary>
    public Texture RoofBaseTexture { get; set; }

    /// <summary>
    /// Fixed at three slots; the array reference never changes, and every loop over decal colors,
    /// including the default fill and ReadFrom keys, is driven by this Length.
    /// </summary>
    public Color[] RoofDecalColors { get; } = new Color[3];
    
    /// <summary>
    /// These three attack defaults are rebuilt from their Confirmed value alone in
    /// CopyPartMetadataFrom, unlike FlightDirection, which is assigned as-is.
    /// </summary>
    [Serialize(Optional = true)]
    public MPValue<float?> DefaultAttackRadius { get; set; }
    [Serialize(Optional = true)]
    public MPValue<Direction?> DefaultAttackRotation { get; set; }
    [Serialize(Optional = true)]
    public MPValue<Direction?> DefaultAttackFollowAngle { get; set; }
    [Serialize(Optional = true)]
    public MPValue<ShipFlightDirection> FlightDirection { get; set; } = new MPValue<ShipFlightDirection>(ShipFlightDirection.Up);
    /// <summary>
    /// Build mirror settings are copied by CopyPartMetadataFrom, while the paint ones below are
    /// copied by CopyAestheticsFrom.
    /// </summary>
    [Serialize(Optional = true)]
    public bool BuildMirrorEnabled { get; set; }
    [Serialize(Optional = true)]
    public MirrorAxis BuildMirrorAxis { get; set; } = MirrorAxis.Vertical;
    /// <summary>
    /// A null centerline means no override; GetBuildCenterlineX then derives the range from the
    /// blueprint bounds or the rule borders.
    /// </summary>
    [Serialize(Optional = true)]
    public IntRange? BuildCenterlineX { get; set; }
    [Serialize(Optional = true)]
    public IntRange? BuildCenterlineY { get; set; }
    [Serialize(Optional = true)]
    public IntRange? BuildCenterlineNESW { get; set; }
    [Serialize(Optional = true)]
    public IntRange? BuildCenterlineNWSE { get; set; }
    /// <summary>
    /// Paint mirror settings; null centerlines fall back to the bounds of the built parts rather
    /// than the blueprint.
    /// </summary>
    [Serialize(Optional = true)]
    public bool PaintMirrorEnabled { get; set; }
    [Serialize(Optional = true)]
    public MirrorAxis PaintMirrorAxis { get; set; } = MirrorAxis.Vertical;
    [Serialize(Optional = true)]
    public IntRange? PaintCenterlineX { get; set; }
    [Serialize(Optional = true)]
    public IntRange? PaintCenterlineY { get; set; }
    [Serialize(Optional = true)]
    public IntRange? PaintCenterlineNESW { get; set; }
    [Serialize(Optional = true)]
    public IntRange? PaintCenterlineNWSE { get; set; }
    /// <summary>
    /// Not marked [Serialize]; written under its own path, and single-player ships use
    /// default(MetadataPlayerKey) as the only key.
    /// </summary>
    public Dictionary<MetadataPlayerKey, HashSet<int>> ControlGroupsByPlayer { get; } = new Dictionary<MetadataPlayerKey, HashSet<int>>();
    /// <summary>
    /// Group number to part keys; keys may point at parts that no longer exist until
    /// CullPartMetadata or WriteTo filters them.
    /// </summary>
    public Dictionary<int, HashSet<PartSaveData>> PartControlGroups { get; } = new Dictionary<int, HashSet<PartSaveData>>();

    [Serialize(Optional = true)]
    public int FormationOrder { get; set; } = 3;

    [Serialize(Optional = true)]
    public MPValue<bool> HelpsWithConstruction { get; set; } = new MPValue<bool>(true);


    /// <summary>
    /// Null means nothing is banned; IsResourceTypeBanned treats null the same as an empty set.
    /// </summary>
    [Serialize(Optional = true, OverrideSerializer = typeof(NullableSerializer), OverrideDeserializer = typeof(NullableSerializer))]
    public HashSet<ID<ResourceRules>>? BannedResourceTypes { get; set; }

    /// <summary>
    /// Null means no limits; SetResourceLimit sets it back to null once its last entry is removed,
    /// and a missing entry reads as int.MaxValue.
    /// </summary>
    [Serialize(Optional = true, OverrideSerializer = typeof(NullableSerializer), OverrideDeserializer = typeof(NullableSerializer))]
    public Dictionary<ID<ResourceRules>, MPValue<int>>? ResourceLimits { get; set; }

    /// <summary>
    /// Keyed by the part plus the GUI rule id, so one part can hold a state for each of its
    /// toggles.
    /// </summary>
    public Dictionary<(PartSaveData part, ID<PartToggleGuiRules> localVar), int> PartUIToggleStates { get; } = new Dictionary<(PartSaveData part, ID<PartToggleGuiRules> localVar), int>();
    public Dictionary<(PartSaveData part, ID<PartColorGuiRules> localVar), Color> PartUIColorValues { get; } = new Dictionary<(PartSaveData part, ID<PartColorGuiRules> localVar), Color>();

    /// <summary>
    /// Part to role ID; entries whose role no longer exists in Ship.Roles are dropped on load, save
    /// and cull.
    /// </summary>
    public Dictionary<PartSaveData, int> CrewSourceRoles { get; } = new Dictionary<PartSaveData, int>();
    /// <summary>
    /// One source part can have many targets; WriteTo and CullPartMetadata walk it as single
    /// (source, target) pairs.
    /// </summary>
    public ReversibleMultiDictionary<PartSaveData, PartSaveData> CrewSourceTargets { get; } = new ReversibleMultiDictionary<PartSaveData, PartSaveData>();
    public ReversibleMultiDictionary<PartSaveData, PartSaveData> ResourceSupplierTargets { get; } = new ReversibleMultiDictionary<PartSaveData, PartSaveData>();
    
    /// <summary>
    /// Keyed by ship cell rather than by part, so WriteTo saves it unfiltered and CullPartMetadata
    /// leaves it alone.
    /// </summary>
    public Dictionary<IntVector2, ID<ResourceRules>> FlexResourceGridTypes { get; } = new Dictionary<IntVector2, ID<ResourceRules>>();

    public Dictionary<(PartSaveData, ID<PartComponentRules> componentID), bool> ResourceConsumptionToggles { get; } = new Dictionary<(PartSaveData, ID<PartComponentRules>), bool>();
    public Dictionary<(PartSaveData, ID<PartComponentRules> componentID), bool> ResourceSupplyToggles { get; } = new Dictionary<(PartSaveData, ID<PartComponentRules>), bool>();
    /// <summary>
    /// Both the weapon part in the key and the target part in the value must still resolve for an
    /// entry to survive saving or culling.
    /// </summary>
    public ReversibleDictionary<(PartSaveData, ID<PartComponentRules> componentID), PartSaveData> WeaponSelfTargets { get; } = new ReversibleDictionary<(PartSaveData, ID<PartComponentRules> componentID), PartSaveData>();
    public Dictionary<(PartSaveData, ID<PartComponentRules> componentID), Vector2> WeaponShipRelativeTargets { get; } = new Dictionary<(PartSaveData, ID<PartComponentRules> componentID), Vector2>();
    /// <summary>
    /// Null binding values are legal and are saved and copied like any other value.
    /// </summary>
    public Dictionary<(PartSaveData, ID<PartComponentRules> componentID), int?> WeaponDirectControlBindings { get; } = new Dictionary<(PartSaveData, ID<PartComponentRules> componentID), int?>();


    /// <summary>
    /// Starts from the ship's roof rules; ReadFrom later overwrites what the save provides and
    /// falls back to these same rule defaults for missing decal colors.
    /// </summary>
    public ShipMetadata(Ship ship, string shipName, int playerIndex) : base(ship)
    {
      // Only null is checked here; the name's characters are not validated on this path.
      if (shipName == null) throw new ArgumentNullException(nameof(shipName));

      p_shipName = shipName;
      PlayerIndex = playerIndex;

      RoofBaseColor = ship.Rules.Roofs.DefaultBaseColor;
      // With no default roof texture the property stays null, and GetPaintScheme and WriteTo then
      // use an empty texture name.
      if (ship.Rules.Roofs.DefaultRoofTexture != null) RoofBaseTexture = ship.Rules.Roofs.DefaultRoofTexture;
      // The rule's DefaultDecalsColors must hold at least three colors, one per slot.
      for (int i = 0; i < RoofDecalColors.Length; i++)
        RoofDecalColors[i] = ship.Rules.Roofs.DefaultDecalsColors[i];
    }

    /// <summary>
    /// The order of steps matters: the reflective read must come first, because the explicit reads
    /// below add to or overwrite what it filled, and color clamping runs last over the final
    /// values.
    /// </summary>
    public void ReadFrom(GenericSerialReader reader)
    {
      if (reader == null) throw new ArgumentNullException(nameof(reader));

      reader.ReflectiveRead(this);

      // Uses the roof rules rather than a plain string read so the stored file name becomes a
      // texture object.
      RoofBaseTexture = Ship.Rules.Roofs.ReadRoofTexture(reader, "RoofBaseTexture");

      for (int i = 0; i < RoofDecalColors.Length; i++)
      {
        // Keys are 1-based, so slot 0 reads "RoofDecalColor1" and slot 2 reads "RoofDecalColor3";
        // a missing key restores the rule default.
        string key = $"RoofDecalColor{i + 1}";
        if (reader.HasValueAt(key))
          RoofDecalColors[i] = reader.ReadFromPath<Color>(key);
        else
          RoofDecalColors[i] = Ship.Rules.Roofs.DefaultDecalsColors[i];
      }

      // The per-player path wins; only when it is absent is the older single "ControlGroups" set
      // read and filed under the default player key.
      var controlGroupsByPlayer = reader.ReadOptionalFromPath<Dictionary<MetadataPlayerKey, HashSet<int>>>("ControlGroupsByPlayer");
      if (controlGroupsByPlayer == null)
      {
        var oldControlGroups = reader.ReadOptionalFromPath<HashSet<int>>("ControlGroups");
        if (oldControlGroups != null)
        {
          controlGroupsByPlayer = new Dictionary<MetadataPlayerKey, HashSet<int>>();
          controlGroupsByPlayer[default(MetadataPlayerKey)] = new HashSet<int>(oldControlGroups);
        }
      }
      if (controlGroupsByPlayer != null)
        ControlGroupsByPlayer.AddRange(controlGroupsByPlayer);

      var partControlGroups = reader.ReadOptionalFromPath<Dictionary<int, HashSet<PartSaveData>>>("PartControlGroups");
      if (partControlGroups != null)
      {
        // Each part is upgraded with the rest of its group as context; rejected parts are skipped,
        // and a group's set is only created when its first accepted part arrives, so an
        // all-rejected group leaves no empty set.
        foreach ((int group, HashSet<PartSaveData> psds) in partControlGroups)
        {
          foreach (PartSaveData _psd in psds)
          {
            PartSaveData psd = _psd;
            if (!Ship.Rules.TryUpgradePartSaveData(ref psd, psds))
              continue;
            if (!PartControlGroups.TryGetValue(group, out HashSet<PartSaveData> set))
              PartControlGroups.Add(group, set = new HashSet<PartSaveData>());
            set.Add(psd);
          }
        }
      }

      var uiToggles = reader.ReadOptionalFromPath<Dictionary<(PartSaveData part, ID<PartToggleGuiRules> localVar), int>>("PartUIToggleStates");
      if (uiToggles != null)
      {
        // The GUI rule id and all saved keys are passed to the upgrade, and the upgraded part is
        // paired with the same id again.
        foreach (var ((_part, localVar), state) in uiToggles)
        {
          var part = _part;
          if (!Ship.Rules.TryUpgradePartSaveData(ref part, localVar, uiToggles.Keys))
            continue;
          PartUIToggleStates.Add((part, localVar), state);
        }
      }
      var uiColors = reader.ReadOptionalFromPath<Dictionary<(PartSaveData part, ID<PartColorGuiRules> localVar), Color>>("PartUIColorValues");
      if (uiColors != null)
      {
        foreach (var ((_part, localVar), color) in uiColors)
        {
          var part = _part;
          if (!Ship.Rules.TryUpgradePartSaveData(ref part, localVar, uiColors.Keys))
            continue;
          PartUIColorValues.Add((part, localVar), color);
        }
      }

      var crewSourceRoles = reader.ReadOptionalFromPath<Dictionary<PartSaveData, int>>("CrewSourceRoles");
      if (crewSourceRoles != null)
      {
        foreach (var (psd, roleID) in crewSourceRoles)
        {
          // An unknown role drops the entry before any upgrade is tried.
          if (Ship.Roles.GetRoleByID(roleID) == null)
            continue;
          PartSaveData part = psd;
          if (!Ship.Rules.TryUpgradePartSaveData(ref part, crewSourceRoles.Keys))
            continue;
          CrewSourceRoles.Add(part, roleID);
        }
      }

      // Saved as lists per source; a rejected source skips all its targets, and each target is
      // upgraded against its own list.
      var crewSourceTargets = reader.ReadOptionalFromPath<Dictionary<PartSaveData, List<PartSaveData>>>("CrewSourceTargets");
      if (crewSourceTargets != null)
      {
        foreach (var (psd, otherPsds) in crewSourceTargets)
        {
          PartSaveData source = psd;
          if (!Ship.Rules.TryUpgradePartSaveData(ref source, crewSourceTargets.Keys))
            continue;
          foreach (PartSaveData _otherPsd in otherPsds)
          {
            PartSaveData other = _otherPsd;
            if (!Ship.Rules.TryUpgradePartSaveData(ref other, otherPsds))
              continue;
            CrewSourceTargets.Add(source, other);
          }
        }
      }

      var resourceSupplierTargets = reader.ReadOptionalFromPath<Dictionary<PartSaveData, List<PartSaveData>>>("ResourceSupplierTargets");
      if (resourceSupplierTargets != null)
      {
        foreach (var (psd, otherPsds) in resourceSupplierTargets)
        {
          PartSaveData source = psd;
          if (!Ship.Rules.TryUpgradePartSaveData(ref source, resourceSupplierTargets.Keys))
            continue;
          foreach (PartSaveData _otherPsd in otherPsds)
          {
            PartSaveData other = _otherPsd;
            if (!Ship.Rules.TryUpgradePartSaveData(ref other, otherPsds))
              continue;
            ResourceSupplierTargets.Add(source, other);
          }
        }
      }

      // Newer path maps each cell to a resource type; entries whose type is unknown or not
      // stackable are dropped, so saves with types that rules later remove still load.
      var flexResourceGridTypes = reader.ReadOptionalFromPath<Dictionary<IntVector2, ID<ResourceRules>>>("NewFlexResourceGridTypes");
      if (flexResourceGridTypes != null)
      {
        foreach (var (shipCell, size) in flexResourceGridTypes)
        {
          if (!GameApp.Rules.TryGetResourceRules(size, out var resourceRules) || !resourceRules.IsStackable)
            continue;

          FlexResourceGridTypes.Add(shipCell, size);
        }
      }
      else
      {
        // Older saves nested cells under part keys; they are flattened into one map, and a cell
        // listed under two parts keeps the type seen last because the indexer overwrites.
        var oldFlexResourceGridTypes = reader.ReadOptionalFromPath<Dictionary<PartSaveData, Dictionary<IntVector2, ID<ResourceRules>>>>("FlexResourceGridTypes");
        if (oldFlexResourceGridTypes != null)
        {
          foreach (var (psd, submap) in oldFlexResourceGridTypes)
          {
            PartSaveData part = psd;
            if (!Ship.Rules.TryUpgradePartSaveData(ref part, oldFlexResourceGridTypes.Keys))
              continue;
            foreach (var (shipCell, size) in submap)
            {
              if (!GameApp.Rules.TryGetResourceRules(size, out var resourceRules) || !resourceRules.IsStackable)
                continue;
              FlexResourceGridTypes[shipCell] = size;
            }
          }
        }
      }

      var resourceConsumptionToggles = reader.ReadOptionalFromPath<Dictionary<(PartSaveData, ID<PartComponentRules> componentID), bool>>("ResourceConsumptionToggles");
      if (resourceConsumptionToggles != null)
      {
        foreach (var ((psd, componentID), state) in resourceConsumptionToggles)
        {
          PartSaveData part = psd;
          if (!Ship.Rules.TryUpgradePartSaveData(ref part, componentID, resourceConsumptionToggles.Keys))
            continue;
          ResourceConsumptionToggles.Add((part, componentID), state);
        }
      }
      var resourceSupplyToggles = reader.ReadOptionalFromPath<Dictionary<(PartSaveData, ID<PartComponentRules> componentID), bool>>("ResourceSupplyToggles");
      if (resourceSupplyToggles != null)
      {
        foreach (var ((psd, componentID), state) in resourceSupplyToggles)
        {
          PartSaveData part = psd;
          if (!Ship.Rules.TryUpgradePartSaveData(ref part, componentID, resourceSupplyToggles.Keys))
            continue;
          ResourceSupplyToggles.Add((part, componentID), state);
        }
      }
      // The target part is upgraded with the overload that takes no context set, and a rejected
      // target drops the whole entry.
      var weaponSelfTargets = reader.ReadOptionalFromPath<ReversibleDictionary<(PartSaveData, ID<PartComponentRules> componentID), PartSaveData>>("WeaponSelfTargets");
      if (weaponSelfTargets != null)
      {
        foreach (var ((_psd, componentID), _targetPsd) in weaponSelfTargets)
        {
          PartSaveData psd = _psd;
          if (!Ship.Rules.TryUpgradePartSaveData(ref psd, componentID, weaponSelfTargets.Keys))
            continue;
          PartSaveData targetPsd = _targetPsd;
          if (!Ship.Rules.TryUpgradePartSaveData(ref targetPsd, out _))
            continue;
          WeaponSelfTargets.Add((psd, componentID), targetPsd);
        }
      }
      var weaponShipRelativeTargets = reader.ReadOptionalFromPath<Dictionary<(PartSaveData, ID<PartComponentRules> componentID), Vector2>>("WeaponShipRelativeTargets");
      if (weaponShipRelativeTargets != null)
      {
        foreach (var ((_psd, componentID), pos) in weaponShipRelativeTargets)
        {
          PartSaveData psd = _psd;
          if (!Ship.Rules.TryUpgradePartSaveData(ref psd, componentID, weaponShipRelativeTargets.Keys))
            continue;
          WeaponShipRelativeTargets.Add((psd, componentID), pos);
        }
      }
      var weaponDirectControlBindings = reader.ReadOptionalFromPath<Dictionary<(PartSaveData, ID<PartComponentRules> componentID), int?>>("WeaponDirectControlBindings");
      if (weaponDirectControlBindings != null)
      {
        foreach (var ((_psd, componentID), bindingNum) in weaponDirectControlBindings)
        {
          PartSaveData psd = _psd;
          if (!Ship.Rules.TryUpgradePartSaveData(ref psd, componentID, weaponDirectControlBindings.Keys))
            continue;
          WeaponDirectControlBindings.Add((psd, componentID), bindingNum);
        }
      }

      // Clamping runs after every read so both saved and default colors land within the roof
      // rules' ranges.
      var rules = Ship.Rules.Roofs;
      RoofBaseColor = RoofBaseColor.Clamp(rules.BaseColorSRange, rules.BaseColorVRange, rules.BaseTextureARange);
      for (int i = 0; i < RoofDecalColors.Length; i++)
      {
        // The third clamp argument depends only on whether the decal's alpha is above zero: A of 0
        // passes 0, any larger A passes 1.
        var range = (RoofDecalColors[i].A > 0 ? 1 : 0);
        RoofDecalColors[i] = RoofDecalColors[i].Clamp(rules.DecalsSRange, rules.DecalsVRange, range);
      }
    }

    /// <summary>
    /// Written in the same order ReadFrom reads: reflective properties first, then the explicit
    /// paths.
    /// </summary>
    public void WriteTo(GenericSerialWriter writer)
    {
      if (writer == null)
        throw new ArgumentNullException(nameof(writer));

      writer.ReflectiveWrite(this);
      // Stores the texture's file name without extension, or an empty string when there is none.
      writer.WriteToPath("RoofBaseTexture", RoofBaseTexture?.CreateParams.FilePath.FilenameWithoutExtension ?? "");

      for (int i = 0; i < RoofDecalColors.Length; i++)
        writer.WriteToPath($"RoofDecalColor{i + 1}", RoofDecalColors[i]);

      // Written as-is, with no stale-part filtering since its values are group numbers.
      writer.WriteToPath("ControlGroupsByPlayer", ControlGroupsByPlayer);

      // A group whose parts are all stale is left out entirely, because its set is created only
      // for the first kept part.
      var savePartControlGroups = new Dictionary<int, HashSet<PartSaveData>>();
      foreach (var (group, psds) in PartControlGroups)
      {
        foreach (PartSaveData psd in psds)
        {
          // A part counts as live if it resolves exactly in any of the three collections, so
          // destroyed parts keep their metadata in the save.
          if (Ship.Parts.GetExactPart(psd) == null && Ship.BlueprintParts.GetExactPart(psd) == null && Ship.DestroyedParts.GetExactPart(psd) == null)
            continue; // don't save stale ones
          if (!savePartControlGroups.TryGetValue(group, out var set))
            savePartControlGroups.Add(group, set = new HashSet<PartSaveData>());
          set.Add(psd);
        }
      }
      writer.WriteToPath("PartControlGroups", savePartControlGroups);

      var savePartUIToggleStates = new Dictionary<(PartSaveData part, ID<PartToggleGuiRules> localVar), int>();
      foreach (var ((psd, localVar), state) in PartUIToggleStates)
      {
        if (Ship.Parts.GetExactPart(psd) == null && Ship.BlueprintParts.GetExactPart(psd) == null && Ship.DestroyedParts.GetExactPart(psd) == null)
          continue; // don't save stale ones
        savePartUIToggleStates.Add((psd, localVar), state);
      }
      writer.WriteToPath("PartUIToggleStates", savePartUIToggleStates);

      var savePartUIColorValues = new Dictionary<(PartSaveData part, ID<PartColorGuiRules> localVar), Color>();
      foreach (var ((psd, localVar), color) in PartUIColorValues)
      {
        if (Ship.Parts.GetExactPart(psd) == null && Ship.BlueprintParts.GetExactPart(psd) == null && Ship.DestroyedParts.GetExactPart(psd) == null)
          continue; // don't save stale ones
        savePartUIColorValues.Add((psd, localVar), color);
      }
      writer.WriteToPath("PartUIColorValues", savePartUIColorValues);

      var saveCrewSourceRoles = new Dictionary<PartSaveData, int>();
      foreach (var (psd, roleID) in CrewSourceRoles)
      {
        if (Ship.Roles.GetRoleByID(roleID) == null)
          continue; // don't save stale role IDs or crew sources with unassigned roles (they won't be saved, so they'd disappear anyway)
        if (Ship.Parts.GetExactPart(psd) == null && Ship.BlueprintParts.GetExactPart(psd) == null && Ship.DestroyedParts.GetExactPart(psd) == null)
          continue; // don't save stale ones
        saveCrewSourceRoles.Add(psd, roleID);
      }
      writer.WriteToPath("CrewSourceRoles", saveCrewSourceRoles);

      var saveCrewSourceTargets = new Dictionary<PartSaveData, List<PartSaveData>>();
      // The pairs are regrouped into one list per source, the shape ReadFrom expects; a pair is
      // dropped if either end is stale.
      foreach (var (psd, otherPsd) in CrewSourceTargets)
      {
        if (Ship.Parts.GetExactPart(psd) == null && Ship.BlueprintParts.GetExactPart(psd) == null && Ship.DestroyedParts.GetExactPart(psd) == null)
          continue; // don't save stale ones
        if (Ship.Parts.GetExactPart(otherPsd) == null && Ship.BlueprintParts.GetExactPart(otherPsd) == null && Ship.DestroyedParts.GetExactPart(otherPsd) == null)
          continue; // don't save stale ones
        if (!saveCrewSourceTargets.TryGetValue(psd, out var list))
          saveCrewSourceTargets.Add(psd, list = new List<PartSaveData>());
        list.Add(otherPsd);
      }
      writer.WriteToPath("CrewSourceTargets", saveCrewSourceTargets);

      var saveResourceSupplierTargets = new Dictionary<PartSaveData, List<PartSaveData>>();
      foreach (var (psd, otherPsd) in ResourceSupplierTargets)
      {
        if (Ship.Parts.GetExactPart(psd) == null && Ship.BlueprintParts.GetExactPart(psd) == null && Ship.DestroyedParts.GetExactPart(psd) == null)
          continue; // don't save stale ones
        if (Ship.Parts.GetExactPart(otherPsd) == null && Ship.BlueprintParts.GetExactPart(otherPsd) == null && Ship.DestroyedParts.GetExactPart(otherPsd) == null)
          continue; // don't save stale ones
        if (!saveResourceSupplierTargets.TryGetValue(psd, out var list))
          saveResourceSupplierTargets.Add(psd, list = new List<PartSaveData>());
        list.Add(otherPsd);
      }
      writer.WriteToPath("ResourceSupplierTargets", saveResourceSupplierTargets);

      // Always written under the newer key, so the older per-part layout is only ever read.
      writer.WriteToPath("NewFlexResourceGridTypes", FlexResourceGridTypes);

      var saveResourceConsumptionToggles = new Dictionary<(PartSaveData, ID<PartComponentRules> componentID), bool>();
      foreach (var ((psd, componentID), state) in ResourceConsumptionToggles)
      {
        if (Ship.Parts.GetExactPart(psd) == null && Ship.BlueprintParts.GetExactPart(psd) == null && Ship.DestroyedParts.GetExactPart(psd) == null)
          continue; // don't save stale ones
        saveResourceConsumptionToggles.Add((psd, componentID), state);
      }
      writer.WriteToPath("ResourceConsumptionToggles", saveResourceConsumptionToggles);

      var saveResourceSupplyToggles = new Dictionary<(PartSaveData, ID<PartComponentRules> componentID), bool>();
      foreach (var ((psd, componentID), state) in ResourceSupplyToggles)
      {
        if (Ship.Parts.GetExactPart(psd) == null && Ship.BlueprintParts.GetExactPart(psd) == null && Ship.DestroyedParts.GetExactPart(psd) == null)
          continue; // don't save stale ones
        saveResourceSupplyToggles.Add((psd, componentID), state);
      }
      writer.WriteToPath("ResourceSupplyToggles", saveResourceSupplyToggles);

      // Both the weapon part and its target part must resolve for the entry to be written.
      var weaponSelfTargets = new ReversibleDictionary<(PartSaveData, ID<PartComponentRules> componentID), PartSaveData>();
      foreach (var ((psd, componentID), targetPsd) in WeaponSelfTargets)
      {
        if (Ship.Parts.GetExactPart(psd) == null && Ship.BlueprintParts.GetExactPart(psd) == null && Ship.DestroyedParts.GetExactPart(psd) == null)
          continue; // don't save stale ones
        if (Ship.Parts.GetExactPart(targetPsd) == null && Ship.BlueprintParts.GetExactPart(targetPsd) == null && Ship.DestroyedParts.GetExactPart(targetPsd) == null)
          continue; // don't save stale ones
        weaponSelfTargets.Add((psd, componentID), targetPsd);
      }
      writer.WriteToPath("WeaponSelfTargets", weaponSelfTargets);

      var weaponShipRelativeTargets = new Dictionary<(PartSaveData, ID<PartComponentRules> componentID), Vector2>();
      foreach (var ((psd, componentID), pos) in WeaponShipRelativeTargets)
      {
        if (Ship.Parts.GetExactPart(psd) == null && Ship.BlueprintParts.GetExactPart(psd) == null && Ship.DestroyedParts.GetExactPart(psd) == null)
          continue; // don't save stale ones
        weaponShipRelativeTargets.Add((psd, componentID), pos);
      }
      writer.WriteToPath("WeaponShipRelativeTargets", weaponShipRelativeTargets);

      var weaponDirectControlBindings = new Dictionary<(PartSaveData, ID<PartComponentRules> componentID), int?>();
      foreach (var ((psd, componentID), key) in WeaponDirectControlBindings)
      {
        if (Ship.Parts.GetExactPart(psd) == null && Ship.BlueprintParts.GetExactPart(psd) == null && Ship.DestroyedParts.GetExactPart(psd) == null)
          continue; // don't save stale ones
        weaponDirectControlBindings.Add((psd, componentID), key);
      }
      writer.WriteToPath("WeaponDirectControlBindings", weaponDirectControlBindings);
    }

    /// <summary>
    /// Copies the decal colors into this object's own array slot by slot, while the roof texture
    /// object itself is shared with the other metadata.
    /// </summary>
    public void CopyAestheticsFrom(ShipMetadata other)
    {
      if (other == null) throw new ArgumentNullException(nameof(other));

      RoofBaseTexture = other.RoofBaseTexture;
      RoofBaseColor = other.RoofBaseColor;
      for (int i = 0; i < RoofDecalColors.Length; i++)
        RoofDecalColors[i] = other.RoofDecalColors[i];

      PaintMirrorEnabled = other.PaintMirrorEnabled;
      PaintMirrorAxis = other.PaintMirrorAxis;
      PaintCenterlineX = other.PaintCenterlineX;
      PaintCenterlineY = other.PaintCenterlineY;
      PaintCenterlineNESW = other.PaintCenterlineNESW;
      PaintCenterlineNWSE = other.PaintCenterlineNWSE;
    }

    /// <summary>
    /// Copies part keys as they are, without upgrade or stale filtering. Control groups are merged
    /// as a union, but the other tables use Add, and the dictionary tables throw if a copied key
    /// already exists here.
    /// </summary>
    public void CopyPartMetadataFrom(ShipMetadata other)
    {
      if (other == null) throw new ArgumentNullException(nameof(other));

      BuildMirrorEnabled = other.BuildMirrorEnabled;
      BuildMirrorAxis = other.BuildMirrorAxis;
      BuildCenterlineX = other.BuildCenterlineX;
      BuildCenterlineY = other.BuildCenterlineY;
      BuildCenterlineNESW = other.BuildCenterlineNESW;
      BuildCenterlineNWSE = other.BuildCenterlineNWSE;

      foreach (var (group, psds) in other.PartControlGroups)
      {
        foreach (PartSaveData psd in psds)
        {
          if (!PartControlGroups.TryGetValue(group, out var set))
            PartControlGroups.Add(group, set = new HashSet<PartSaveData>());
          set.Add(psd);
        }
      }

      foreach (var (key, val) in other.PartUIToggleStates)
        PartUIToggleStates.Add(key, val);
      foreach (var (key, val) in other.PartUIColorValues)
        PartUIColorValues.Add(key, val);

      foreach (var (psd, roleID) in other.CrewSourceRoles)
        CrewSourceRoles.Add(psd, roleID);
      foreach (var (psd, otherPsd) in other.CrewSourceTargets)
        CrewSourceTargets.Add(psd, otherPsd);
      foreach (var (psd, otherPsd) in other.ResourceSupplierTargets)
        ResourceSupplierTargets.Add(psd, otherPsd);
      foreach (var (shipCell, size) in other.FlexResourceGridTypes)
        FlexResourceGridTypes.Add(shipCell, size);
      foreach (var (key, state) in other.ResourceConsumptionToggles)
        ResourceConsumptionToggles.Add(key, state);
      foreach (var (key, state) in other.ResourceSupplyToggles)
        ResourceSupplyToggles.Add(key, state);
      foreach (var (key, targetPsd) in other.WeaponSelfTargets)
        WeaponSelfTargets.Add(key, targetPsd);
      foreach (var (key, pos) in other.WeaponShipRelativeTargets)
        WeaponShipRelativeTargets.Add(key, pos);
      foreach (var (key, bindingNum) in other.WeaponDirectControlBindings)
        WeaponDirectControlBindings.Add(key, bindingNum);

      FormationOrder = other.FormationOrder;

      // FlightDirection is assigned directly, while the attack defaults are rebuilt from their
      // Confirmed values only, so any pending values on the other ship are not carried over.
      FlightDirection = other.FlightDirection;
      DefaultAttackRadius = new MPValue<float?>(other.DefaultAttackRadius.Confirmed);
      DefaultAttackRotation = new MPValue<Direction?>(other.DefaultAttackRotation.Confirmed);
      DefaultAttackFollowAngle = new MPValue<Direction?>(other.DefaultAttackFollowAngle.Confirmed);

      // New collections are built so later edits on either ship do not affect the other; a null
      // source stays null.
      BannedResourceTypes = other.BannedResourceTypes != null ? new HashSet<ID<ResourceRules>>(other.BannedResourceTypes) : null;
      ResourceLimits = other.ResourceLimits != null ? new Dictionary<ID<ResourceRules>, MPValue<int>>(other.ResourceLimits) : null;
    }

    /// <summary>
    /// Applies the same staleness test as WriteTo, but removes entries from the live tables instead
    /// of filtering a copy.
    /// </summary>
    public void CullPartMetadata()
    {
      // Stale part keys are removed from each group first, then a group left with no parts is
      // removed as well.
      PartControlGroups.RemoveAll(kvp =>
      {
        kvp.Value.RemoveWhere(psd => Ship.Parts.GetExactPart(psd) == null && Ship.BlueprintParts.GetExactPart(psd) == null && Ship.DestroyedParts.GetExactPart(psd) == null);
        return kvp.Value.Count == 0;
      });

      PartUIToggleStates.RemoveAll(kvp =>
      {
        var (psd, localVar) = kvp.Key;
        return Ship.Parts.GetExactPart(psd) == null && Ship.BlueprintParts.GetExactPart(psd) == null && Ship.DestroyedParts.GetExactPart(psd) == null;
      });
      CrewSourceRoles.RemoveAll(kvp =>
      {
        var (psd, roleID) = kvp;
        // && binds tighter than ||, so an entry goes when its role is unknown or when its part is
        // missing from all three collections.
        return Ship.Roles.GetRoleByID(roleID) == null || Ship.Parts.GetExactPart(psd) == null && Ship.BlueprintParts.GetExactPart(psd) == null && Ship.DestroyedParts.GetExactPart(psd) == null;
      });
      CrewSourceTargets.RemoveAll(kvp =>
      {
        var (source, other) = kvp;
        // A pair is removed if either its source or its target is stale.
        return Ship.Parts.GetExactPart(source) == null && Ship.BlueprintParts.GetExactPart(source) == null && Ship.DestroyedParts.GetExactPart(source) == null ||
               Ship.Parts.GetExactPart(other) == null && Ship.BlueprintParts.GetExactPart(other) == null && Ship.DestroyedParts.GetExactPart(other) == null;
      });
      ResourceSupplierTargets.RemoveAll(kvp =>
      {
        var (source, other) = kvp;
        return Ship.Parts.GetExactPart(source) == null && Ship.BlueprintParts.GetExactPart(source) == null && Ship.DestroyedParts.GetExactPart(source) == null ||
               Ship.Parts.GetExactPart(other) == null && Ship.BlueprintParts.GetExactPart(other) == null && Ship.DestroyedParts.GetExactPart(other) == null;
      });
      ResourceConsumptionToggles.RemoveAll(kvp =>
      {
        var (psd, componentID) = kvp.Key;
        return Ship.Parts.GetExactPart(psd) == null && Ship.BlueprintParts.GetExactPart(psd) == null && Ship.DestroyedParts.GetExactPart(psd) == null;
      });
      ResourceSupplyToggles.RemoveAll(kvp =>
      {
        var (psd, componentID) = kvp.Key;
        return Ship.Parts.GetExactPart(psd) == null && Ship.BlueprintParts.GetExactPart(psd) == null && Ship.DestroyedParts.GetExactPart(psd) == null;
      });
      WeaponSelfTargets.RemoveAll(kvp =>
      {
        var (psd, componentID) = kvp.Key;
        if (Ship.Parts.GetExactPart(psd) == null && Ship.BlueprintParts.GetExactPart(psd) == null && Ship.DestroyedParts.GetExactPart(psd) == null)
          return true;
        var targetPSD = kvp.Value;
        if (Ship.Parts.GetExactPart(targetPSD) == null && Ship.BlueprintParts.GetExactPart(targetPSD) == null && Ship.DestroyedParts.GetExactPart(targetPSD) == null)
          return true;
        return false;
      });
      WeaponShipRelativeTargets.RemoveAll(kvp =>
      {
        var (psd, componentID) = kvp.Key;
        if (Ship.Parts.GetExactPart(psd) == null && Ship.BlueprintParts.GetExactPart(psd) == null && Ship.DestroyedParts.GetExactPart(psd) == null)
          return true;
        return false;
      });
      WeaponDirectControlBindings.RemoveAll(kvp =>
      {
        var (psd, componentID) = kvp.Key;
        return Ship.Parts.GetExactPart(psd) == null && Ship.BlueprintParts.GetExactPart(psd) == null && Ship.DestroyedParts.GetExactPart(psd) == null;
      });
    }

    /// <summary>
    /// The texture is reduced to its file name without extension, or an empty string, as in
    /// WriteTo.
    /// </summary>
    public PaintScheme GetPaintScheme()
    {
      return new PaintScheme(RoofBaseColor, RoofBaseTexture?.CreateParams.FilePath.FilenameWithoutExtension ?? "", RoofDecalColors);
    }

    /// <summary>
    /// Each flag picks which part of the scheme is applied; the texture is looked up by name
    /// through the roof rules. Unlike ReadFrom, no color clamping is done here.
    /// </summary>
    public void SetPaintScheme(PaintScheme ps, bool setRoofBaseColor = true, bool setRoofBaseTexture = true, bool setRoofDecalColors = true)
    {
      if (ps == null) throw new ArgumentNullException(nameof(ps));

      if (setRoofBaseColor) RoofBaseColor = ps.RoofBaseColor;
      if (setRoofBaseTexture) RoofBaseTexture = Ship.Rules.Roofs.GetRoofTexture(ps.RoofBaseTexture);
      if (setRoofDecalColors)
      {
        // The scheme's decal color array must hold at least three entries.
        for (int i = 0; i < RoofDecalColors.Length; i++)
          RoofDecalColors[i] = ps.RoofDecalColors[i];
      }
    }

    /// <summary>
    /// A plain flag with no [Serialize] attribute; nothing in this class sets it, so callers manage
    /// it.
    /// </summary>
    public bool HasUnsavedChanges
    {
      get => p_hasUnsavedChanges;
      set => p_hasUnsavedChanges = value;
    }

    /// <summary>
    /// Returns null for a cell with no stored resource type.
    /// </summary>
    public ID<ResourceRules>? GetFlexResourceGridType(IntVector2 shipCell)
    {
      if (FlexResourceGridTypes.TryGetValue(shipCell, out var size))
        return size;
      return null;
    }

    /// <summary>
    /// Passing null clears the cell's entry; e.g. setting a type and then null leaves the cell with
    /// no entry, so GetFlexResourceGridType returns null again.
    /// </summary>
    public void SetFlexResourceGridType(IntVector2 shipCell, ID<ResourceRules>? resourceType)
    {
      if (resourceType != null)
        FlexResourceGridTypes[shipCell] = resourceType.GetValueOrDefault();
      else
        FlexResourceGridTypes.Remove(shipCell);
    }

    /// <summary>
    /// Appends to the caller's collection without clearing it, and only adds parts found in
    /// Ship.Parts, so blueprint and destroyed parts in the group are skipped.
    /// </summary>
    public void GetPartsInControlGroup(int group, ICollection<Part> found, Predicate<Part> condition = null)
    {
      if (found == null) throw new ArgumentNullException(nameof(found));

      if (PartControlGroups.TryGetValue(group, out var psds))
      {
        foreach (var psd in psds)
        {
          var part = Ship.Parts.GetExactPart(psd);
          if (part != null && (condition == null || condition(part)))
            found.Add(part);
        }
      }
    }

    /// <summary>
    /// Makes the part's membership match the given groups exactly; e.g. a part in groups 1 and 2
    /// given {2, 3} is removed from 1, stays in 2, and is added to 3, creating that set if needed.
    /// A null set removes it from every group, and emptied sets remain.
    /// </summary>
    public void SetPartControlGroups(PartSaveData part, HashSet<int> groups)
    {
      // Remove part from all control groups not in our list
      foreach (var (group, psds) in PartControlGroups)
      {
        if (groups != null && groups.Contains(group))
          continue;
        psds.Remove(part);
      }
     
      if (groups != null)
      { 
        // Add part to all control groups in our list
        foreach (int group in groups)
        {
          if (!PartControlGroups.TryGetValue(group, out var psds))
            PartControlGroups.Add(group, psds = new HashSet<PartSaveData>());
          psds.Add(part);
        }
      }
    }

    /// <summary>
    /// A null player list means a single-player game and adds the group under the default key.
    /// Otherwise only human, non-observer players who can command this ship get it; an empty list
    /// adds nothing.
    /// </summary>
    public void AddControlGroupForCommandablePlayers(int group, List<MPPlayerInit> players, GameModeManager gameMode)
    {
      if (gameMode == null) throw new ArgumentNullException(nameof(gameMode));

      void _AddGroup(MetadataPlayerKey playerKey)
      {
        if (!ControlGroupsByPlayer.TryGetValue(playerKey, out var groups))
          ControlGroupsByPlayer.Add(playerKey, groups = new HashSet<int>());
        groups.Add(group);
      }

      if (players != null)
      {
        foreach (var mppi in players)
        {
          if (!mppi.IsObserver && mppi.IsHuman)
          {
            // The player ID is mapped to a game player index because commandability is checked by
            // index, while the key comes from the game mode.
            int playerIndex = gameMode.Game.GetPlayerState(mppi.PlayerID).Index;
            if (Ship.Commands.IsCommandableBy(playerIndex))
              _AddGroup(gameMode.GetMetadataPlayerKey(mppi.PlayerID));
          }
        }
      }
      else
      { 
        _AddGroup(default(MetadataPlayerKey)); // Non-multiplayer game
      }
    }

    /// <summary>
    /// Any MirrorClass other than Build or Paint throws.
    /// </summary>
    public bool GetMirrorEnabled(MirrorClass mirrorClass)
    {
      switch (mirrorClass)
      {
        case MirrorClass.Build: return BuildMirrorEnabled;
        case MirrorClass.Paint: return PaintMirrorEnabled;
        default: throw new ArgumentOutOfRangeException(nameof(mirrorClass), mirrorClass, null);
      }
    }

    public MirrorAxis GetMirrorAxis(MirrorClass mirrorClass)
    {
      switch (mirrorClass)
      {
        case MirrorClass.Build: return BuildMirrorAxis;
        case MirrorClass.Paint: return PaintMirrorAxis;
        default: throw new ArgumentOutOfRangeException(nameof(mirrorClass), mirrorClass, null);
      }
    }

    /// <summary>
    /// Each centerline uses the stored override first, then the bounds of the relevant parts, then
    /// the rule maximum when there are no parts; build centerlines use blueprint parts, paint
    /// centerlines use built parts.
    /// </summary>
    public IntRange GetBuildCenterlineX() => BuildCenterlineX ?? Ship.BlueprintParts.BoundingRect?.XRange ?? Ship.Rules.MaxBorders.XRange;
    public IntRange GetBuildCenterlineY() => BuildCenterlineY ?? Ship.BlueprintParts.BoundingRect?.YRange ?? Ship.Rules.MaxBorders.YRange;
    /// <summary>
    /// For the diagonal axes, NESW takes the X range of the diagonal bounds and NWSE takes the Y
    /// range.
    /// </summary>
    public IntRange GetBuildCenterlineNESW() => BuildCenterlineNESW ?? Ship.BlueprintParts.DiagonalBounds?.XRange ?? Ship.Rules.MaxDiagonalBorders.XRange;
    public IntRange GetBuildCenterlineNWSE() => BuildCenterlineNWSE ?? Ship.BlueprintParts.DiagonalBounds?.YRange ?? Ship.Rules.MaxDiagonalBorders.YRange;
    public IntRange GetPaintCenterlineX() => PaintCenterlineX ?? Ship.Parts.BoundingRect?.XRange ?? Ship.Rules.MaxBorders.XRange;
    public IntRange GetPaintCenterlineY() => PaintCenterlineY ?? Ship.Parts.BoundingRect?.YRange ?? Ship.Rules.MaxBorders.YRange;
    public IntRange GetPaintCenterlineNESW() => PaintCenterlineNESW ?? Ship.Parts.DiagonalBounds?.XRange ?? Ship.Rules.MaxDiagonalBorders.XRange;
    public IntRange GetPaintCenterlineNWSE() => PaintCenterlineNWSE ?? Ship.Parts.DiagonalBounds?.YRange ?? Ship.Rules.MaxDiagonalBorders.YRange;

    /// <summary>
    /// Routes to the build or paint getter, so the same fallback chain applies; other values throw.
    /// </summary>
    public IntRange GetCenterlineX(MirrorClass mirrorClass)
    {
      switch (mirrorClass)
      {
        case MirrorClass.Build: return GetBuildCenterlineX();
        case MirrorClass.Paint: return GetPaintCenterlineX();
        default: throw new ArgumentOutOfRangeException(nameof(mirrorClass), mirrorClass, null);
      }
    }

    public IntRange GetCenterlineY(MirrorClass mirrorClass)
    {
      switch (mirrorClass)
      {
        case MirrorClass.Build: return GetBuildCenterlineY();
        case MirrorClass.Paint: return GetPaintCenterlineY();
        default: throw new ArgumentOutOfRangeException(nameof(mirrorClass), mirrorClass, null);
      }
    }

    public IntRange GetCenterlineNESW(MirrorClass mirrorClass)
    {
      switch (mirrorClass)
      {
        case MirrorClass.Build: return GetBuildCenterlineNESW();
        case MirrorClass.Paint: return GetPaintCenterlineNESW();
        default: throw new ArgumentOutOfRangeException(nameof(mirrorClass), mirrorClass, null);
      }
    }

    public IntRange GetCenterlineNWSE(MirrorClass mirrorClass)
    {
      switch (mirrorClass)
      {
        case MirrorClass.Build: return GetBuildCenterlineNWSE();
        case MirrorClass.Paint: return GetPaintCenterlineNWSE();
        default: throw new ArgumentOutOfRangeException(nameof(mirrorClass), mirrorClass, null);
      }
    }

    /// <summary>
    /// A null ban set means nothing is banned.
    /// </summary>
    public bool IsResourceTypeBanned(ID<ResourceRules> resourceType) => BannedResourceTypes?.Contains(resourceType) ?? false;
    /// <summary>
    /// int.MaxValue stands for no limit, returned when there is no table or no entry; otherwise
    /// valueType chooses which view of the MPValue is read.
    /// </summary>
    public int GetResourceLimit(ID<ResourceRules> resourceType, MPValueType valueType) => ResourceLimits != null && ResourceLimits.TryGetValue(resourceType, out var val) ? val.GetValue(valueType) : int.MaxValue;
    public bool HasResourceLimit(ID<ResourceRules> resourceType, MPValueType valueType) => GetResourceLimit(resourceType, valueType) < int.MaxValue;

    /// <summary>
    /// int.MaxValue means remove the limit. A confirmed call replaces or removes the whole entry.
    /// An unconfirmed call keeps the old confirmed value, e.g. a confirmed limit of 50 cleared
    /// unconfirmed becomes (int.MaxValue, confirmed 50) instead of vanishing.
    /// </summary>
    public void SetResourceLimit(ID<ResourceRules> resourceType, int limit, bool confirmed)
    {
      if (limit != int.MaxValue)
      {
        ResourceLimits ??= new Dictionary<ID<ResourceRules>, MPValue<int>>();
        if (confirmed)
          ResourceLimits[resourceType] = new MPValue<int>(limit);
        else
        {
          int oldConfirmed = ResourceLimits.TryGetValue(resourceType, out var oldMPV) ? oldMPV.Confirmed : int.MaxValue;
          ResourceLimits[resourceType] = new MPValue<int>(limit, confirmed: oldConfirmed);
        }
      }
      else if (ResourceLimits != null)
      {
        if (confirmed)
          ResourceLimits.Remove(resourceType);
        else
        {
          // Without an existing confirmed limit there is nothing pending to keep, so the entry is
          // dropped.
          int oldConfirmed = ResourceLimits.TryGetValue(resourceType, out var oldMPV) ? oldMPV.Confirmed : int.MaxValue;
          if (oldConfirmed != int.MaxValue)
            ResourceLimits[resourceType] = new MPValue<int>(int.MaxValue, confirmed: oldConfirmed);
          else
            ResourceLimits.Remove(resourceType);
        }

        // An empty table is reset to null, so no limits and an empty table look the same to the
        // getters and to saving.
        if (ResourceLimits.Count == 0)
          ResourceLimits = null;
      }
    }

    /// <summary>
    /// Returns null, not an empty set, when the setting is off, so callers must handle null.
    /// Otherwise it holds every stackable resource type that is not banned.
    /// </summary>
    public HashSet<ID<ResourceRules>> GetAutoCollectResourceTypes()
    {
      HashSet<ID<ResourceRules>> set = null;

      if (Settings.AutoCollectNuggets)
      {
        set ??= new HashSet<ID<ResourceRules>>();
        foreach (var rules in GameApp.Rules.Resources)
          if (rules.IsStackable && !IsResourceTypeBanned(rules.ID))
            set.Add(rules.ID);
      }

      return set;
    }

    /// <summary>
    /// Static, so it can check a name before any ship exists; null throws, and a name is valid only
    /// if the file-name filter accepts every character.
    /// </summary>
    public static bool IsValidShipName(string shipName)
    {
      if (shipName == null) throw new ArgumentNullException(nameof(shipName));

      return shipName.All(c => CharFilters.FileName(c) != 0);
    }
  }
}
