/*
 * Writes a ship's design either into an object-bits node tree or into a square picture that
 * carries the design bytes in its pixels. The picture path first serializes the design, then sizes
 * a render target large enough to hold those bytes, and fills it with a capture of the ship or of
 * its blueprint. After that it writes the bytes into the captured pixel data. SaveDesign(OBNode)
 * writes header values and metadata first. It then writes per-part settings, keeping only entries
 * whose parts exist exactly in BlueprintParts as Normal rects. Last come parts, doors, symmetry
 * and paint settings, attack defaults and optional resource restrictions.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Resources;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.ObjectBits;
using Halfling;
using Halfling.Graphics;
using System.IO;

namespace Garvetix.Ships
{
	internal partial class Ship // Saving
	{
		/// <summary>
		/// The smallest side of the square picture a design is saved in; a design too large for
		/// it gets a larger picture.
		/// </summary>
		private const int DESIGN_IMAGE_MIN_SIDE = 256;

		/// <summary>
		/// The design as a picture: the ship as it looks (its blueprint, while the built ship
		/// differs from it or non-repair construction is queued), with the saved design
		/// (SaveDesign) held in the low bits of its pixels, where LoadStream reads it back.
		/// </summary>
		public TextureData SaveDesignToTextureData()
		{
			// The bytes are produced before the render target exists because the target's side
			// length depends on their count.
			byte[] bytes;
			using (var ms = new MemoryStream())
			{
				SaveDesign(ms);
				bytes = ms.ToArray();
			}

			// The picture never goes below 256 per side. If GetRequiredSide gives 180, the side is
			// 256; if it gives 400, the side is 400.
			int side = Mathx.Max(DESIGN_IMAGE_MIN_SIDE, TextureDataStream.GetRequiredSide(bytes.Length));
			TextureData data;
			using (RenderTarget target = App.Graphics.CreateRenderTarget(new IntVector2(side, side)))
			{
				// `!= true` treats a null OptionalConstructionManager the same as having no
				// non-repair work queued. The live ship is captured only when it also matches its
				// blueprints.
				if (PhysicalMatchesBlueprints && OptionalConstructionManager?.HasAnyNonRepairsQueued != true)
				{
					Renderer.CaptureScreenShot(target, true);
				}
				else
				{
					// The full-size blueprint capture is disposed right after it is copied into
					// the sized target.
					using (var blueprint = (RenderTarget)BlueprintRenderer.CaptureFullSizeScreenShot())
						blueprint.CopyTo(target);
				}
				// The pixels are pulled into TextureData while the target is still alive, since
				// the using block disposes it next.
				data = target.ToData();
			}

			// The design bytes go into the already captured pixel data, so the image keeps the
			// ship picture. The stream is closed before the data is returned.
			using (var stream = new TextureDataStream(data))
				stream.Write(bytes, 0, bytes.Length);
			return data;
		}

		public void SaveDesign(OBNode node)
		{
			// The null check runs before any child folder is created, so a bad call leaves nothing
			// half-written.
			if (node == null)
			{
				throw new ArgumentNullException("node");
			}
			// The format number written here is 3.
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "Version"), 3);
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "ShipRulesID"), Rules.ID);
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "Name"), Metadata.PlainShipName);
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "Author"), Metadata.Author);
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "Description"), Metadata.Description);
			// Roles are written through a generic serial writer on their own child rather than
			// through a single Write call.
			Roles.WriteTo(App.ObjectBitsSerializer.CreateGenericSerialWriter(node.GetOrMakeChild(foldername: "Roles")));
			//make sure the custom lists have valid parts
			{
				// Each control group keeps only parts that still exist in the blueprint. A group
				// gets a key only when its first valid part is found. For example, {2: {A, B}}
				// with B gone saves as {2: {A}}, and a group whose parts are all gone is left out
				// entirely.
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
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "PartControlGroups"), saveDatas);
			}
			{
				// UI toggle states are kept only when the part in their key still exists in the
				// blueprint. The toggle rules ID itself is not checked.
				Dictionary<(PartSaveData, ID<PartToggleGuiRules>), int> saveDatas = new();
				foreach (((PartSaveData, ID<PartToggleGuiRules>) key, int state) in Metadata.PartUIToggleStates)
				{
					(PartSaveData data, ID <PartToggleGuiRules > part) = key;
					if (BlueprintParts.GetExactPart(data, PartRectType.Normal) is not null)
					{
						saveDatas.Add((data, part), state);
					}
				}
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "PartUIToggleStates"), saveDatas);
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
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "PartUIColorValues"), saveDatas);
			}
			{
				// A crew source role is dropped if its part is gone or if Roles no longer has a
				// role with that ID.
				Dictionary<PartSaveData, int> saveDatas = new();
				foreach ((PartSaveData data, int role) in Metadata.CrewSourceRoles)
				{
					if (BlueprintParts.GetExactPart(data, PartRectType.Normal) is not null && Roles.GetRoleByID(role) is not null)
					{
						saveDatas.Add(data, role);
					}
				}
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "CrewSourceRoles"), saveDatas);
			}
			{
				// Source-target pairs are regrouped into one list per source, and both ends must
				// exist. Pairs (S, T1) and (S, T2) save as S → [T1, T2], in enumeration order.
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
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "CrewSourceTargets"), saveDatas);
			}
			{
				// Built the same way as the crew targets: one list per supplier, with both
				// supplier and target required to exist.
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
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "ResourceSupplierTargets"), saveDatas);
			}
			{
				// These entries are keyed by grid cell, not by part. The part is found at that
				// cell, and the cell is turned into a part-relative cell using the part's
				// location, rotation and flip. The entry is kept only if that relative cell is one
				// of the part's flex grid cells.
				Dictionary<IntVector2, ID<ResourceRules>> saveDatas = new();
				foreach ((IntVector2 location, ID<ResourceRules> type) in Metadata.FlexResourceGridTypes)
				{
					//only save it for parts that actually have one
					var part = BlueprintParts[location, PartRectType.Normal];
					if (part?.Rules.FlexResourceGridCells is not null)
					{
						var cell = part.Rules.GetRulesRelativeCell(location, part.Location, part.Rotation, part.FlipX);
						if (part.Rules.FlexResourceGridCells.Contains(cell))
						{
							saveDatas.Add(location, type);
						}
					}
				}
				// This is saved under "NewFlexResourceGridTypes", a folder name that differs from
				// the metadata property name.
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "NewFlexResourceGridTypes"), saveDatas);
			}
			{
				// Consumption toggles are filtered only on the part in the key.
				Dictionary<(PartSaveData, ID<PartComponentRules>), bool> saveDatas = new();
				foreach (((PartSaveData, ID<PartComponentRules>) key, bool state) in Metadata.ResourceConsumptionToggles)
				{
					(PartSaveData data, ID<PartComponentRules> part) = key;
					if (BlueprintParts.GetExactPart(data, PartRectType.Normal) is not null)
					{
						saveDatas.Add((data, part), state);
					}
				}
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "ResourceConsumptionToggles"), saveDatas);
			}
			{
				// Supply toggles are filtered the same way as the consumption toggles above.
				Dictionary<(PartSaveData, ID<PartComponentRules>), bool> saveDatas = new();
				foreach (((PartSaveData, ID<PartComponentRules>) key, bool state) in Metadata.ResourceSupplyToggles)
				{
					(PartSaveData data, ID<PartComponentRules> part) = key;
					if (BlueprintParts.GetExactPart(data, PartRectType.Normal) is not null)
					{
						saveDatas.Add((data, part), state);
					}
				}
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "ResourceSupplyToggles"), saveDatas);
			}
			{
				// Weapon self-targets need both the weapon's part and the target part to exist,
				// and they are collected into a ReversibleDictionary.
				ReversibleDictionary<(PartSaveData, ID<PartComponentRules>), PartSaveData> saveDatas = new();
				foreach (((PartSaveData, ID<PartComponentRules>) key, PartSaveData target) in Metadata.WeaponSelfTargets)
				{
					(PartSaveData data, ID<PartComponentRules> part) = key;
					if (BlueprintParts.GetExactPart(data, PartRectType.Normal) is not null && BlueprintParts.GetExactPart(target, PartRectType.Normal) is not null)
					{
						saveDatas.Add((data, part), target);
					}
				}
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "WeaponSelfTargets"), saveDatas);
			}
			{
				// Only the weapon's part is checked here, since the target is a ship-relative
				// vector rather than a part.
				Dictionary<(PartSaveData, ID<PartComponentRules>), Vector2> saveDatas = new();
				foreach (((PartSaveData, ID<PartComponentRules>) key, Vector2 target) in Metadata.WeaponShipRelativeTargets)
				{
					(PartSaveData data, ID<PartComponentRules> part) = key;
					if (BlueprintParts.GetExactPart(data, PartRectType.Normal) is not null)
					{
						saveDatas.Add((data, part), target);
					}
				}
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "WeaponShipRelativeTargets"), saveDatas);
			}
			{
				// Null directions are still saved as entries, as long as the part exists.
				Dictionary<(PartSaveData, ID<PartComponentRules>), int?> saveDatas = new();
				foreach (((PartSaveData, ID<PartComponentRules>) key, int? direction) in Metadata.WeaponDirectControlBindings)
				{
					(PartSaveData data, ID<PartComponentRules> part) = key;
					if (BlueprintParts.GetExactPart(data, PartRectType.Normal) is not null)
					{
						saveDatas.Add((data, part), direction);
					}
				}
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "WeaponDirectControlBindings"), saveDatas);
			}

			// The part and door lists are written after the per-part settings. Those settings were
			// filtered against these same blueprint parts.
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "Parts"), BlueprintParts.GetSaveData());
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "Doors"), BlueprintDoors.GetSaveData());

			// The Displayed value of the flight direction is what gets saved.
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "FlightDirection"), Metadata.FlightDirection.Displayed);
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "BuildMirrorEnabled"), Metadata.BuildMirrorEnabled);
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "BuildMirrorAxis"), Metadata.BuildMirrorAxis);
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "BuildCenterlineX"), Metadata.BuildCenterlineX, typeof(Halfling.Range<int>?));
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "BuildCenterlineY"), Metadata.BuildCenterlineY, typeof(Halfling.Range<int>?));
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "BuildCenterlineNESW"), Metadata.BuildCenterlineNESW, typeof(Halfling.Range<int>?));
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "BuildCenterlineNWSE"), Metadata.BuildCenterlineNWSE, typeof(Halfling.Range<int>?));
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "FormationOrder"), Metadata.FormationOrder);
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "RoofBaseColor"), Metadata.RoofBaseColor);
			// Only the roof texture's file name without extension is stored. When there is no
			// texture, the value is null and string is given as its type.
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "RoofBaseTexture"), Metadata.RoofBaseTexture?.CreateParams.FilePath.FilenameWithoutExtension, typeof(string));
			// Folder names are numbered from 1, so three decal colors save as RoofDecalColor1,
			// RoofDecalColor2 and RoofDecalColor3.
			for (int i = 0; i < Metadata.RoofDecalColors.Length; i++)
			{
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: $"RoofDecalColor{i + 1}"), Metadata.RoofDecalColors[i]);
			}
			// Decal layers are numbered from 1 the same way, from Decals1 up to one per layer.
			for (int i = 0; i < DecalLayers.Length; i++)
			{
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: $"Decals{i + 1}"), DecalLayers[i].GetSaveData());
			}
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "PaintMirrorEnabled"), Metadata.PaintMirrorEnabled);
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "PaintMirrorAxis"), Metadata.PaintMirrorAxis);
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "PaintCenterlineX"), Metadata.PaintCenterlineX, typeof(Halfling.Range<int>?));
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "PaintCenterlineY"), Metadata.PaintCenterlineY, typeof(Halfling.Range<int>?));
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "PaintCenterlineNESW"), Metadata.PaintCenterlineNESW, typeof(Halfling.Range<int>?));
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "PaintCenterlineNWSE"), Metadata.PaintCenterlineNWSE, typeof(Halfling.Range<int>?));
			// The attack defaults store their Displayed values, each given with an explicit
			// nullable type.
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "DefaultAttackRadius"), Metadata.DefaultAttackRadius.Displayed, typeof(float?));
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "DefaultAttackRotation"), Metadata.DefaultAttackRotation.Displayed, typeof(Direction?));
			App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "DefaultAttackFollowAngle"), Metadata.DefaultAttackFollowAngle.Displayed, typeof(Direction?));
			// Banned resource types and resource limits get a folder only when set, so a null
			// value leaves no child at all.
			if (Metadata.BannedResourceTypes != null)
			{
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "BannedResourceTypes"), Metadata.BannedResourceTypes);
			}
			if (Metadata.ResourceLimits != null)
			{
				App.ObjectBitsSerializer.Write(node.GetOrMakeChild(foldername: "ResourceLimits"), Metadata.ResourceLimits);
			}
		}
	}
}
