/*
 * Builds a Ship from a saved object-bits node and returns it. The name and ship rules are read
 * first, and the ship is constructed from them. Optional metadata fields follow, each guarded by
 * ContainsChild, so a missing key keeps whatever the constructor set. Every per-part map is keyed
 * by PartSaveData: each key passes through TryUpgradePartSaveData, entries it rejects are dropped,
 * and the rest are shifted by the same offset as the parts. Parts and doors then load in sorted ID
 * order, physical state is matched to blueprints unless blueprintsOnly is set, decal layers load
 * next, and weapons are aimed last.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Paint;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.ObjectBits;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships
{
	internal partial class Ship : SimObject, IGenericSerializable, ITarget, IFocusTarget, IFrameOfReference, IFrameOfRotation, IDeletableSimObject, ITransformableSimObject, ISelectableSimObject
	{
		/// <summary>
		/// The only exception thrown directly here is for a null node. playerIndex, randSeed and id
		/// go straight to the constructor. spawnWithCrew and builtByPlayer are used only when
		/// blueprintsOnly is false, because they feed MatchPhysicalToBlueprints.
		/// </summary>
		public static Ship Load(OBNode node, string shipName, int playerIndex = 0, bool blueprintsOnly = false, bool centerOnZero = false, bool spawnWithCrew = true, bool initializeToMax = false, bool builtByPlayer = false, ulong? randSeed = null, ObjectID id = default)
		{
			if (node is null)
				throw new ArgumentNullException(nameof(node));
			// A non-empty shipName argument is used as given and is not sanitized. Only a null or
			// empty argument falls back, first to the sanitized saved Name and then to the
			// localized default name.
			if (string.IsNullOrEmpty(shipName))
			{
				if (node.ContainsChild("Name"))
					shipName = TextUtils.SanitizeShipName(GameApp.ObjectBitsSerializer.ReadFromPath<string>(node, "Name"));
				else
					shipName = Strings.GetText("Misc/DefaultShipName");
			}
			ShipRules shipRules;
			// A save without ShipRulesID gets the first entry of GameApp.Rules.Ships.
			if (!node.ContainsChild("ShipRulesID"))
				shipRules = GameApp.Rules.Ships[0];
			else
			{
				ID<ShipRules> shipRulesID = GameApp.ObjectBitsSerializer.Read<ID<ShipRules>>(node["ShipRulesID"]);
				shipRules = GameApp.Rules.GetShipRules(shipRulesID);
			}
			// The ship must exist before the reads below, because every later value is written
			// into its Metadata, Roles, blueprints or decal layers.
			Ship ship = new Ship(shipRules, shipName, playerIndex, randSeed, false, id);
			// A missing Author or Description becomes an empty string.
			ship.Metadata.Author = GameApp.ObjectBitsSerializer.ReadOptionalFromPath(node, "Author", "");
			ship.Metadata.Description = GameApp.ObjectBitsSerializer.ReadOptionalFromPath(node, "Description", "");
			if (node.ContainsChild("Roles"))
				ship.Roles.ReadFrom(GameApp.ObjectBitsSerializer.CreateGenericSerialReader(node["Roles"]));
			// Guarantees at least one role even when Roles is absent or stored empty. The
			// CrewSourceRoles entries below survive only if their role ID is found in this list.
			if (ship.Roles.Count == 0)
				ship.Roles.AddDefaultExistingShipRole();
			if (node.ContainsChild("RoofBaseColor"))
				ship.Metadata.RoofBaseColor = GameApp.ObjectBitsSerializer.Read<Color>(node["RoofBaseColor"]);
			// Unlike the other fields, the roof texture reader is built on the whole node, and the
			// key name is passed to the roof rules.
			ship.Metadata.RoofBaseTexture = shipRules.Roofs.ReadRoofTexture(GameApp.ObjectBitsSerializer.CreateGenericSerialReader(node), "RoofBaseTexture");
			// Keys are 1-based, so slot 0 reads RoofDecalColor1. A missing key takes the rules'
			// default for the same slot, so every slot is written. DefaultDecalsColors must
			// therefore be at least as long as RoofDecalColors.
			for (int index = 0; index < ship.Metadata.RoofDecalColors.Length; ++index)
			{
				string key = "RoofDecalColor" + (index + 1);
				if (node.ContainsChild(key))
					ship.Metadata.RoofDecalColors[index] = GameApp.ObjectBitsSerializer.Read<Color>(node[key]);
				else
					ship.Metadata.RoofDecalColors[index] = ship.Rules.Roofs.DefaultDecalsColors[index];
			}
			// FlightDirection and the three DefaultAttack values are wrapped in MPValue. The other
			// metadata fields here are assigned directly.
			if (node.ContainsChild("FlightDirection"))
				ship.Metadata.FlightDirection = new MPValue<ShipFlightDirection>(GameApp.ObjectBitsSerializer.Read<ShipFlightDirection>(node["FlightDirection"]));
			if (node.ContainsChild("BuildMirrorEnabled"))
				ship.Metadata.BuildMirrorEnabled = GameApp.ObjectBitsSerializer.Read<bool>(node["BuildMirrorEnabled"]);
			if (node.ContainsChild("BuildMirrorAxis"))
				ship.Metadata.BuildMirrorAxis = GameApp.ObjectBitsSerializer.Read<MirrorAxis>(node["BuildMirrorAxis"]);
			// Centerlines are read as nullable ranges, so a stored null clears the constructor's
			// value.
			if (node.ContainsChild("BuildCenterlineX"))
				ship.Metadata.BuildCenterlineX = GameApp.ObjectBitsSerializer.Read<Range<int>?>(node["BuildCenterlineX"]);
			if (node.ContainsChild("BuildCenterlineY"))
				ship.Metadata.BuildCenterlineY = GameApp.ObjectBitsSerializer.Read<Range<int>?>(node["BuildCenterlineY"]);
			if (node.ContainsChild("BuildCenterlineNESW"))
				ship.Metadata.BuildCenterlineNESW = GameApp.ObjectBitsSerializer.Read<Range<int>?>(node["BuildCenterlineNESW"]);
			if (node.ContainsChild("BuildCenterlineNWSE"))
				ship.Metadata.BuildCenterlineNWSE = GameApp.ObjectBitsSerializer.Read<Range<int>?>(node["BuildCenterlineNWSE"]);
			if (node.ContainsChild("PaintMirrorEnabled"))
				ship.Metadata.PaintMirrorEnabled = GameApp.ObjectBitsSerializer.Read<bool>(node["PaintMirrorEnabled"]);
			if (node.ContainsChild("PaintMirrorAxis"))
				ship.Metadata.PaintMirrorAxis = GameApp.ObjectBitsSerializer.Read<MirrorAxis>(node["PaintMirrorAxis"]);
			if (node.ContainsChild("PaintCenterlineX"))
				ship.Metadata.PaintCenterlineX = GameApp.ObjectBitsSerializer.Read<Range<int>?>(node["PaintCenterlineX"]);
			if (node.ContainsChild("PaintCenterlineY"))
				ship.Metadata.PaintCenterlineY = GameApp.ObjectBitsSerializer.Read<Range<int>?>(node["PaintCenterlineY"]);
			if (node.ContainsChild("PaintCenterlineNESW"))
				ship.Metadata.PaintCenterlineNESW = GameApp.ObjectBitsSerializer.Read<Range<int>?>(node["PaintCenterlineNESW"]);
			if (node.ContainsChild("PaintCenterlineNWSE"))
				ship.Metadata.PaintCenterlineNWSE = GameApp.ObjectBitsSerializer.Read<Range<int>?>(node["PaintCenterlineNWSE"]);
			if (node.ContainsChild("DefaultAttackRadius"))
				ship.Metadata.DefaultAttackRadius = new MPValue<float?>(GameApp.ObjectBitsSerializer.Read<float?>(node["DefaultAttackRadius"]));
			if (node.ContainsChild("DefaultAttackRotation"))
				ship.Metadata.DefaultAttackRotation = new MPValue<Direction?>(GameApp.ObjectBitsSerializer.Read<Direction?>(node["DefaultAttackRotation"]));
			if (node.ContainsChild("DefaultAttackFollowAngle"))
				ship.Metadata.DefaultAttackFollowAngle = new MPValue<Direction?>(GameApp.ObjectBitsSerializer.Read<Direction?>(node["DefaultAttackFollowAngle"]));
			if (node.ContainsChild("FormationOrder"))
				ship.Metadata.FormationOrder = GameApp.ObjectBitsSerializer.Read<int>(node["FormationOrder"]);
			// The offset stays zero unless centerOnZero is set and parts exist. Part settings, doors
			// and decals are moved by it too, so they line up with parts that were moved. For
			// example, a saved center of (5,-3) gives an offset of (-5,3).
			PartSaveData[]? partSaveDataArray = node.ContainsChild("Parts") ? GameApp.ObjectBitsSerializer.Read<PartSaveData[]>(node["Parts"]) : null;
			IntVector2 partMoveOffset = centerOnZero && partSaveDataArray != null ? -PartSaveData.GetCenter(shipRules, partSaveDataArray) : IntVector2.Zero;
			// Moved returns a copy whose Location is shifted by partMoveOffset. The loops below
			// call it only after a key has been upgraded, so it is the upgraded record that gets
			// moved.
			PartSaveData Moved(PartSaveData psd) => psd with { Location = psd.Location + partMoveOffset };
			if (node.ContainsChild("PartUIToggleStates"))
			{
				Dictionary<ValueTuple<PartSaveData, ID<PartToggleGuiRules>>, int> dictionary = GameApp.ObjectBitsSerializer.Read<Dictionary<ValueTuple<PartSaveData, ID<PartToggleGuiRules>>, int>>(node["PartUIToggleStates"]);
				foreach (KeyValuePair<ValueTuple<PartSaveData, ID<PartToggleGuiRules>>, int> keyValuePair in dictionary)
				{
					var ((part, toggleID), state) = keyValuePair;
					// The upgrade receives the part, the GUI rules ID and every key of the same
					// dictionary. An entry is kept only when the upgrade returns true, and the
					// upgrade may rewrite the part through ref.
					if (ship.Rules.TryUpgradePartSaveData(ref part, toggleID, dictionary.Keys))
						ship.Metadata.PartUIToggleStates.Add((Moved(part), toggleID), state);
				}
			}
			if (node.ContainsChild("PartUIColorValues"))
			{
				Dictionary<ValueTuple<PartSaveData, ID<PartColorGuiRules>>, Color> dictionary = GameApp.ObjectBitsSerializer.Read<Dictionary<ValueTuple<PartSaveData, ID<PartColorGuiRules>>, Color>>(node["PartUIColorValues"]);
				foreach (KeyValuePair<ValueTuple<PartSaveData, ID<PartColorGuiRules>>, Color> keyValuePair in dictionary)
				{
					var ((part, colorID), color) = keyValuePair;
					if (ship.Rules.TryUpgradePartSaveData(ref part, colorID, dictionary.Keys))
						ship.Metadata.PartUIColorValues.Add((Moved(part), colorID), color);
				}
			}
			if (node.ContainsChild("CrewSourceRoles"))
			{
				Dictionary<PartSaveData, int> dictionary = GameApp.ObjectBitsSerializer.Read<Dictionary<PartSaveData, int>>(node["CrewSourceRoles"]);
				foreach (KeyValuePair<PartSaveData, int> keyValuePair in dictionary)
				{
					var (part, roleID) = keyValuePair;
					// The role check runs before the upgrade. Entries whose role ID has no
					// matching role are dropped without being upgraded.
					if (ship.Roles.GetRoleByID(roleID) != null)
					{
						if (ship.Rules.TryUpgradePartSaveData(ref part, dictionary.Keys))
							ship.Metadata.CrewSourceRoles.Add(Moved(part), roleID);
					}
				}
			}
			if (node.ContainsChild("CrewSourceTargets"))
			{
				Dictionary<PartSaveData, List<PartSaveData>> dictionary = GameApp.ObjectBitsSerializer.Read<Dictionary<PartSaveData, List<PartSaveData>>>(node["CrewSourceTargets"]);
				foreach (KeyValuePair<PartSaveData, List<PartSaveData>> keyValuePair in dictionary)
				{
					var (source, targets) = keyValuePair;
					// A source is upgraded against the dictionary's keys, but each target is
					// upgraded against its own target list. A rejected source drops all of its
					// targets. A rejected target drops only that one pair.
					if (ship.Rules.TryUpgradePartSaveData(ref source, dictionary.Keys))
					{
						foreach (PartSaveData savedTarget in targets)
						{
							PartSaveData target = savedTarget;
							if (ship.Rules.TryUpgradePartSaveData(ref target, targets))
								ship.Metadata.CrewSourceTargets.Add(Moved(source), Moved(target));
						}
					}
				}
			}
			if (node.ContainsChild("ResourceSupplierTargets"))
			{
				Dictionary<PartSaveData, List<PartSaveData>> dictionary = GameApp.ObjectBitsSerializer.Read<Dictionary<PartSaveData, List<PartSaveData>>>(node["ResourceSupplierTargets"]);
				foreach (KeyValuePair<PartSaveData, List<PartSaveData>> keyValuePair in dictionary)
				{
					var (source, targets) = keyValuePair;
					// Follows the same source and target upgrade rules as CrewSourceTargets, and
					// fills ResourceSupplierTargets instead.
					if (ship.Rules.TryUpgradePartSaveData(ref source, dictionary.Keys))
					{
						foreach (PartSaveData savedTarget in targets)
						{
							PartSaveData target = savedTarget;
							if (ship.Rules.TryUpgradePartSaveData(ref target, targets))
								ship.Metadata.ResourceSupplierTargets.Add(Moved(source), Moved(target));
						}
					}
				}
			}
			// The cell-keyed NewFlexResourceGridTypes takes precedence. The per-part
			// FlexResourceGridTypes is read only when the newer key is absent. Cells are shifted
			// directly by partMoveOffset, and a cell is kept only if its resource rules are found
			// and are stackable.
			if (node.ContainsChild("NewFlexResourceGridTypes"))
			{
				Dictionary<IntVector2, ID<ResourceRules>> dictionary = GameApp.ObjectBitsSerializer.Read<Dictionary<IntVector2, ID<ResourceRules>>>(node["NewFlexResourceGridTypes"]);
				foreach (KeyValuePair<IntVector2, ID<ResourceRules>> keyValuePair in dictionary)
				{
					var (cell, resourceType) = keyValuePair;
					ResourceRules resourceRules;
					if (GameApp.Rules.TryGetResourceRules(resourceType, out resourceRules) && resourceRules.IsStackable)
						ship.Metadata.FlexResourceGridTypes.Add(cell + partMoveOffset, resourceType);
				}
			}
			else if (node.ContainsChild("FlexResourceGridTypes"))
			{
				// The per-part layout is flattened into a single cell map. The indexer is used
				// instead of Add, so when a cell appears under several parts the last one read
				// wins.
				Dictionary<PartSaveData, Dictionary<IntVector2, ID<ResourceRules>>> dictionary = GameApp.ObjectBitsSerializer.Read<Dictionary<PartSaveData, Dictionary<IntVector2, ID<ResourceRules>>>>(node["FlexResourceGridTypes"]);
				foreach (KeyValuePair<PartSaveData, Dictionary<IntVector2, ID<ResourceRules>>> partEntry in dictionary)
				{
					var (part, cellTypes) = partEntry;
					if (ship.Rules.TryUpgradePartSaveData(ref part, dictionary.Keys))
					{
						foreach (KeyValuePair<IntVector2, ID<ResourceRules>> cellEntry in cellTypes)
						{
							var (cell, resourceType) = cellEntry;
							ResourceRules resourceRules;
							if (GameApp.Rules.TryGetResourceRules(resourceType, out resourceRules) && resourceRules.IsStackable)
								ship.Metadata.FlexResourceGridTypes[cell + partMoveOffset] = resourceType;
						}
					}
				}
			}
			// Each entry is keyed by a part and one of its component rules, and is upgraded with
			// the component ID. The supply toggles below follow the same pattern.
			if (node.ContainsChild("ResourceConsumptionToggles"))
			{
				Dictionary<ValueTuple<PartSaveData, ID<PartComponentRules>>, bool> dictionary = GameApp.ObjectBitsSerializer.Read<Dictionary<ValueTuple<PartSaveData, ID<PartComponentRules>>, bool>>(node["ResourceConsumptionToggles"]);
				foreach (KeyValuePair<ValueTuple<PartSaveData, ID<PartComponentRules>>, bool> keyValuePair in dictionary)
				{
					var ((part, componentID), enabled) = keyValuePair;
					if (ship.Rules.TryUpgradePartSaveData(ref part, componentID, dictionary.Keys))
						ship.Metadata.ResourceConsumptionToggles.Add((Moved(part), componentID), enabled);
				}
			}
			if (node.ContainsChild("ResourceSupplyToggles"))
			{
				Dictionary<ValueTuple<PartSaveData, ID<PartComponentRules>>, bool> dictionary = GameApp.ObjectBitsSerializer.Read<Dictionary<ValueTuple<PartSaveData, ID<PartComponentRules>>, bool>>(node["ResourceSupplyToggles"]);
				foreach (KeyValuePair<ValueTuple<PartSaveData, ID<PartComponentRules>>, bool> keyValuePair in dictionary)
				{
					var ((part, componentID), enabled) = keyValuePair;
					if (ship.Rules.TryUpgradePartSaveData(ref part, componentID, dictionary.Keys))
						ship.Metadata.ResourceSupplyToggles.Add((Moved(part), componentID), enabled);
				}
			}
			if (node.ContainsChild("WeaponSelfTargets"))
			{
				ReversibleDictionary<ValueTuple<PartSaveData, ID<PartComponentRules>>, PartSaveData> reversibleDictionary = GameApp.ObjectBitsSerializer.Read<ReversibleDictionary<ValueTuple<PartSaveData, ID<PartComponentRules>>, PartSaveData>>(node["WeaponSelfTargets"]);
				foreach (KeyValuePair<ValueTuple<PartSaveData, ID<PartComponentRules>>, PartSaveData> keyValuePair in reversibleDictionary)
				{
					var ((part, componentID), target) = keyValuePair;
					if (ship.Rules.TryUpgradePartSaveData(ref part, componentID, reversibleDictionary.Keys))
					{
						// The target part is upgraded with a null collection instead of a set of
						// sibling keys. The pair is kept only when both the weapon part and its
						// target pass the upgrade.
						if (ship.Rules.TryUpgradePartSaveData(ref target, (ICollection<PartSaveData>) null))
							ship.Metadata.WeaponSelfTargets.Add((Moved(part), componentID), Moved(target));
					}
				}
			}
			if (node.ContainsChild("WeaponShipRelativeTargets"))
			{
				Dictionary<ValueTuple<PartSaveData, ID<PartComponentRules>>, Vector2> dictionary = GameApp.ObjectBitsSerializer.Read<Dictionary<ValueTuple<PartSaveData, ID<PartComponentRules>>, Vector2>>(node["WeaponShipRelativeTargets"]);
				foreach (KeyValuePair<ValueTuple<PartSaveData, ID<PartComponentRules>>, Vector2> keyValuePair in dictionary)
				{
					var ((part, componentID), target) = keyValuePair;
					if (ship.Rules.TryUpgradePartSaveData(ref part, componentID, dictionary.Keys))
						ship.Metadata.WeaponShipRelativeTargets.Add((Moved(part), componentID), target + partMoveOffset);
				}
			}
			if (node.ContainsChild("WeaponDirectControlBindings"))
			{
				Dictionary<ValueTuple<PartSaveData, ID<PartComponentRules>>, int?> dictionary = GameApp.ObjectBitsSerializer.Read<Dictionary<ValueTuple<PartSaveData, ID<PartComponentRules>>, int?>>(node["WeaponDirectControlBindings"]);
				foreach (KeyValuePair<ValueTuple<PartSaveData, ID<PartComponentRules>>, int?> keyValuePair in dictionary)
				{
					var ((part, componentID), binding) = keyValuePair;
					if (ship.Rules.TryUpgradePartSaveData(ref part, componentID, dictionary.Keys))
						ship.Metadata.WeaponDirectControlBindings.Add((Moved(part), componentID), binding);
				}
			}
			if (node.ContainsChild("PartControlGroups"))
			{
				Dictionary<int, HashSet<PartSaveData>> dictionary = GameApp.ObjectBitsSerializer.Read<Dictionary<int, HashSet<PartSaveData>>>(node["PartControlGroups"]);
				foreach (KeyValuePair<int, HashSet<PartSaveData>> keyValuePair in dictionary)
				{
					var (group, parts) = keyValuePair;
					foreach (PartSaveData savedPart in parts)
					{
						PartSaveData part = savedPart;
						if (ship.Rules.TryUpgradePartSaveData(ref part, parts))
						{
							HashSet<PartSaveData> groupParts;
							// A group's set is created only when its first part survives the
							// upgrade, so a group whose parts are all rejected never appears.
							if (!ship.Metadata.PartControlGroups.TryGetValue(group, out groupParts))
								ship.Metadata.PartControlGroups.Add(group, groupParts = new HashSet<PartSaveData>());
							groupParts.Add(Moved(part));
						}
					}
				}
			}
			// The banned types and resource limits replace the whole collections. They are not
			// filtered or shifted, because they are not tied to parts or cells.
			if (node.ContainsChild("BannedResourceTypes"))
				ship.Metadata.BannedResourceTypes = GameApp.ObjectBitsSerializer.ReadFromPath<HashSet<ID<ResourceRules>>>(node, "BannedResourceTypes");
			if (node.ContainsChild("ResourceLimits"))
				ship.Metadata.ResourceLimits = GameApp.ObjectBitsSerializer.ReadFromPath<Dictionary<ID<ResourceRules>, MPValue<int>>>(node, "ResourceLimits");
			if (partSaveDataArray != null)
			{
				// Sorting by ID happens in place, after GetCenter has already read the array.
				// Parts therefore load in ID order whatever order the save stored them in.
				Array.Sort<PartSaveData>(partSaveDataArray, (a, b) => a.ID.CompareTo(b.ID));
				ship.BlueprintParts.LoadSaveData(partSaveDataArray, partMoveOffset);
				// This runs after the parts are loaded and after every per-part map above has been
				// filled. It is skipped when the save has no Parts child.
				ship.Metadata.CullPartMetadata();
			}
			DoorSaveData[] doors;
			if (node.ContainsChild("Doors"))
			{
				doors = GameApp.ObjectBitsSerializer.Read<DoorSaveData[]>(node["Doors"]);
				// Door IDs are nullable. Nullable.Compare places doors with a null ID before all
				// others.
				Array.Sort<DoorSaveData>(doors, (a, b) => Nullable.Compare(a.ID, b.ID));
				ship.BlueprintDoors.LoadSaveData(doors, partMoveOffset);
			}
			// With blueprintsOnly set, the ship keeps only its blueprint parts and doors, and no
			// physical parts or crew are created.
			if (!blueprintsOnly)
				ship.MatchPhysicalToBlueprints(spawnWithCrew, builtByPlayer);
			// Layer keys are 1-based, so layer 0 reads Decals1. A layer with no key is left as
			// constructed. Decals load after the physical match, sorted by ordinal comparison of
			// their string IDs.
			for (int index = 0; index < ship.DecalLayers.Length; ++index)
			{
				string key = "Decals" + (index + 1);
				Decal[] decalArray;
				if (node.ContainsChild(key))
				{
					decalArray = GameApp.ObjectBitsSerializer.Read<Decal[]>(node[key]);
					Array.Sort<Decal>(decalArray, (a, b) => string.CompareOrdinal(a.ID, b.ID));
					ship.DecalLayers[index].LoadSaveData(decalArray, partMoveOffset);
				}
			}
			// This runs only after the physical match and after the decals have loaded.
			if (initializeToMax)
				ship.InitializeToMax(true, true);
			// This runs for every loaded ship, including blueprint-only ones, so each weapon
			// starts already aimed at its target.
			ship.Weapons.InstantAimAtTargets();
			return ship;
		}
	}
}
