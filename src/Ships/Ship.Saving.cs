using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Resources;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.ObjectBits;
using Halfling;

namespace Garvetix.Ships
{
	internal partial class Ship // Saving
	{
		/// <summary>
		/// Writes the whole design into node, one child per setting. Per-part settings are filtered
		/// first so nothing refers to a part that is no longer in BlueprintParts; a part counts
		/// only when GetExactPart finds a Normal-rect part matching the saved data exactly.
		/// </summary>
		public void SaveDesign(OBNode node)
		{
			// A null node throws before anything is written, so the tree is never left half
			// filled.
			if (node == null)
			{
				throw new ArgumentNullException("node");
			}
			// Format version of this layout, written first with the rules ID so a reader can tell
			// how to read the rest.
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "Version"), (object)3);
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "ShipRulesID"), (object)Rules.ID);
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "Name"), (object)Metadata.PlainShipName);
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "Author"), (object)Metadata.Author);
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "Description"), (object)Metadata.Description);
			Roles.WriteTo(App.ObjectBitsSerializer.CreateGenericSerialWriter(node.GetOrMakeChild(foldername: "Roles")));
			//make sure the custom lists have valid parts
			{
				// A group id is written only if at least one of its parts survives, so no empty
				// sets are saved for groups whose parts were all removed.
				Dictionary<int, HashSet<PartSaveData>> saveDatas = new();
				foreach ((int id, var dataset) in Metadata.PartControlGroups)
				{
					foreach (var data in dataset)
					{
						if (BlueprintParts.GetExactPart(data, PartRectType.Normal) is not null)
						{
							if (!saveDatas.TryGetValue(id, out var part))
								saveDatas.Add(id, part = new ());
							part.Add(data);
						}
					}
				}
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "PartControlGroups"), (object)saveDatas);
			}
			{
				// Keys name a part plus a toggle rule; only the part is checked, the rule ID is
				// kept as it is.
				Dictionary<(PartSaveData, ID<PartToggleGuiRules>), int> saveDatas = new();
				foreach (((PartSaveData, ID<PartToggleGuiRules>) key, int state) in Metadata.PartUIToggleStates)
				{
					(PartSaveData data, ID <PartToggleGuiRules > part) = key;
					if (BlueprintParts.GetExactPart(data, PartRectType.Normal) is not null)
					{
						saveDatas.Add((data, part), state);
					}
				}
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "PartUIToggleStates"), (object)saveDatas);
			}
			{
				Dictionary<(PartSaveData, ID<PartColorGuiRules>), Halfling.Graphics.Color> saveDatas = new();
				foreach (((PartSaveData, ID<PartColorGuiRules>) key, Halfling.Graphics.Color color) in Metadata.PartUIColorValues)
				{
					(PartSaveData data, ID<PartColorGuiRules> part) = key;
					if (BlueprintParts.GetExactPart(data, PartRectType.Normal) is not null)
					{
						saveDatas.Add((data, part), color);
					}
				}
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "PartUIColorValues"), (object)saveDatas);
			}
			{
				// A crew source is also dropped when its role is no longer in Roles, not only when
				// its part is gone.
				Dictionary<PartSaveData, int> saveDatas = new();
				foreach ((PartSaveData data, int role) in Metadata.CrewSourceRoles)
				{
					if (BlueprintParts.GetExactPart(data, PartRectType.Normal) is not null && Roles.GetRoleByID(role) is not null)
					{
						saveDatas.Add(data, role);
					}
				}
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "CrewSourceRoles"), (object)saveDatas);
			}
			{
				// Source-to-target pairs are regrouped into one list per source, and a pair is
				// kept only if both ends still exist. Duplicate targets stay duplicated in the
				// list.
				Dictionary<PartSaveData, List<PartSaveData>> saveDatas = new();
				foreach ((PartSaveData source, PartSaveData target) in Metadata.CrewSourceTargets)
				{
					if (BlueprintParts.GetExactPart(source, PartRectType.Normal) is not null && BlueprintParts.GetExactPart(target, PartRectType.Normal) is not null)
					{
						if (!saveDatas.TryGetValue(source, out var part))
							saveDatas.Add(source, part = new ());
						part.Add(target);
					}
				}
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "CrewSourceTargets"), (object)saveDatas);
			}
			{
				Dictionary<PartSaveData, List<PartSaveData>> saveDatas = new();
				foreach ((PartSaveData source, PartSaveData target) in Metadata.ResourceSupplierTargets)
				{
					if (BlueprintParts.GetExactPart(source, PartRectType.Normal) is not null && BlueprintParts.GetExactPart(target, PartRectType.Normal) is not null)
					{
						if (!saveDatas.TryGetValue(source, out var part))
							saveDatas.Add(source, part = new());
						part.Add(target);
					}
				}
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "ResourceSupplierTargets"), (object)saveDatas);
			}
			{
				Dictionary<IntVector2, ID<ResourceRules>> saveDatas = new();
				// Entries are keyed by grid location rather than part data, so they survive any
				// part covering that cell, but only if the cell is one of that part's flex
				// resource grid cells.
				foreach ((IntVector2 location, ID<ResourceRules> type) in Metadata.FlexResourceGridTypes)
				{
					//only save it for parts that actually have one
					var part = BlueprintParts[location, PartRectType.Normal];
					if (part?.Rules.FlexResourceGridCells is not null)
					{
						// The location is turned into a cell relative to the part's rules, undoing
						// its position, rotation and flip, so it can be compared with
						// FlexResourceGridCells.
						var cell = part.Rules.GetRulesRelativeCell(location, part.Location, part.Rotation, part.FlipX);
						if (part.Rules.FlexResourceGridCells.Contains(cell))
						{
							saveDatas.Add(location, type);
						}
					}
				}
				// Saved under the "NewFlexResourceGridTypes" folder, not under the name of the
				// metadata property.
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "NewFlexResourceGridTypes"), (object)saveDatas);
			}
			{
				Dictionary<(PartSaveData, ID<PartComponentRules>), bool> saveDatas = new();
				foreach (((PartSaveData, ID<PartComponentRules>) key, bool state) in Metadata.ResourceConsumptionToggles)
				{
					(PartSaveData data, ID<PartComponentRules> part) = key;
					if (BlueprintParts.GetExactPart(data, PartRectType.Normal) is not null)
					{
						saveDatas.Add((data, part), state);
					}
				}
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "ResourceConsumptionToggles"), (object)saveDatas);
			}
			{
				Dictionary<(PartSaveData, ID<PartComponentRules>), bool> saveDatas = new();
				foreach (((PartSaveData, ID<PartComponentRules>) key, bool state) in Metadata.ResourceSupplyToggles)
				{
					(PartSaveData data, ID<PartComponentRules> part) = key;
					if (BlueprintParts.GetExactPart(data, PartRectType.Normal) is not null)
					{
						saveDatas.Add((data, part), state);
					}
				}
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "ResourceSupplyToggles"), (object)saveDatas);
			}
			{
				// A reversible dictionary, so Add should throw if two weapons point at the same
				// target part as well as on duplicate keys; both the weapon and the target part
				// must still exist.
				ReversibleDictionary<(PartSaveData, ID<PartComponentRules>), PartSaveData> saveDatas = new();
				foreach (((PartSaveData, ID<PartComponentRules>) key, PartSaveData target) in Metadata.WeaponSelfTargets)
				{
					(PartSaveData data, ID<PartComponentRules> part) = key;
					if (BlueprintParts.GetExactPart(data, PartRectType.Normal) is not null && BlueprintParts.GetExactPart(target, PartRectType.Normal) is not null)
					{
						saveDatas.Add((data, part), target);
					}
				}
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "WeaponSelfTargets"), (object)saveDatas);
			}
			{
				Dictionary<(PartSaveData, ID<PartComponentRules>), Vector2> saveDatas = new();
				foreach (((PartSaveData, ID<PartComponentRules>) key, Vector2 target) in Metadata.WeaponShipRelativeTargets)
				{
					(PartSaveData data, ID<PartComponentRules> part) = key;
					if (BlueprintParts.GetExactPart(data, PartRectType.Normal) is not null)
					{
						saveDatas.Add((data, part), target);
					}
				}
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "WeaponShipRelativeTargets"), (object)saveDatas);
			}
			{
				// A null direction is kept and written, so "no binding" is saved apart from a
				// missing entry.
				Dictionary<(PartSaveData, ID<PartComponentRules>), int?> saveDatas = new();
				foreach (((PartSaveData, ID<PartComponentRules>) key, int? direction) in Metadata.WeaponDirectControlBindings)
				{
					(PartSaveData data, ID<PartComponentRules> part) = key;
					if (BlueprintParts.GetExactPart(data, PartRectType.Normal) is not null)
					{
						saveDatas.Add((data, part), direction);
					}
				}
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "WeaponDirectControlBindings"), (object)saveDatas);
			}

			// Parts and doors are written whole and unfiltered; the filtered settings above refer
			// to these parts through PartSaveData or cell location.
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "Parts"), (object)BlueprintParts.GetSaveData());
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "Doors"), (object)BlueprintDoors.GetSaveData());

			// The displayed value is saved, not any pending one.
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "FlightDirection"), (object)Metadata.FlightDirection.Displayed);
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "BuildMirrorEnabled"), (object)Metadata.BuildMirrorEnabled);
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "BuildMirrorAxis"), (object)Metadata.BuildMirrorAxis);
			// The declared type is passed because the centreline may be null and a boxed null
			// carries no type of its own; the same holds for the other nullable values below.
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "BuildCenterlineX"), (object)Metadata.BuildCenterlineX, typeof(Halfling.Range<int>?));
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "BuildCenterlineY"), (object)Metadata.BuildCenterlineY, typeof(Halfling.Range<int>?));
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "BuildCenterlineNESW"), (object)Metadata.BuildCenterlineNESW, typeof(Halfling.Range<int>?));
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "BuildCenterlineNWSE"), (object)Metadata.BuildCenterlineNWSE, typeof(Halfling.Range<int>?));
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "FormationOrder"), (object)Metadata.FormationOrder);
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "RoofBaseColor"), (object)Metadata.RoofBaseColor);
			// Only the texture's file name without extension is stored, or null when no base
			// texture is set.
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "RoofBaseTexture"), (object)Metadata.RoofBaseTexture?.CreateParams.FilePath.FilenameWithoutExtension, typeof(string));
			// Folder names count from 1, so colour 0 goes to RoofDecalColor1, colour 1 to
			// RoofDecalColor2, and so on.
			for (int i = 0; i < Metadata.RoofDecalColors.Length; i++)
			{
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: $"RoofDecalColor{i + 1}"), (object)Metadata.RoofDecalColors[i]);
			}
			// Same 1-based naming: DecalLayers[0] goes to Decals1.
			for (int i = 0; i < DecalLayers.Length; i++)
			{
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: $"Decals{i + 1}"), (object)DecalLayers[i].GetSaveData());
			}
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "PaintMirrorEnabled"), (object)Metadata.PaintMirrorEnabled);
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "PaintMirrorAxis"), (object)Metadata.PaintMirrorAxis);
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "PaintCenterlineX"), (object)Metadata.PaintCenterlineX, typeof(Halfling.Range<int>?));
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "PaintCenterlineY"), (object)Metadata.PaintCenterlineY, typeof(Halfling.Range<int>?));
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "PaintCenterlineNESW"), (object)Metadata.PaintCenterlineNESW, typeof(Halfling.Range<int>?));
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "PaintCenterlineNWSE"), (object)Metadata.PaintCenterlineNWSE, typeof(Halfling.Range<int>?));
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "DefaultAttackRadius"), (object)Metadata.DefaultAttackRadius.Displayed, typeof(float?));
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "DefaultAttackRotation"), (object)Metadata.DefaultAttackRotation.Displayed, typeof(Direction?));
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "DefaultAttackFollowAngle"), (object)Metadata.DefaultAttackFollowAngle.Displayed, typeof(Direction?));
			// When null, this child is not created at all rather than written as null.
			// ResourceLimits below is handled the same way.
			if (Metadata.BannedResourceTypes != null)
			{
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "BannedResourceTypes"), (object)Metadata.BannedResourceTypes);
			}
			if (Metadata.ResourceLimits != null)
			{
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "ResourceLimits"), (object)Metadata.ResourceLimits);
			}
		}
	}
}
