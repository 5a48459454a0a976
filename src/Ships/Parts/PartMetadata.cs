/*
 * Snapshots a single part's settings from a ship so they can be stored and later re-applied to
 * another placement of that part. The constructor reads the ship's metadata for one blueprint
 * part. References to other parts, grid cells and target points are stored relative to the part,
 * so the snapshot stays valid when the part moves. ApplyPreShipUpdate writes direct state,
 * resource toggles and weapon targets back into the ship and any live part. ApplyPostShipUpdate
 * then queues role and resource-supplier changes through the ship's history objects. Rotate and
 * the Flip methods re-express the position-bearing data for a transformed part through the shared
 * Transform helper.
 */
namespace Garvetix.Ships.Parts
{
	using Garvetix.Data;
	using Garvetix.Game;
	using Garvetix.Resources;
	using Garvetix.Ships.Blueprints;
	using Garvetix.Ships.Commands;
	using Garvetix.Ships.Parts.Resources;
	using Garvetix.Ships.Parts.UI;
	using Garvetix.Ships.Parts.Weapons;
	using Garvetix.Ships.Resources;
	using Garvetix.Ships.Roles;
	using Halfling;
	using Halfling.Geometry;
	using Halfling.Graphics;
	using Halfling.Serialization;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	[ReflectiveSerialization(Explicit = true)]
	internal partial class PartMetadata : ICloneable<PartMetadata>, ICloneable
	{
		/// <summary>
		/// Indices (0 through 9) of the control groups that contain this part. Like every
		/// collection field here, it stays null until a first entry is recorded. The
		/// NullableSerializer lets that null survive a save and load, so "nothing stored" stays
		/// distinct from an empty collection.
		/// </summary>
		[Serialize(OverrideSerializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer), OverrideDeserializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer))]
		public HashSet<int> ControlGroups;
		/// <summary>
		/// Mode of each toggle component the part's rules define, keyed by toggle rules ID. The
		/// constructor fills it for all of them, falling back to the rules default when the ship
		/// holds no state.
		/// </summary>
		[Serialize(OverrideSerializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer), OverrideDeserializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer))]
		public Dictionary<ID<PartToggleGuiRules>, int> UIToggles;
		/// <summary>
		/// Colour of each colour component the part's rules define, keyed by colour rules ID, with
		/// the rules default used where the ship holds no value.
		/// </summary>
		[Serialize(OverrideSerializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer), OverrideDeserializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer))]
		public Dictionary<ID<PartColorGuiRules>, Color> UIColors;
		/// <summary>
		/// Role ID paired with the role's name as it was when captured. The name is null if the ID
		/// did not resolve; otherwise ApplyPostShipUpdate uses it to find a matching role when the
		/// ID is missing on the receiving ship.
		/// </summary>
		[Serialize]
		public (int RoleID, string RoleName)? CrewSourceRole;
		/// <summary>
		/// Parts this part sends crew to, each converted by GetRulesRelativeSaveData against this
		/// part. ApplyPostShipUpdate converts them back with GetShipRelativeSaveData against the
		/// new placement.
		/// </summary>
		[Serialize(OverrideSerializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer), OverrideDeserializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer))]
		public HashSet<PartSaveData> CrewSourceTargets;
		/// <summary>
		/// Parts this part supplies resources to, held in the same part-relative form as
		/// CrewSourceTargets.
		/// </summary>
		[Serialize(OverrideSerializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer), OverrideDeserializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer))]
		public HashSet<PartSaveData> ResourceSupplierTargets;
		/// <summary>
		/// Resource grid type per cell, keyed by the cell in the part rules' own coordinates rather
		/// than ship coordinates, so the keys do not depend on where the part sits.
		/// </summary>
		[Serialize(OverrideSerializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer), OverrideDeserializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer))]
		public Dictionary<IntVector2, ID<ResourceRules>> FlexResourceGridTypes;
		/// <summary>
		/// On/off state per resource consumer component, keyed by that component's rules ID.
		/// </summary>
		[Serialize(OverrideSerializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer), OverrideDeserializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer))]
		public Dictionary<ID<PartComponentRules>, bool> ResourceConsumptionToggles;
		/// <summary>
		/// On/off state per resource storage component, keyed by that component's rules ID.
		/// </summary>
		[Serialize(OverrideSerializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer), OverrideDeserializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer))]
		public Dictionary<ID<PartComponentRules>, bool> ResourceSupplyToggles;
		/// <summary>
		/// Part each weapon component is aimed at, keyed by weapon rules ID, with the target in
		/// part-relative form.
		/// </summary>
		[Serialize(OverrideSerializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer), OverrideDeserializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer))]
		public Dictionary<ID<PartComponentRules>, PartSaveData> WeaponSelfTargets;
		/// <summary>
		/// Fixed aim point per weapon component, converted into the part rules' own coordinates by
		/// GetRulesRelativePoint.
		/// </summary>
		[Serialize(OverrideSerializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer), OverrideDeserializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer))]
		public Dictionary<ID<PartComponentRules>, Vector2> WeaponShipRelativeTargets;
		/// <summary>
		/// Direct control binding per weapon component. A null binding copied from the ship is kept
		/// as an entry, which still counts as stored.
		/// </summary>
		[Serialize(OverrideSerializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer), OverrideDeserializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer))]
		public Dictionary<ID<PartComponentRules>, int?> WeaponDirectControlBindings;

		/// <summary>
		/// True as soon as any field is non-null, even if it is an empty collection. A part whose
		/// rules define a toggle or colour component therefore always reports metadata after the
		/// capturing constructor runs, because those entries are filled from defaults.
		/// </summary>
		public bool HasMetadata
		{
			get
			{
				return this.ControlGroups != null
					|| this.UIToggles != null
					|| this.UIColors != null
					|| this.CrewSourceRole != null
					|| this.CrewSourceTargets != null
					|| this.ResourceSupplierTargets != null
					|| this.FlexResourceGridTypes != null
					|| this.ResourceConsumptionToggles != null
					|| this.ResourceSupplyToggles != null
					|| this.WeaponSelfTargets != null
					|| this.WeaponShipRelativeTargets != null
					|| this.WeaponDirectControlBindings != null;
			}
		}

		public PartMetadata()
		{
		}

		/// <summary>
		/// Captures the part's settings from the ship. Crew and resource data are skipped when
		/// their flags are false; weapon data is always captured. isCopying decides which
		/// referenced parts are kept: a target that is not an exact Normal part on the ship, or
		/// that the predicate rejects, is dropped. This keeps references only to parts that travel
		/// along with this one.
		/// </summary>
		public PartMetadata(Ship ship, BlueprintPart part, Predicate<BlueprintPart> isCopying, bool crewAssignments = true, bool resourceAssignments = true)
		{
			if (part == null)
			{
				throw new ArgumentNullException(nameof(part));
			}

			var psd = new PartSaveData(part);

			// Only groups 0 to 9 are checked, so membership in any other group index is not
			// captured.
			for (var controlGroup = 0; controlGroup < 10; ++controlGroup)
			{
				if (ship.Metadata.PartControlGroups.TryGetValue(controlGroup, out var groupParts)
					&& groupParts.Contains(psd))
				{
					if (this.ControlGroups is null)
					{
						this.ControlGroups = new HashSet<int>();
					}

					this.ControlGroups.Add(controlGroup);
				}
			}

			// Every toggle defined by the rules gets an entry, using the ship's stored state when
			// present and the rules default otherwise, so the snapshot is complete rather than
			// sparse.
			foreach (var (toggleRulesID, _) in part.Rules.UIToggleComponentsByID)
			{
				if (!ship.Metadata.PartUIToggleStates.TryGetValue((psd, toggleRulesID), out var toggleMode))
				{
					toggleMode = part.Rules.UIToggleComponentsByID[toggleRulesID].Default;
				}

				if (this.UIToggles is null)
				{
					this.UIToggles = new Dictionary<ID<PartToggleGuiRules>, int>();
				}

				this.UIToggles.Add(toggleRulesID, toggleMode);
			}

			foreach (var (colorRulesID, _) in part.Rules.UIColorComponentsByID)
			{
				if (!ship.Metadata.PartUIColorValues.TryGetValue((psd, colorRulesID), out var color))
				{
					color = part.Rules.UIColorComponentsByID[colorRulesID].Default;
				}

				if (this.UIColors is null)
				{
					this.UIColors = new Dictionary<ID<PartColorGuiRules>, Color>();
				}

				this.UIColors.Add(colorRulesID, color);
			}

			// The role is recorded only if the ship has an explicit entry for this part; otherwise
			// CrewSourceRole stays null and ApplyPostShipUpdate leaves the target's role alone.
			if (crewAssignments)
			{
				if (ship.Metadata.CrewSourceRoles.TryGetValue(psd, out var roleID))
				{
					var role = ship.Roles.GetRoleByID(roleID);
					string roleName = role?.Name;
					this.CrewSourceRole = (roleID, roleName);
				}

				if (ship.Metadata.CrewSourceTargets.TryGetValues(psd, out var crewTargets))
				{
					foreach (var targetPsd in crewTargets)
					{
						var targetPart = ship.BlueprintParts.GetExactPart(targetPsd, PartRectType.Normal);
						// Target references are translated relative to this part before storage,
						// so they can be resolved against wherever the part is placed later.
						if (targetPart != null && isCopying(targetPart))
						{
							if (this.CrewSourceTargets is null)
							{
								this.CrewSourceTargets = new HashSet<PartSaveData>();
							}

							this.CrewSourceTargets.Add(GetRulesRelativeSaveData(targetPsd, new PartSaveData(part), ship.Rules));
						}
					}
				}
			}

			if (resourceAssignments)
			{
				if (ship.Metadata.ResourceSupplierTargets.TryGetValues(psd, out var supplierTargets))
				{
					foreach (var targetPsd in supplierTargets)
					{
						var targetPart = ship.BlueprintParts.GetExactPart(targetPsd, PartRectType.Normal);
						if (targetPart != null && isCopying(targetPart))
						{
							if (this.ResourceSupplierTargets is null)
							{
								this.ResourceSupplierTargets = new HashSet<PartSaveData>();
							}

							this.ResourceSupplierTargets.Add(GetRulesRelativeSaveData(targetPsd, new PartSaveData(part), ship.Rules));
						}
					}
				}

				// Only cells of the part's own rectangle that have a grid type on the ship are
				// recorded, each re-keyed from ship coordinates to the rules-relative cell.
				foreach (var cell in part.Rect)
				{
					if (ship.Metadata.FlexResourceGridTypes.TryGetValue(cell, out var gridTypeID))
					{
						var relativeCell = part.Rules.GetRulesRelativeCell(cell, part.Location, part.Rotation, part.FlipX);

						if (this.FlexResourceGridTypes is null)
						{
							this.FlexResourceGridTypes = new Dictionary<IntVector2, ID<ResourceRules>>();
						}

						this.FlexResourceGridTypes.Add(relativeCell, gridTypeID);
					}
				}

				// Components are found recursively, so consumers nested inside other components
				// are included. The indexer assignment means a repeated rules ID overwrites its
				// entry instead of throwing, as Add would.
				foreach (var rcRulesID in part.Rules.GetComponentsRecursive().OfType<ResourceConsumerRules>().Select((ResourceConsumerRules rc) => rc.ID))
				{
					var rcRefPsd = (psd, rcRulesID);

					if (ship.Metadata.ResourceConsumptionToggles.TryGetValue(rcRefPsd, out var toggle))
					{
						if (this.ResourceConsumptionToggles is null)
						{
							this.ResourceConsumptionToggles = new Dictionary<ID<PartComponentRules>, bool>();
						}

						this.ResourceConsumptionToggles[rcRulesID] = toggle;
					}
				}

				foreach (var storageRulesID in part.Rules.GetComponentsRecursive().OfType<BaseResourceStorageRules>().Select((BaseResourceStorageRules rc) => rc.ID))
				{
					var storageRefPsd = (psd, storageRulesID);

					if (ship.Metadata.ResourceSupplyToggles.TryGetValue(storageRefPsd, out var toggle))
					{
						if (this.ResourceSupplyToggles is null)
						{
							this.ResourceSupplyToggles = new Dictionary<ID<PartComponentRules>, bool>();
						}

						this.ResourceSupplyToggles[storageRulesID] = toggle;
					}
				}
			}

			// Weapon settings are captured regardless of crewAssignments and resourceAssignments.
			// The self target alone is filtered by isCopying; aim points and bindings are taken as
			// they are.
			foreach (var weaponRulesID in part.Rules.GetComponentsRecursive().OfType<WeaponRules>().Select((WeaponRules wr) => wr.ID))
			{
				var weaponRefPsd = (psd, weaponRulesID);

				if (ship.Metadata.WeaponSelfTargets.TryGetValue(weaponRefPsd, out var shipRelativeTargetPsd))
				{
					var targetPart = ship.BlueprintParts.GetExactPart(shipRelativeTargetPsd, PartRectType.Normal);

					if (targetPart != null && isCopying(targetPart))
					{
						if (this.WeaponSelfTargets is null)
						{
							this.WeaponSelfTargets = new Dictionary<ID<PartComponentRules>, PartSaveData>();
						}

						this.WeaponSelfTargets[weaponRulesID] = GetRulesRelativeSaveData(shipRelativeTargetPsd, new PartSaveData(part), ship.Rules);
					}
				}

				if (ship.Metadata.WeaponShipRelativeTargets.TryGetValue(weaponRefPsd, out var shipRelativeTargetPos))
				{
					if (this.WeaponShipRelativeTargets is null)
					{
						this.WeaponShipRelativeTargets = new Dictionary<ID<PartComponentRules>, Vector2>();
					}

					// The aim point is stored relative to the part's rules using its current
					// location, rotation and flip, so it can be rebuilt around a new placement.
					this.WeaponShipRelativeTargets[weaponRulesID] = part.Rules.GetRulesRelativePoint(shipRelativeTargetPos, part.Location, part.Rotation, psd.FlipX);
				}

				if (ship.Metadata.WeaponDirectControlBindings.TryGetValue(weaponRefPsd, out var directControlBinding))
				{
					if (this.WeaponDirectControlBindings is null)
					{
						this.WeaponDirectControlBindings = new Dictionary<ID<PartComponentRules>, int?>();
					}

					this.WeaponDirectControlBindings[weaponRulesID] = directControlBinding;
				}
			}
		}

		object ICloneable.Clone()
		{
			return this.Clone();
		}

		/// <summary>
		/// Returns a new instance whose collections are new copies holding the same entries; fields
		/// that are null stay null. Changing a collection on the clone does not affect the
		/// original, which matters because Transform replaces these collections.
		/// </summary>
		public PartMetadata Clone()
		{
			var result = new PartMetadata();

			if (this.ControlGroups != null)
			{
				result.ControlGroups = new HashSet<int>(this.ControlGroups);
			}

			if (this.UIToggles != null)
			{
				result.UIToggles = new Dictionary<ID<PartToggleGuiRules>, int>(this.UIToggles);
			}

			if (this.UIColors != null)
			{
				result.UIColors = new Dictionary<ID<PartColorGuiRules>, Color>(this.UIColors);
			}

			result.CrewSourceRole = this.CrewSourceRole;

			if (this.CrewSourceTargets != null)
			{
				result.CrewSourceTargets = new HashSet<PartSaveData>(this.CrewSourceTargets);
			}

			if (this.ResourceSupplierTargets != null)
			{
				result.ResourceSupplierTargets = new HashSet<PartSaveData>(this.ResourceSupplierTargets);
			}

			if (this.FlexResourceGridTypes != null)
			{
				result.FlexResourceGridTypes = new Dictionary<IntVector2, ID<ResourceRules>>(this.FlexResourceGridTypes);
			}

			if (this.ResourceConsumptionToggles != null)
			{
				result.ResourceConsumptionToggles = new Dictionary<ID<PartComponentRules>, bool>(this.ResourceConsumptionToggles);
			}

			if (this.ResourceSupplyToggles != null)
			{
				result.ResourceSupplyToggles = new Dictionary<ID<PartComponentRules>, bool>(this.ResourceSupplyToggles);
			}

			if (this.WeaponSelfTargets != null)
			{
				result.WeaponSelfTargets = new Dictionary<ID<PartComponentRules>, PartSaveData>(this.WeaponSelfTargets);
			}

			if (this.WeaponShipRelativeTargets != null)
			{
				result.WeaponShipRelativeTargets = new Dictionary<ID<PartComponentRules>, Vector2>(this.WeaponShipRelativeTargets);
			}

			if (this.WeaponDirectControlBindings != null)
			{
				result.WeaponDirectControlBindings = new Dictionary<ID<PartComponentRules>, int?>(this.WeaponDirectControlBindings);
			}

			return result;
		}

		/// <summary>
		/// Applies the part of the data represented by the metadata that is applied before the ship updates.
		/// See <see cref="ApplyPostShipUpdate"/> for the part of the data that is applied after the ship update.
		/// </summary>
		public void ApplyPreShipUpdate(Ship ship, PartSaveData psd)
		{
			if (ship == null)
			{
				throw new ArgumentNullException(nameof(ship));
			}

			// Called even when ControlGroups is null, so the stored value, null included, is
			// handed to the ship; toggles and colours below are instead skipped when empty.
			ship.Metadata.SetPartControlGroups(psd, this.ControlGroups);

			if (this.UIToggles != null && this.UIToggles.Count > 0)
			{
				// We only update the internal metadata when there are values to apply, making sure that we don't overwrite the existing metadata with nothing just because the part settings aren't stored in this Metadata instance.
				foreach (var (toggleRulesID, toggleMode) in this.UIToggles)
				{
					// The ship metadata is written first, so parts instanced later read the new
					// mode. The blueprint part is notified and any live toggle component is
					// updated so existing parts reflect it immediately.
					ship.Metadata.PartUIToggleStates[(psd, toggleRulesID)] = toggleMode;

					// Also update any already existing blueprint part rules
					ship.BlueprintParts.GetExactPart(psd, PartRectType.Normal)?.OnPartUIToggleStatesChanged();

					// And also update existing UI parts, if the part is already instanced
					var actualPart = ship.Parts.GetExactPart(psd, PartRectType.Normal);
					if (actualPart != null)
					{
						var toggleComp = PartUIToggle.GetOnPart(actualPart, toggleRulesID);
						if (toggleComp != null)
						{
							toggleComp.Mode = toggleMode;
						}
					}
				}
			}

			if (this.UIColors != null && this.UIColors.Count > 0)
			{
				// We only update the internal metadata when there are values to apply, making sure that we don't overwrite the existing metadata with nothing just because the part settings aren't stored in this Metadata instance.
				foreach (var (colorRulesID, color) in this.UIColors)
				{
					// Colours are written into ship metadata and pushed to a live colour component
					// if the part is instanced; a part that is not instanced yet gets only the
					// metadata.
					ship.Metadata.PartUIColorValues[(psd, colorRulesID)] = color;

					// Also update existing UI parts, if the part is already instanced
					var actualPart = ship.Parts.GetExactPart(psd, PartRectType.Normal);
					if (actualPart != null)
					{
						var colorComp = PartUIColor.GetOnPart(actualPart, colorRulesID);
						if (colorComp != null)
						{
							colorComp.Color = color;
						}
					}
				}
			}

			// One update object collects grid type changes and both kinds of toggle changes, so
			// they are registered and applied as a single step. It is allocated only when a first
			// change needs it.
			ResourcesUpdateInfo resUpdateInfo = null;
			if (this.FlexResourceGridTypes != null && this.FlexResourceGridTypes.Count > 0)
			{
				if (resUpdateInfo == null)
				{
					resUpdateInfo = ResourcesUpdateInfo.Alloc(ship);
				}

				foreach (var (relativeCell, gridTypeID) in this.FlexResourceGridTypes)
				{
					// Each stored rules-relative cell is mapped back to a ship cell using the
					// destination placement (psd), and the cell's current type is read so the
					// change records both the old and the new type.
					var shipRelativeCell = ship.Rules.PartsByID[psd.ID].GetShipRelativeCell(relativeCell, PartSaveData.GetPartLocation(ship.Rules, psd), psd.Rotation, psd.FlipX);
					var oldGridType = ship.Metadata.GetFlexResourceGridType(shipRelativeCell);
					resUpdateInfo.TileTypeChanges.Add(new ResourceTileTypeChange(shipRelativeCell, oldGridType, gridTypeID));
				}
			}

			// Unlike the grid types, this block runs for any non-null dictionary, even an empty
			// one, so an update object may be allocated with no consumption changes; CanApply
			// decides later whether it is used.
			if (this.ResourceConsumptionToggles != null)
			{
				if (resUpdateInfo == null)
				{
					resUpdateInfo = ResourcesUpdateInfo.Alloc(ship);
				}

				foreach (var (rulesID, newState) in this.ResourceConsumptionToggles)
				{
					resUpdateInfo.ConsumptionToggleChanges.Add(new ResourceToggleChange(new PartInfo(psd, ship.Rules), rulesID, newState));
				}
			}

			if (this.ResourceSupplyToggles != null)
			{
				if (resUpdateInfo == null)
				{
					resUpdateInfo = ResourcesUpdateInfo.Alloc(ship);
				}

				foreach (var (rulesID, newState) in this.ResourceSupplyToggles)
				{
					resUpdateInfo.SupplyToggleChanges.Add(new ResourceToggleChange(new PartInfo(psd, ship.Rules), rulesID, newState));
				}
			}

			// The update is registered with the resources history before being applied and then
			// released. When nothing was queued or CanApply is false, no change reaches the ship.
			if (resUpdateInfo != null && resUpdateInfo.CanApply())
			{
				ship.ResourcesHistory.RegisterUpdate(resUpdateInfo);
				resUpdateInfo.Apply();
				resUpdateInfo.Release();
			}

			if (this.WeaponSelfTargets != null)
			{
				foreach (var (rulesID, shipRelativeTargetPsd) in this.WeaponSelfTargets)
				{
					// The relative target is resolved against the destination part. The ship
					// metadata is always updated, but the live weapon receives a queued target
					// only if the owning part and the target part both exist and the weapon rules
					// accept that target.
					var newTargetPsd = PartMetadata.GetShipRelativeSaveData(shipRelativeTargetPsd, psd, ship.Rules);
					ship.Metadata.WeaponSelfTargets[(psd, rulesID)] = newTargetPsd;

					var owningPart = ship.Parts.GetExactPart(psd, PartRectType.Normal);
					var targetPart = ship.Parts.GetExactPart(newTargetPsd, PartRectType.Normal);
					if (owningPart != null && targetPart != null && owningPart.TryGetComponent<Weapon>(rulesID, out var weapon))
					{
						if (weapon.Rules.ShouldSaveSelfTargetPartCategories(targetPart))
						{
							var target = new WeaponTarget(weapon, targetPart, new CommandID(null, int.MaxValue), true);
							weapon.ExplicitTargets.EnqueueTarget(target, false, true, false);
						}
					}
				}
			}

			if (this.WeaponShipRelativeTargets != null)
			{
				foreach (var (rulesID, shipRelativeTargetPos) in this.WeaponShipRelativeTargets)
				{
					var rules = ship.Rules.PartsByID[psd.ID];
					// The rules-relative aim point is converted back to ship coordinates for the
					// destination placement; it is queued on a live weapon only when its rules set
					// SaveShipRelativeTargets.
					var newTargetPos = rules.GetShipRelativePoint(shipRelativeTargetPos, PartSaveData.GetPartLocation(ship.Rules, psd), psd.Rotation, psd.FlipX);
					ship.Metadata.WeaponShipRelativeTargets[(psd, rulesID)] = newTargetPos;

					var part = ship.Parts.GetExactPart(psd, PartRectType.Normal);
					if (part != null && part.TryGetComponent<Weapon>(rulesID, out var weapon) && weapon.Rules.SaveShipRelativeTargets)
					{
						var target = new ShipRelativeTarget(part, newTargetPos);
						var weaponTarget = new WeaponTarget(weapon, target, new CommandID(null, int.MaxValue), true);
						weapon.ExplicitTargets.EnqueueTarget(weaponTarget, false, true, false);
					}
				}
			}

			if (this.WeaponDirectControlBindings != null)
			{
				foreach (var (rulesID, binding) in this.WeaponDirectControlBindings)
				{
					// The binding is written to ship metadata unconditionally, but reaches a live
					// weapon only if its rules allow direct control.
					ship.Metadata.WeaponDirectControlBindings[(psd, rulesID)] = binding;

					var part = ship.Parts.GetExactPart(psd, PartRectType.Normal);
					if (part != null && part.TryGetComponent<Weapon>(rulesID, out var weapon) && weapon.Rules.AllowDirectControl)
					{
						weapon.DirectControlBinding = binding;
					}
				}
			}
		}

		/// <summary>
		/// Applies the data represented by the metadata, that is applied after the ship updates. That is Ship-updating things such as the propagation of roles.
		/// See <see cref="ApplyPreShipUpdate"/> for the part of the data that is applied before the ship update.
		/// </summary>
		public void ApplyPostShipUpdate(Ship ship, PartSaveData psd)
		{
			if (ship == null)
			{
				throw new ArgumentNullException(nameof(ship));
			}

			// Role changes and crew target additions are collected into one role update, allocated
			// on first need and applied only if CanApply allows.
			RoleUpdateInfo roleUpdateInfo = null;

			if (this.CrewSourceRole != null)
			{
				var (roleID, roleName) = this.CrewSourceRole.GetValueOrDefault();
				// With no explicit entry, the part's current role is taken to be the default role,
				// so a snapshot that stores the default role records no change.
				if (!ship.Metadata.CrewSourceRoles.TryGetValue(psd, out var oldRoleID))
				{
					oldRoleID = ship.Roles.DefaultRole.ID;
				}

				// Falls back from ID to name to default. Example: stored (5, "Gunners") on a ship
				// without role 5 but with "Gunners" as ID 2 resolves to 2; with no such name, or a
				// null name, it resolves to the default role's ID.
				if (ship.Roles.GetRoleByID(roleID) == null)
				{
					roleID = ((roleName != null) ? ship.Roles.GetRoleByName(roleName) : null)?.ID ?? ship.Roles.DefaultRole.ID;
				}

				if (oldRoleID != roleID)
				{
					if (roleUpdateInfo == null)
					{
						roleUpdateInfo = RoleUpdateInfo.Alloc(ship);
					}
					roleUpdateInfo.SourceRoleChanges.Add(new SourceRoleChange(new PartInfo(psd, ship.Rules), oldRoleID, roleID));
				}
			}
			
			if (this.CrewSourceTargets != null)
			{
				// Targets are only added, never removed. A target already linked to this part on
				// the ship is skipped, so applying the same metadata twice queues no duplicates.
				foreach (var targetPsd in this.CrewSourceTargets)
				{
					var newTargetPsd = PartMetadata.GetShipRelativeSaveData(targetPsd, psd, ship.Rules);
					if (!ship.Metadata.CrewSourceTargets.Contains(psd, newTargetPsd))
					{
						if (roleUpdateInfo == null)
						{
							roleUpdateInfo = RoleUpdateInfo.Alloc(ship);
						}
						roleUpdateInfo.SourceTargetAdds.Add(new SourceTargetChange(new PartInfo(psd, ship.Rules), new PartInfo(newTargetPsd, ship.Rules)));
					}
				}
			}

			// Roles are registered and applied before the resource supplier update below, so the
			// two histories receive separate entries in that order.
			if (roleUpdateInfo != null && roleUpdateInfo.CanApply())
			{
				ship.RoleHistory.RegisterUpdate(roleUpdateInfo);
				roleUpdateInfo.Apply();
				roleUpdateInfo.Release();
			}

			{
				// Supplier targets follow the same add-only pattern as crew targets, with their
				// own update object, history and release.
				ResourcesUpdateInfo resourcesUpdateInfo = null;
				if (this.ResourceSupplierTargets != null)
				{
					foreach (var targetPsd in this.ResourceSupplierTargets)
					{
						var newTargetPsd = PartMetadata.GetShipRelativeSaveData(targetPsd, psd, ship.Rules);
						if (!ship.Metadata.ResourceSupplierTargets.Contains(psd, newTargetPsd))
						{
							if (resourcesUpdateInfo == null)
							{
								resourcesUpdateInfo = ResourcesUpdateInfo.Alloc(ship);
							}
							resourcesUpdateInfo.SupplierTargetAdds.Add(new SupplierTargetChange(new PartInfo(psd, ship.Rules), new PartInfo(newTargetPsd, ship.Rules)));
						}
					}
				}

				if (resourcesUpdateInfo != null && resourcesUpdateInfo.CanApply())
				{
					ship.ResourcesHistory.RegisterUpdate(resourcesUpdateInfo);
					resourcesUpdateInfo.Apply();
					resourcesUpdateInfo.Release();
				}
			}
		}

		/// <summary>
		/// Rotates the data represented by this metadata.
		/// </summary>
		/// <param name="rotations">The number of 90-degree rotations to rotate by.</param>
		/// <param name="relativeToUnrotated">The part information about the part the metadata was in relative to prior to the rotation.</param>
		/// <param name="relativeToRotated">The part information about the part the metadata is in relative to after the rotation.</param>
		/// <param name="shipBounds">The bounds of the ship the part is rotated on.</param>
		public void Rotate(int rotations, PartInfo relativeToUnrotated, PartInfo relativeToRotated, ShipRules shipRules, IntRect shipBounds)
		{
			if (shipRules == null)
			{
				throw new ArgumentNullException(nameof(shipRules));
			}

			// The transforms run in three steps: take a value from the old part's frame to ship
			// coordinates, transform it there, then express it relative to the new part. Parts and
			// cells turn about the centre of the ship bounds; points use the part centres captured
			// here.
			var relToUnrotatedPsd = new PartSaveData(relativeToUnrotated);
			var relToRotatedPsd = new PartSaveData(relativeToRotated);
			var intCenter = shipBounds.IntCenter;
			var partCenter = ((Rect)relativeToUnrotated.Rect).Center;
			var rotatedPartCenter = ((Rect)relativeToRotated.Rect).Center;

			// Target parts are turned into whole PartInfo values and rotated, so each target's own
			// location and rotation change, not just one reference cell.
			this.Transform((PartSaveData psd) =>
			{
				var shipRelativePsd = PartMetadata.GetShipRelativeSaveData(psd, relToUnrotatedPsd, shipRules);
				var rotatedPart = new PartInfo(shipRelativePsd, shipRules);
				rotatedPart = rotatedPart.RotateAround(intCenter, rotations);
				shipRelativePsd = new PartSaveData(rotatedPart);
				return PartMetadata.GetRulesRelativeSaveData(shipRelativePsd, relToRotatedPsd, shipRules);
			},
			(IntVector2 cell) =>
			{
				var shipRelativeCell = relativeToUnrotated.Rules.GetShipRelativeCell(cell, relativeToUnrotated.Location, relativeToUnrotated.Rotation, relativeToUnrotated.FlipX);
				// Cells rotate about the integer centre of the ship bounds, the same pivot used
				// for target parts, so grid types stay aligned with the rotated layout.
				shipRelativeCell = shipRelativeCell.Rotate90Around(ref intCenter, rotations);
				return relativeToRotated.Rules.GetRulesRelativeCell(shipRelativeCell, relativeToRotated.Location, relativeToRotated.Rotation, relativeToRotated.FlipX);
			},
			(Vector2 point) =>
			{
				var shipRelativePoint = relativeToUnrotated.Rules.GetShipRelativePoint(point, relativeToUnrotated.Location, relativeToUnrotated.Rotation, relativeToUnrotated.FlipX);
				// Points are rotated about the part's own centre, carried along with the part to its
				// rotated centre, and mapped back against the rotated part.
				shipRelativePoint = shipRelativePoint.Rotate90Around(ref partCenter, rotations) + (rotatedPartCenter - partCenter);
				return relativeToRotated.Rules.GetRulesRelativePoint(shipRelativePoint, relativeToRotated.Location, relativeToRotated.Rotation, relativeToRotated.FlipX);
			});
		}

		/// <summary>
		/// Mirrors the stored data horizontally for a part that was flipped. It uses the same
		/// three-step conversion as Rotate, with MirrorX for parts and the ship's mirror helpers
		/// for cells and points, all across the one-axis shipBounds range. Points are mirrored in
		/// ship coordinates directly, with no centre correction.
		/// </summary>
		public void FlipX(PartInfo relativeToUnflipped, PartInfo relativeToFlipped, ShipRules shipRules, Range<int> shipBounds)
		{
			if (shipRules == null)
			{
				throw new ArgumentNullException(nameof(shipRules));
			}
			var relToUnflippedPsd = new PartSaveData(relativeToUnflipped);
			var relToFlippedPsd = new PartSaveData(relativeToFlipped);
			this.Transform((PartSaveData psd) =>
			{
				var shipRelativePsd = PartMetadata.GetShipRelativeSaveData(psd, relToUnflippedPsd, shipRules);
				var flippedPart = new PartInfo(shipRelativePsd, shipRules);
				flippedPart = flippedPart.MirrorX(shipBounds);
				shipRelativePsd = new PartSaveData(flippedPart);
				return PartMetadata.GetRulesRelativeSaveData(shipRelativePsd, relToFlippedPsd, shipRules);
			},
			(IntVector2 cell) =>
			{
				var shipRelativeCell = relativeToUnflipped.Rules.GetShipRelativeCell(cell, relativeToUnflipped.Location, relativeToUnflipped.Rotation, relativeToUnflipped.FlipX);
				shipRelativeCell = Ship.MirrorCellX(shipRelativeCell, shipBounds);
				return relativeToFlipped.Rules.GetRulesRelativeCell(shipRelativeCell, relativeToFlipped.Location, relativeToFlipped.Rotation, relativeToFlipped.FlipX);
			},
			(Vector2 point) =>
			{
				var shipRelativePoint = relativeToUnflipped.Rules.GetShipRelativePoint(point, relativeToUnflipped.Location, relativeToUnflipped.Rotation, relativeToUnflipped.FlipX);
				shipRelativePoint = Ship.MirrorPointX(shipRelativePoint, shipBounds);
				return relativeToFlipped.Rules.GetRulesRelativePoint(shipRelativePoint, relativeToFlipped.Location, relativeToFlipped.Rotation, relativeToFlipped.FlipX);
			});
		}

		/// <summary>
		/// Vertical counterpart of FlipX, mirroring parts, cells and points across shipBounds with
		/// the Y variants of the same helpers.
		/// </summary>
		public void FlipY(PartInfo relativeToUnflipped, PartInfo relativeToFlipped, ShipRules shipRules, Range<int> shipBounds)
		{
			if (shipRules == null)
			{
				throw new ArgumentNullException(nameof(shipRules));
			}
			var relToUnflippedPsd = new PartSaveData(relativeToUnflipped);
			var relToFlippedPsd = new PartSaveData(relativeToFlipped);
			this.Transform((PartSaveData psd) =>
			{
				var shipRelativePsd = PartMetadata.GetShipRelativeSaveData(psd, relToUnflippedPsd, shipRules);
				var flippedPart = new PartInfo(shipRelativePsd, shipRules);
				flippedPart = flippedPart.MirrorY(shipBounds);
				shipRelativePsd = new PartSaveData(flippedPart);
				return PartMetadata.GetRulesRelativeSaveData(shipRelativePsd, relToFlippedPsd, shipRules);
			},
			(IntVector2 cell) =>
			{
				var shipRelativeCell = relativeToUnflipped.Rules.GetShipRelativeCell(cell, relativeToUnflipped.Location, relativeToUnflipped.Rotation, relativeToUnflipped.FlipX);
				shipRelativeCell = Ship.MirrorCellY(shipRelativeCell, shipBounds);
				return relativeToFlipped.Rules.GetRulesRelativeCell(shipRelativeCell, relativeToFlipped.Location, relativeToFlipped.Rotation, relativeToFlipped.FlipX);
			},
			(Vector2 point) =>
			{
				var shipRelativePoint = relativeToUnflipped.Rules.GetShipRelativePoint(point, relativeToUnflipped.Location, relativeToUnflipped.Rotation, relativeToUnflipped.FlipX);
				shipRelativePoint = Ship.MirrorPointY(shipRelativePoint, shipBounds);
				return relativeToFlipped.Rules.GetRulesRelativePoint(shipRelativePoint, relativeToFlipped.Location, relativeToFlipped.Rotation, relativeToFlipped.FlipX);
			});
		}

		/// <summary>
		/// Mirrors stored parts, cells and points across the NE-SW diagonal, converting through
		/// ship coordinates like the other transforms.
		/// </summary>
		public void FlipNESW(PartInfo relativeToUnflipped, PartInfo relativeToFlipped, ShipRules shipRules, Range<int> shipBounds)
		{
			if (shipRules == null)
			{
				throw new ArgumentNullException(nameof(shipRules));
			}
			var relToUnflippedPsd = new PartSaveData(relativeToUnflipped);
			var relToFlippedPsd = new PartSaveData(relativeToFlipped);
			this.Transform((PartSaveData psd) =>
			{
				var shipRelativePsd = PartMetadata.GetShipRelativeSaveData(psd, relToUnflippedPsd, shipRules);
				var flippedPart = new PartInfo(shipRelativePsd, shipRules);
				flippedPart = flippedPart.MirrorNESW(shipBounds);
				shipRelativePsd = new PartSaveData(flippedPart);
				return PartMetadata.GetRulesRelativeSaveData(shipRelativePsd, relToFlippedPsd, shipRules);
			},
			(IntVector2 cell) =>
			{
				var shipRelativeCell = relativeToUnflipped.Rules.GetShipRelativeCell(cell, relativeToUnflipped.Location, relativeToUnflipped.Rotation, relativeToUnflipped.FlipX);
				shipRelativeCell = Ship.MirrorCellNESW(shipRelativeCell, shipBounds);
				return relativeToFlipped.Rules.GetRulesRelativeCell(shipRelativeCell, relativeToFlipped.Location, relativeToFlipped.Rotation, relativeToFlipped.FlipX);
			},
			(Vector2 point) =>
			{
				var shipRelativePoint = relativeToUnflipped.Rules.GetShipRelativePoint(point, relativeToUnflipped.Location, relativeToUnflipped.Rotation, relativeToUnflipped.FlipX);
				shipRelativePoint = Ship.MirrorPointNESW(shipRelativePoint, shipBounds);
				return relativeToFlipped.Rules.GetRulesRelativePoint(shipRelativePoint, relativeToFlipped.Location, relativeToFlipped.Rotation, relativeToFlipped.FlipX);
			});
		}

		/// <summary>
		/// Mirrors stored parts, cells and points across the NW-SE diagonal, converting through
		/// ship coordinates like the other transforms.
		/// </summary>
		public void FlipNWSE(PartInfo relativeToUnflipped, PartInfo relativeToFlipped, ShipRules shipRules, Range<int> shipBounds)
		{
			if (shipRules == null)
			{
				throw new ArgumentNullException(nameof(shipRules));
			}
			var relToUnflippedPsd = new PartSaveData(relativeToUnflipped);
			var relToFlippedPsd = new PartSaveData(relativeToFlipped);
			this.Transform((PartSaveData psd) =>
			{
				var shipRelativePsd = PartMetadata.GetShipRelativeSaveData(psd, relToUnflippedPsd, shipRules);
				var flippedPart = new PartInfo(shipRelativePsd, shipRules);
				flippedPart = flippedPart.MirrorNWSE(shipBounds);
				shipRelativePsd = new PartSaveData(flippedPart);
				return PartMetadata.GetRulesRelativeSaveData(shipRelativePsd, relToFlippedPsd, shipRules);
			},
			(IntVector2 cell) =>
			{
				var shipRelativeCell = relativeToUnflipped.Rules.GetShipRelativeCell(cell, relativeToUnflipped.Location, relativeToUnflipped.Rotation, relativeToUnflipped.FlipX);
				shipRelativeCell = Ship.MirrorCellNWSE(shipRelativeCell, shipBounds);
				return relativeToFlipped.Rules.GetRulesRelativeCell(shipRelativeCell, relativeToFlipped.Location, relativeToFlipped.Rotation, relativeToFlipped.FlipX);
			},
			(Vector2 point) =>
			{
				var shipRelativePoint = relativeToUnflipped.Rules.GetShipRelativePoint(point, relativeToUnflipped.Location, relativeToUnflipped.Rotation, relativeToUnflipped.FlipX);
				shipRelativePoint = Ship.MirrorPointNWSE(shipRelativePoint, shipBounds);
				return relativeToFlipped.Rules.GetRulesRelativePoint(shipRelativePoint, relativeToFlipped.Location, relativeToFlipped.Rotation, relativeToFlipped.FlipX);
			});
		}

		/// <summary>
		/// Rewrites only the fields that hold positions or part references. Control groups,
		/// toggles, colours, resource toggles, the crew role and direct control bindings are keyed
		/// by rules IDs or hold plain values, so they are left unchanged. Each rewritten collection
		/// is rebuilt and then swapped in, because its keys or elements change and a collection
		/// cannot be modified while it is being enumerated.
		/// </summary>
		private void Transform(Func<PartSaveData, PartSaveData> transformPart, Func<IntVector2, IntVector2> transformCell, Func<Vector2, Vector2> transformPoint)
		{
			if (this.CrewSourceTargets != null)
			{
				var newTargets = new HashSet<PartSaveData>();
				foreach (var x in this.CrewSourceTargets)
				{
					newTargets.Add(transformPart(x));
				}
				// Two targets that map to the same transformed part merge into one entry of the
				// new set.
				this.CrewSourceTargets = newTargets;
			}

			if (this.ResourceSupplierTargets != null)
			{
				var newTargets = new HashSet<PartSaveData>();
				foreach (var x in this.ResourceSupplierTargets)
				{
					newTargets.Add(transformPart(x));
				}
				this.ResourceSupplierTargets = newTargets;
			}

			if (this.FlexResourceGridTypes != null)
			{
				var newGridTypes = new Dictionary<IntVector2, ID<ResourceRules>>();
				foreach (var (cell, gridType) in this.FlexResourceGridTypes)
				{
					// Add throws if two cells transform to the same new cell, so the cell
					// transform must map distinct cells to distinct cells.
					newGridTypes.Add(transformCell(cell), gridType);
				}
				this.FlexResourceGridTypes = newGridTypes;
			}

			if (this.WeaponSelfTargets != null)
			{
				var newWpnSelfTargets = new Dictionary<ID<PartComponentRules>, PartSaveData>();
				foreach (var (targetRule, targetPsd) in this.WeaponSelfTargets)
				{
					// Only the target changes here; the weapon rules ID keys are kept as they are.
					newWpnSelfTargets.Add(targetRule, transformPart(targetPsd));
				}
				this.WeaponSelfTargets = newWpnSelfTargets;
			}

			if (this.WeaponShipRelativeTargets != null)
			{
				var newWpnSelfTargets = new Dictionary<ID<PartComponentRules>, Vector2>();
				foreach (var (targetRulesID, point) in this.WeaponShipRelativeTargets)
				{
					// Each aim point goes through the point transform, which for rotation also
					// carries the point along with the moving part centre.
					newWpnSelfTargets.Add(targetRulesID, transformPoint(point));
				}
				this.WeaponShipRelativeTargets = newWpnSelfTargets;
			}
		}
	}
}
