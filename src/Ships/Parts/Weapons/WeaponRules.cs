using Garvetix.Data;
using Halfling.PortableHashing;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.Overlays;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts.Weapons
{
	/// <summary>
	/// Only members marked Serialize are read, and only those marked PortableHash feed the rules
	/// hash, so display-only fields such as AlwaysShowCoverage and the override visuals leave the
	/// hash unchanged.
	/// </summary>
	[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
	abstract class WeaponRules : OperationalChainablePartComponentRules
	{
		[Serialize, PortableHash]
		public BuffableTime FireInterval;
		[Serialize(Optional = true), PortableHash]
		public ID<PartComponentRules>? FirePermissionToggle;
		[Serialize(Optional = true), PortableHash]
		public ID<PartComponentRules>? TargetingEmitter;
		[Serialize(Optional = true), PortableHash]
		public bool ResourceCheckRequiresAllEmitters;
		[Serialize(Optional = true), PortableHash]
		public BuffableFloat AIFirepowerRating;
		[Serialize(Optional = true), PortableHash]
		public HashSet<ID<PartCategory>> AddAIFirepowerRatingsWhenTargetedByPartCategories;
		[Serialize(Optional = true), PortableHash]
		public ID<PartComponentRules>? AllowShipWideExplicitTargetsToggle;
		[Serialize(Optional = true), PortableHash]
		public ID<PartComponentRules>? AllowDirectControlToggle;
		[Serialize(Optional = true), PortableHash]
		public int? DefaultDirectControlBinding;
		[Serialize(Optional = true), PortableHash]
		public bool CanSalvage;
		[Serialize(Optional = true), PortableHash]
		public bool IsDefensiveOnly;
		[Serialize(Optional = true), PortableHash]
		public ID<PartComponentRules>? EstimateFirepowerToggle;
		[Serialize(Optional = true), PortableHash]
		public ID<PartComponentRules>? AutoFireToggle;
		[Serialize(Optional = true)]
		public bool AlwaysShowCoverage;
		[Serialize(Optional = true, AlternateAliases = new string[] { "IgnoreSourceShipLowLOSChecks" }), PortableHash]
		public bool IgnoreFriendlyShipLowLOSChecks;
		[Serialize(Optional = true, AlternateAliases = new string[] { "IgnoreSourceShipHighLOSChecks" }), PortableHash]
		public bool IgnoreFriendlyShipHighLOSChecks;
		[Serialize(Optional = true), PortableHash]
		public bool IgnoreJunkLOSChecks;
		[Serialize(Optional = true), PortableHash]
		public bool AllowEnemyStructureAutoTargeting;
		[Serialize(Optional = true), PortableHash]
		public EffectFilter ProhibitTargetPartsFilter;
		[Serialize(Optional = true), PortableHash]
		public bool ProhibitShipRelativePointTargets;
		[Serialize(Optional = true), PortableHash]
		public EffectFilter SuppressWholeShipTargetOverlaysForPartsFilter;
		[Serialize(Optional = true), PortableHash]
		public bool SuppressWholeShipTargetOverlaysWhenTargetingShipRelativePoints;
		[Serialize(Optional = true), PortableHash]
		public EffectFilter SuppressShipWideExplicitTargetsWhenTargetingPartsFilter;
		[Serialize(Optional = true), PortableHash]
		public bool SuppressShipWideExplicitTargetsWhenTargetingShipRelativePoints;
		[Serialize(Optional = true), PortableHash]
		public EffectFilter SuppressDirectControlWhenTargetingPartsFilter;
		[Serialize(Optional = true), PortableHash]
		public bool SuppressDirectControlWhenTargetingShipRelativePoints;
		[Serialize(Optional = true), PortableHash]
		public EffectFilter SuppressFirepowerEstimationWhenTargetingPartsFilter;
		[Serialize(Optional = true), PortableHash]
		public bool SuppressFirepowerEstimationWhenTargetingShipRelativePoints;
		[Serialize(Optional = true), PortableHash]
		public bool SuppressFirepowerEstimationWhenNotTargetingShipRelativePoints;
		[Serialize(Optional = true), PortableHash]
		public HashSet<ID<PartCategory>> SaveSelfTargetPartCategories;
		[Serialize(Optional = true), PortableHash]
		public bool SaveShipRelativeTargets;
		[Serialize(Optional = true), PortableHash]
		public WeaponToggleOnMode ToggleOnMode;
		[Serialize(Optional = true)]
		public NineSlice OverrideTargetNineSlice;
		[Serialize(Optional = true)]
		public CircleRenderer OverrideTargetCircle;
		[Serialize(Optional = true)]
		public CappedLine OverrideTargetLine;
		[Serialize(Optional = true)]
		public Sprite OverrideReticleSprite;
		[Serialize(Optional = true, ReadContentOnly = true), PortableHash]
		public List<ID<PartComponentRules>> ResourceCheckEmitters = new List<ID<PartComponentRules>>();
		[Serialize(Optional = true), PortableHash]
		public bool CanBeGivenExplicitTarget = true;
		[Serialize(Optional = true), PortableHash]
		public bool AllowShipWideExplicitTargets = true;
		[Serialize(Optional = true)]
		public bool ShowExplicitTarget = true;
		[Serialize(Optional = true), PortableHash]
		public bool ShowTargetButtons = true;
		[Serialize(Optional = true), PortableHash]
		public bool AllowDirectControl = true;
		[Serialize(Optional = true), PortableHash]
		public bool IncludeInFirepowerEstimation = true;
		[Serialize(Optional = true), PortableHash]
		public bool IgnoreFriendlyStructureLOSChecks = true;

		[GenericConstructor]
		protected WeaponRules(GenericSerialReader reader)
		{
			// The default binding is assigned before the reflective read so a serialized
			// DefaultDirectControlBinding value overrides it; swapping these two lines would
			// discard the configured value.
			DefaultDirectControlBinding = GetDefaultDirectControlBinding();
			reader.ReflectiveRead(this);

			//COMPAT 0.7.7
			if (reader.HasValueAt("Emitter"))
			{
				var emitter = reader.ReadFromPath<ID<PartComponentRules>>("Emitter");
				// An explicit TargetingEmitter takes precedence over the legacy "Emitter" key; the
				// legacy emitter only fills it when it is still null.
				TargetingEmitter ??= emitter;
				// The legacy emitter is always appended to the resource-check list, even when
				// TargetingEmitter was set explicitly.
				ResourceCheckEmitters.Add(emitter);
			}
			//END

			if (reader.HasValueAt("ResourceCheckEmitter"))
				ResourceCheckEmitters.Add(reader.ReadFromPath<ID<PartComponentRules>>("ResourceCheckEmitter"));
		}

		/// <summary>
		/// True when this weapon may not take the target. A ship-relative point is rejected only by
		/// the flag; a part is rejected when it matches the filter; any other target kind is never
		/// prohibited.
		/// </summary>
		public bool IsTargetProhibited(Ship sourceShip, ITarget target)
		{
			if (ProhibitShipRelativePointTargets && target is ShipRelativeTarget)
				return true;
			// With no filter, parts are never prohibited, whatever they are.
			if (ProhibitTargetPartsFilter == null) return false;
			if (target is not Part part)
				return false;

			// The filter is evaluated as though the source ship hit this part, with no hit effect
			// flags, so the same filter syntax as for hit effects applies.
			return ProhibitTargetPartsFilter.ValidateHitShipAndPart(part, sourceShip, null, part.Ship, HitEffectFlags.None);
		}

		/// <summary>
		/// Returns true if whole-ship target overlays (e.g. <see cref="WeaponRules.OverrideTargetNineSlice"/>) should be suppressed, or
		/// false if they should be shown. Use this if you're drawing something unique instead. <paramref name="curTarget"/> must be
		/// equal to <see cref="Weapon.CurTargetOrWeaponTarget"/>, except in cases where <see cref="Weapon.CurTarget"/> may be non-null but out of range
		/// (and therefore <see cref="Weapon.CurTargetOrWeaponTarget"/> will be null); in such cases, the current target should still be checked against the
		/// suppression settings using this method.
		/// </summary>
		public bool IsWholeShipTargetInfoSuppressed(Ship sourceShip, ITarget curTarget)
		{
			// The ship-relative check runs before the filter null check, so the flag works even
			// when no parts filter is configured. The three suppression methods below follow the
			// same order.
			if (SuppressWholeShipTargetOverlaysWhenTargetingShipRelativePoints && curTarget is ShipRelativeTarget)
				return true;
			if (SuppressWholeShipTargetOverlaysForPartsFilter == null) return false;
			if (curTarget is not Part part)
				return false;

			return SuppressWholeShipTargetOverlaysForPartsFilter.ValidateHitShipAndPart(part, sourceShip, null, part.Ship, HitEffectFlags.None);
		}

		/// <summary>
		/// Returns true if whole-ship explicit targeting should be suppressed based on the current target,
		/// or false if whole-ship explicit targeting should work as normal based on the current target. <paramref name="curTarget"/> must be
		/// equal to <see cref="Weapon.CurTargetOrWeaponTarget"/>, except in cases where <see cref="Weapon.CurTarget"/> may be non-null but out of range
		/// (and therefore <see cref="Weapon.CurTargetOrWeaponTarget"/> will be null); in such cases, the current target should still be checked against the
		/// suppression settings using this method.
		/// </summary>
		public bool IsShipWideExplicitTargetingSuppressed(Ship sourceShip, ITarget curTarget)
		{
			if (SuppressShipWideExplicitTargetsWhenTargetingShipRelativePoints && curTarget is ShipRelativeTarget)
				return true;
			if (SuppressShipWideExplicitTargetsWhenTargetingPartsFilter == null) return false;
			if (curTarget is not Part part)
				return false;

			return SuppressShipWideExplicitTargetsWhenTargetingPartsFilter.ValidateHitShipAndPart(part, sourceShip, null, part.Ship, HitEffectFlags.None);
		}

		/// <summary>
		/// Returns true if direct control should be allowed or false if it should be disallowed, based on the current target.
		/// <paramref name="curTarget"/> must be
		/// equal to <see cref="Weapon.CurTargetOrWeaponTarget"/>, except in cases where <see cref="Weapon.CurTarget"/> may be non-null but out of range
		/// (and therefore <see cref="Weapon.CurTargetOrWeaponTarget"/> will be null); in such cases, the current target should still be checked against the
		/// suppression settings using this method.
		/// </summary>
		public bool IsDirectControlSuppressed(Ship sourceShip, ITarget curTarget)
		{
			if (SuppressDirectControlWhenTargetingShipRelativePoints && curTarget is ShipRelativeTarget)
				return true;
			if (SuppressDirectControlWhenTargetingPartsFilter == null) return false;
			if (curTarget is not Part part)
				return false;

			return SuppressDirectControlWhenTargetingPartsFilter.ValidateHitShipAndPart(part, sourceShip, null, part.Ship, HitEffectFlags.None);
		}

		/// <summary>
		/// Returns true if this weapon should not add to the firepower rating, based on the current target.
		/// <paramref name="curTarget"/> must be
		/// equal to <see cref="Weapon.CurTargetOrWeaponTarget"/>, except in cases where <see cref="Weapon.CurTarget"/> may be non-null but out of range
		/// (and therefore <see cref="Weapon.CurTargetOrWeaponTarget"/> will be null); in such cases, the current target should still be checked against the
		/// suppression settings using this method.
		/// </summary>
		public bool IsFirepowerEstimationSuppressed(Ship sourceShip, ITarget curTarget)
		{
			// This also suppresses any target that is not ship-relative, null included, when
			// SuppressFirepowerEstimationWhenNotTargetingShipRelativePoints is set, before the
			// parts filter is consulted.
			if (IsFirepowerEstimationSuppressedWhenTargetingShipRelativePoints(curTarget))
				return true;
			if (SuppressFirepowerEstimationWhenTargetingPartsFilter == null) return false;
			if (curTarget is not Part part)
				return false;

			return SuppressFirepowerEstimationWhenTargetingPartsFilter.ValidateHitShipAndPart(part, sourceShip, null, part.Ship, HitEffectFlags.None);
		}

		/// <summary>
		/// Returns true if this weapon should not add to the firepower rating based on whether the given target is a <see cref="ShipRelativeTarget"/>
		/// or not.
		/// <paramref name="curTarget"/> must be
		/// equal to <see cref="Weapon.CurTargetOrWeaponTarget"/>, except in cases where <see cref="Weapon.CurTarget"/> may be non-null but out of range
		/// (and therefore <see cref="Weapon.CurTargetOrWeaponTarget"/> will be null); in such cases, the current target should still be checked against the
		/// suppression settings using this method.
		/// </summary>
		public bool IsFirepowerEstimationSuppressedWhenTargetingShipRelativePoints(ITarget curTarget)
		{
			if (SuppressFirepowerEstimationWhenTargetingShipRelativePoints && curTarget is ShipRelativeTarget)
				return true;
			// A null target is not a ShipRelativeTarget, so with this flag set a weapon with no
			// target is suppressed too.
			if (SuppressFirepowerEstimationWhenNotTargetingShipRelativePoints && curTarget is not ShipRelativeTarget)
				return true;
			return false;
		}

		/// <summary>
		/// Returns true if self-targets should be treated as part targets when saving a <see cref="WeaponTarget"/> based on
		/// the part hit by the explicit target. You must pass the part that was actually targeted, in the case of <see cref="Weapon.CurTargetOrWeaponTarget"/>
		/// that will be in <see cref="IWeaponTarget.Target"/>, not <see cref="Weapon.CurTarget"/> since the latter can refer to a part out of range.
		/// </summary>
		public bool ShouldSaveSelfTargetPartCategories(ITarget curTarget)
		{
			// A match on any one of the part's type categories is enough; a null set or a non-part
			// target gives false.
			if (SaveSelfTargetPartCategories != null && curTarget is Part part)
				foreach (var hitCategory in part.Rules.TypeCategories)
					if (SaveSelfTargetPartCategories.Contains(hitCategory))
						return true;
			return false;
		}

		/// <summary>
		/// Returns true if a given weapon in this weapon's firing cone adds to <see cref="Ship.AIFirepowerRating"/> when targeted by this weapon.
		/// </summary>
		public bool ShouldAddAIFirepowerRatingFromWeapon(Weapon weapon)
		{
			if (AddAIFirepowerRatingsWhenTargetedByPartCategories != null)
			{
				// The other weapon's confirmed explicit target is checked, not this weapon's
				// target, so a weapon whose own estimation is suppressed for that target adds
				// nothing here.
				if (weapon.Rules.IsFirepowerEstimationSuppressedWhenTargetingShipRelativePoints(weapon.ExplicitTargets.CurConfirmedTarget?.Target))
					return false;
				foreach (var cat in weapon.Part.Rules.TypeCategories)
					if (AddAIFirepowerRatingsWhenTargetedByPartCategories.Contains(cat))
						return true;
			}
			return false;
		}

		/// <summary>
		/// Subclasses override this to change the default binding; a null result leaves the weapon
		/// without a default binding unless the data supplies one.
		/// </summary>
		protected virtual int? GetDefaultDirectControlBinding() => 0;

		public enum WeaponToggleOnMode { WantsAndReadyToFire, WantsToFire, HasTarget, HasTargetExceptShipRelative }
	}
}
