/*
 * Base for weapon part components: it counts down reload, decides whether to fire, and raises
 * Triggered when a shot is allowed, leaving aiming and coverage to derived classes.
 * TryFireAsyncStep reloads and stores WantsToFire in _wantsToFire, and TryFireSyncStep then reads
 * that flag together with permission, resources and reload before firing and updating IsToggleOn.
 * OnAddedToPart3 resolves the toggles and emitters from the part and records the weapon in a
 * per-part table read by GetAllOnPart, and OnRemovedFromPart3 clears both. Targets come from
 * ExplicitTargets, then direct-control aim assist, then the ship's attack command.
 */
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Simulation;
using Halfling;
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.Timing;
using Halfling.Collections;
using static Halfling.Extensions;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Vec2 = Halfling.Geometry.Vector2;
using FMath = Halfling.Mathx;
using Halfling.Pooling;
using Halfling.Physics2D.Collision;
using Halfling.Physics2D.Dynamics;

namespace Garvetix.Ships.Parts.Weapons;
/// <summary>
/// Acts as trigger, toggle and value source so other part components can react to shots, read
/// IsToggleOn and read reload progress.
/// </summary>
abstract class Weapon : OperationalChainablePartComponent, IPartComponentTrigger, IPartComponentToggle, IPartComponentValue
{
	#region Nested types:

	/// <summary>
	/// Weapon casts ExplicitTargets to this interface to pass the part's attach and detach events
	/// on to it.
	/// </summary>
	public interface ITargetManagerMembers
	{
		void OnPartAttaching(Ship ship);
		void OnPartDetached(Ship ship);
	}

	/// <summary>
	/// Weapon casts the ship's weapon manager to this interface to report being added, removed, and
	/// changes in its operational state.
	/// </summary>
	public interface IWeaponManagerMembers
	{
		void OnWeaponAdded(Weapon weapon);
		void OnWeaponRemoved(Weapon weapon);
		void OnWeaponOperational(Weapon weapon);
		void OnWeaponNonOperational(Weapon weapon);
	}

	/// <summary>
	/// Targeting emitter used when the rules name no TargetingEmitter. Its infinite range means
	/// range checks in GetFireTarget and GetShipTarget never reject a target.
	/// </summary>
	private class NullEmitter : IEmitter
	{
		private readonly Weapon _weapon;

		public NullEmitter(Weapon weapon)
		{
			_weapon = weapon;
		}

		public Boolean HasResources(Boolean useAnticipated, IDictionary<IResourceStorage, Int32>? usedResources = null)
		{
			return false;
		}

		public float GetStandardRange()
		{
			return float.PositiveInfinity;
		}

		public float GetStandardIdealRange(float targetRadius)
		{
			return float.PositiveInfinity;
		}

		public float GetCurrentRange()
		{
			return float.PositiveInfinity;
		}

		public float GetCurrentIdealRange(float targetRadius)
		{
			return float.PositiveInfinity;
		}

		public float? GetEmittedRadius()
		{
			return null;
		}

		public Vec2 GetLocalSpawnLoc()
		{
			return _weapon.ShipLocation;
		}

		public Direction GetLocalSpawnDir()
		{
			return _weapon.ShipDirection;
		}

		public Vec2 GetWorldSpawnLoc()
		{
			return _weapon.DetWorldLocation;
		}

		public Direction GetWorldSpawnDir()
		{
			return _weapon.DetWorldDirection;
		}

		public Time GetFireDelay()
		{
			return Time.Zero;
		}

		/// <summary>
		/// Aims at the target's current centre with no lead, and always reports success.
		/// </summary>
		public Boolean TryGetAimLocation(ITarget target, Boolean considerDelay, out Vec2 aimLoc)
		{
			aimLoc = target.DetWorldCenter;
			return true;
		}
	}

	#endregion

	#region Serialized fields:

	/// <summary>
	/// How long until the weapon can fire again.
	/// </summary>
	[Serialize(Optional = true)]
	private Time _reloadTimeRemaining;

	#endregion

	/// <summary>
	/// Null means firing needs no permission; HasPermissionToFire then returns true.
	/// </summary>
	private IPartComponentToggle? _firePermissionToggle;
	/// <summary>
	/// Null means the weapon never auto-fires, because IsAutoFiring treats a missing toggle as off.
	/// </summary>
	private IPartComponentToggle? _autoFireToggle;
	/// <summary>
	/// Sized from the rules in the constructor, filled in OnAddedToPart3 and emptied again in
	/// OnRemovedFromPart3.
	/// </summary>
	private readonly IEmitter[] _resourceCheckEmitters;
	/// <summary>
	/// Set when the weapon is added to a part, to either the part's emitter or a NullEmitter, and
	/// set back to null on removal.
	/// </summary>
	private IEmitter _targetingEmitter;
	/// <summary>
	/// Built once in the constructor, so raycasts can be handed the same delegate each time instead
	/// of converting the method group again.
	/// </summary>
	protected readonly Func<Fixture, Vec2, bool> _raycastForTarget;

	/// <summary>
	/// Written by TryFireAsyncStep and read by the following TryFireSyncStep.
	/// </summary>
	private bool _wantsToFire;

	public event EventHandler<EventArgs>? Triggered;

	public event EventHandler<EventArgs>? ToggleChanged;

	#region Properties:

	public WeaponRules Rules
	{
		get;
	}

	public TargetManager ExplicitTargets
	{
		get;
	}

	private int? p_dcBinding;
	[Serialize(Optional = true)]
	public int? DirectControlBinding
	{
		get
		{
			return p_dcBinding;
		}
		// Only bindings that differ from the default are stored in the ship's metadata, keyed by
		// part save data and rules ID; going back to the default removes the entry.
		set
		{
			if(value != p_dcBinding)
			{
				p_dcBinding = value;
				if(Ship != null && Rules.AllowDirectControl)
				{
					var key = (new PartSaveData(Part), Rules.ID);
					if(DirectControlBinding == Rules.DefaultDirectControlBinding)
						Ship.Metadata.WeaponDirectControlBindings.Remove(key);
					else
						Ship.Metadata.WeaponDirectControlBindings[key] = value;
				}
			}
		}
	}

    public override Boolean HasSaveState
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// The checks run from the cheapest to the most involved, and any single failing check excludes
    /// the weapon.
    /// </summary>
    public Boolean ShouldEstimateFirepower
	{
		get
		{
			if(Rules.IsDefensiveOnly || !Rules.IncludeInFirepowerEstimation)
				return false;

			// EstimateFirepowerToggle?
			if(Rules.EstimateFirepowerToggle != null)
			{
				var toggle = Part.GetComponent<IPartComponentToggle>(Rules.EstimateFirepowerToggle.Value);
				if(!toggle.IsToggleOn)
					return false;
			}

			if(Rules.IsFirepowerEstimationSuppressed(Ship, ExplicitTargets.CurConfirmedTarget?.Target))
				return false;

			return true;
		}
	}

	private Boolean p_isToggleOn;
	public Boolean IsToggleOn
	{
		get
		{
			return p_isToggleOn;
		}
		// ToggleChanged fires only on a real change, so setting the same value on every sync step
		// raises no events.
		private set
		{
			if(value != p_isToggleOn)
			{
				p_isToggleOn = value;
				ToggleChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	Boolean IPartComponentToggle.IsToggleOnAnticipated
	{
		get
		{
			return IsToggleOn;
		}
	}

	/// <summary>
	/// Both accessors throw, so a component that subscribes to value changes cannot use a weapon as
	/// its source.
	/// </summary>
	event EventHandler<EventArgs> IPartComponentValue.ValueChanged
	{
		add => throw new NotSupportedException("Weapons do not support being used as a value source for components that require change notifications.");
		remove => throw new NotSupportedException("Weapons do not support being used as a value source for components that require change notifications.");
	}

	/// <summary>
	/// A value of 0 indicates empty and 1 indicates fully charged.
	/// </summary>
	float IPartComponentValue.Value
	{
		get
		{
			// With a fire interval of 2 and 0.5 remaining this gives 1 - 0.25 = 0.75. The clamp
			// covers a slightly negative remainder, which would otherwise push the result just
			// above 1.
			return FMath.Clamp01(1 - (_reloadTimeRemaining / Rules.FireInterval.GetValue(Part)));
		}
	}

	public Boolean IsUnderDirectControl
	{
		get
		{
			// The conditions are checked left to right, so the toggle component is looked up only
			// when every earlier condition holds.
			return Rules.AllowDirectControl
				&& DirectControlBinding != null
				&& Ship.Weapons.DirectControlInput != null
				&& !Rules.IsDirectControlSuppressed(Ship, ExplicitTargets.CurConfirmedTarget?.Target)
				&& (Rules.AllowDirectControlToggle == null || Part.GetComponent<IPartComponentToggle>(Rules.AllowDirectControlToggle.Value).IsToggleOn);
		}
	}

	public Boolean IsDirectControlBindingPressed
	{
		get
		{
			// Binding 3 selects bit 1 << 3 = 8 of FireFlags. Both values are dereferenced without
			// checks, so this assumes IsUnderDirectControl already holds. A null FireOnlyWeapons
			// lets every weapon fire.
			int bindingBit = 1 << DirectControlBinding!.Value;
			var dcInput = Ship.Weapons.DirectControlInput!.Value;
			return (dcInput.FireFlags & bindingBit) != 0
				&& (dcInput.FireOnlyWeapons == null || dcInput.FireOnlyWeapons.Contains(Part.Location));
		}
	}

	#endregion

	/// <summary>
	/// The binding starts at the rules default; OnPartAttaching later replaces it with any binding
	/// stored for this part on the ship.
	/// </summary>
	protected Weapon(WeaponRules rules) : base(rules)
	{
		Rules = rules;
		ExplicitTargets = new TargetManager(this);
		DirectControlBinding = rules.DefaultDirectControlBinding;
		_resourceCheckEmitters = new IEmitter[rules.ResourceCheckEmitters.Count];
		_raycastForTarget = RaycastForTarget;
	}

	/// <summary>
	/// Only the part location and reload time feed the integrity hash.
	/// </summary>
	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		Part.Location.GetIntegrityHash(iHash);
		_reloadTimeRemaining.GetIntegrityHash(iHash);
	}

	/// <summary>
	/// The target manager's state is saved under its own "ExplicitTargets" path, the same path
	/// ReadFrom reads back.
	/// </summary>
	public override void WriteTo(GenericSerialWriter writer)
	{
		base.WriteTo(writer);
		ExplicitTargets.WriteTo(writer.GetWriterAtPath("ExplicitTargets"));
	}

	public override void ReadFrom(GenericSerialReader reader)
	{
		base.ReadFrom(reader);
		ExplicitTargets.ReadFrom(reader.GetReaderAtPath("ExplicitTargets"));
	}

	public virtual void AdjustAimAsyncStep(Time dt, UInt64 randSeed)
	{
	}

	public virtual void AdjustAimSyncStep()
	{
	}

	public virtual void InstantAimAtTarget()
	{
	}

	public void TryFireAsyncStep()
	{
		// Reload advances by one fixed-update interval per call, independent of how often
		// targeting runs.
		IncrementalReload(Sim.FixedUpdater.Interval);
		_wantsToFire = WantsToFire();
	}

	public void TryFireSyncStep()
	{
		var canFire = _wantsToFire && HasPermissionToFire() && HasResources(false);
		// Adding the interval instead of setting it keeps any overshoot: with an interval of 1 and
		// 0.02 already past, reload restarts at 0.98, so the firing rate does not drift. At most
		// one shot fires per call.
		if(canFire && _reloadTimeRemaining <= 0)
		{
			_reloadTimeRemaining += Rules.FireInterval.GetValue(Part);
			Triggered?.Invoke(this, EventArgs.Empty);
		}

		// The rules pick what the toggle reports. Target-based modes ask for a target with no
		// range or prohibition checks and stay off under direct control.
		IsToggleOn = Rules.ToggleOnMode switch
		{
			WeaponRules.WeaponToggleOnMode.WantsAndReadyToFire => canFire,
			WeaponRules.WeaponToggleOnMode.WantsToFire => _wantsToFire,
			WeaponRules.WeaponToggleOnMode.HasTarget => GetFireTarget(false, false, false) != null && !IsUnderDirectControl,
			WeaponRules.WeaponToggleOnMode.HasTargetExceptShipRelative => GetFireTarget(false, false, false) is { } t and not ShipRelativeTarget && !IsUnderDirectControl,
			_ => throw new ArgumentOutOfRangeException()
		};
	}

	/// <summary>
	/// In this base version, excluding the explicit target always yields null. Otherwise the
	/// confirmed target is used, then aim assist under direct control, and a target no longer in
	/// the sim is dropped at each stage.
	/// </summary>
	public virtual ITarget? GetFireTarget(Boolean checkRange, Boolean checkProhibited, Boolean includeExplicitTarget)
	{
		if(!includeExplicitTarget)
			return null;

		var target = ExplicitTargets.CurConfirmedTarget?.Target;
		if(target != null && !target.ExistsInSim(Sim, false))
			target = null;
		if(target == null && IsUnderDirectControl)
        {
			target = Ship.Weapons.DirectControlInput!.Value.AimAssistTarget;
			if(target != null && !target.ExistsInSim(Sim, false))
				target = null;
		}

		if(target != null)
		{
			if(checkRange)
			{
				float range = GetTargetingEmitter().GetCurrentRange();
				// Comparing squared distances avoids a square root; an infinite range never
				// rejects.
				if(DetWorldLocation.DistanceSquaredTo(target.DetWorldCenter) > range.Squared())
					return null;
			}
			if(checkProhibited && Rules.IsTargetProhibited(Ship, target))
				return null;
		}

		return target;
	}

	/// <summary>
	/// Falls back to the ship's attack command target when no fire target is found, applying the
	/// same range and prohibition checks.
	/// </summary>
	public virtual Ship? GetShipTarget(Boolean checkRange, Boolean checkProhibited)
	{
		var bestTarget = GetFireTarget(checkRange, checkProhibited, true)?.Ship;
		if(bestTarget is not null)
			return bestTarget;

		// Fall back to command-target, if in range, etc.

		var targetCmd = Ship.Commands.CurConfirmedCommand as IAttackCommand;
		bestTarget = targetCmd?.Target;
		// An attack target that has left the sim yields null.
		if(bestTarget != null && !bestTarget.ExistsInSim(Sim, true, false))
			return null;

		if(bestTarget != null && bestTarget.ExistsInSim(Sim, true, false))
		{
			if(checkRange)
			{
				float range = GetTargetingEmitter().GetCurrentRange();
				if(DetWorldLocation.DistanceSquaredTo(bestTarget.DetWorldCenter) > range.Squared())
					return null;
			}
			if(checkProhibited && Rules.IsTargetProhibited(Ship, bestTarget))
				return null;
		}

		return bestTarget;
	}

	public virtual Boolean HasPermissionToFire()
	{
		return _firePermissionToggle == null || _firePermissionToggle.IsToggleOn;
	}

	/// <summary>
	/// With no emitters to check, the weapon always counts as having resources.
	/// </summary>
	public Boolean HasResources(Boolean useAnticipated)
	{
		if(_resourceCheckEmitters.Length == 0)
			return true;

		// In this mode every emitter must pass, and all of them share one usedResources dictionary
		// during the loop. The using declaration disposes it on every return path.
		if(Rules.ResourceCheckRequiresAllEmitters)
		{
			using var resourcesUsed = TempDictionary<IResourceStorage, Int32>.Alloc();
			for(int i = 0; i < _resourceCheckEmitters.Length; ++i)
			{
				if(!_resourceCheckEmitters[i].HasResources(useAnticipated, resourcesUsed))
					return false;
			}
			return true;
		}
		else
		{
			// Here one emitter with resources is enough, and each emitter is checked on its own
			// without a shared dictionary.
			for(int i = 0; i < _resourceCheckEmitters.Length; ++i)
			{
				if(_resourceCheckEmitters[i].HasResources(useAnticipated, usedResources: null))
					return true;
			}
			return false;
		}
	}

	public abstract Boolean IsInCoverage(Vec2 localPoint, Boolean checkLOS, float? radiusForIdealRange);

	public abstract Boolean IsInCoverage(Circle localCircle, Boolean checkLOS, float? radiusForIdealRange);

	public abstract void DrawCoverageArea(Vec2 shipLoc, Direction shipRot, Color colorFactor);

	public float GetStandardRange()
	{
		return _targetingEmitter.GetStandardRange();
	}

	public float GetStandardIdealRange(float targetRadius)
	{
		return _targetingEmitter.GetStandardIdealRange(targetRadius);
	}

	/// <summary>
	/// The lock guards only the cache reads and writes, so the recursive rating of other weapons
	/// runs without holding it. A base rating of 3 plus two counted weapons rated 2 and 1 gives 6.
	/// TryAdd keeps any value already cached, but this call still returns its own result.
	/// </summary>
	public float GetAIFirepowerRating(ReversibleDictionary<Weapon, Part> selfTargetMap, Dictionary<Weapon, Single> aiFirepowerRatingCache)
	{
		if(selfTargetMap == null)
			throw new ArgumentNullException(nameof(selfTargetMap));
		if(aiFirepowerRatingCache == null)
			throw new ArgumentNullException(nameof(aiFirepowerRatingCache));

		lock(aiFirepowerRatingCache)
		{
			if(aiFirepowerRatingCache.TryGetValue(this, out var cached))
				return cached;
		}

		float result = Rules.AIFirepowerRating.GetValue(Part);
		if(Rules.AddAIFirepowerRatingsWhenTargetedByPartCategories != null && selfTargetMap.TryGetKeys(Part, out var otherWeapons))
		{
			foreach(var v in otherWeapons)
			{
				if(Rules.ShouldAddAIFirepowerRatingFromWeapon(v))
					result += v.GetAIFirepowerRating(selfTargetMap, aiFirepowerRatingCache);
			}
		}
		lock(aiFirepowerRatingCache)
			aiFirepowerRatingCache.TryAdd(this, result);
		return result;
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		gui.Label($"<white>Reload Time Remaining:</white> {_reloadTimeRemaining:0.0#}");
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent?)_firePermissionToggle, "FirePermissionToggle");
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent?)_autoFireToggle, "AutoFireToggle");
	}

	/// <summary>
	/// Keyed weakly by part, so a part that is no longer referenced elsewhere drops its entry; each
	/// list is created on first use.
	/// </summary>
	private static readonly ConditionalWeakTable<Part, List<Weapon>> s_partWeapons = new();
	/// <summary>
	/// Returns the stored list itself, so later adds and removes on the part show through it.
	/// </summary>
	public static IEnumerable<Weapon> GetAllOnPart(Part part)
	{
		if(part == null)
			throw new ArgumentNullException(nameof(part));
		if(s_partWeapons.TryGetValue(part, out List<Weapon> epcs))
			return epcs;
		return Enumerable.Empty<Weapon>();
	}

	public static Boolean HasOnPart(Part part)
	{
		if(part == null)
			throw new ArgumentNullException(nameof(part));
		// A part whose weapons have all been removed still has an entry, but the count check
		// reports false.
		return s_partWeapons.TryGetValue(part, out List<Weapon> epcs) && epcs.Count > 0;
	}

	protected sealed override void OnAddedToPart3(Part part)
	{
		// Reload starts at a full interval, so a newly added weapon cannot fire at once.
		_reloadTimeRemaining = Rules.FireInterval.GetValue(part);
		if(Rules.FirePermissionToggle != null)
			_firePermissionToggle = Part.GetComponent<IPartComponentToggle>(Rules.FirePermissionToggle.Value);
		if(Rules.AutoFireToggle != null)
			_autoFireToggle = Part.GetComponent<IPartComponentToggle>(Rules.AutoFireToggle.Value);
		for(int i = 0; i < _resourceCheckEmitters.Length; ++i)
			_resourceCheckEmitters[i] = part.GetComponent<IEmitter>(Rules.ResourceCheckEmitters[i]);
		if(Rules.TargetingEmitter != null)
			_targetingEmitter = part.GetComponent<IEmitter>(Rules.TargetingEmitter.Value);
		else
			_targetingEmitter = new NullEmitter(this);
		// Registration and OnAddedToPart4 come after the toggles and emitters are resolved, so
		// derived hooks can already use them.
		var w = s_partWeapons.GetValue(part, _ => new List<Weapon>());
		w.Add(this);
		OnAddedToPart4(part);
	}

	protected virtual void OnAddedToPart4(Part part)
	{
	}

	protected sealed override void OnRemovedFromPart3(Part part)
	{
		_firePermissionToggle = null;
		_autoFireToggle = null;
		for(int i = 0; i < _resourceCheckEmitters.Length; ++i)
			_resourceCheckEmitters[i] = null;
		_targetingEmitter = null;
		// Throws if this weapon was never registered on the part, or was already removed from it.
		if(!s_partWeapons.TryGetValue(part, out var w) || !w.Remove(this))
			throw new InvalidOperationException("Wasn't associated with a part.");
		OnRemovedFromPart4(part);
	}

	protected virtual void OnRemovedFromPart4(Part part)
	{
	}

	protected sealed override void OnPartAttaching(Ship ship)
	{
		// The stored binding is restored before the ship's weapon manager hears about the weapon.
		if(Rules.AllowDirectControl)
		{
			var key = (new PartSaveData(Part), Rules.ID);
			if(ship.Metadata.WeaponDirectControlBindings.TryGetValue(key, out int? controlBinding))
				DirectControlBinding = controlBinding;
		}
		((IWeaponManagerMembers)ship.Weapons).OnWeaponAdded(this);
		((ITargetManagerMembers)ExplicitTargets).OnPartAttaching(ship);
	}

	/// <summary>
	/// Undoes the attach steps in reverse order.
	/// </summary>
	protected sealed override void OnPartDetached(Ship ship)
	{
		((ITargetManagerMembers)ExplicitTargets).OnPartDetached(ship);
		((IWeaponManagerMembers)ship.Weapons).OnWeaponRemoved(this);
	}

	protected sealed override void OnOperational()
	{
		((IWeaponManagerMembers)Ship.Weapons).OnWeaponOperational(this);
		OnOperational2();
	}

	protected virtual void OnOperational2()
	{
	}

	protected sealed override void OnNonOperational()
	{
		((IWeaponManagerMembers)Ship.Weapons).OnWeaponNonOperational(this);
		// Losing operation restarts the full reload and turns the toggle off at once.
		_reloadTimeRemaining = Rules.FireInterval.GetValue(Part);
		IsToggleOn = false;
		OnNonOperational2();
	}

	protected virtual void OnNonOperational2()
	{
	}

	/// <summary>
	/// Counts down to the next time the weapon can fire.
	/// </summary>
	protected virtual void IncrementalReload(Time deltaTime)
	{
		// The count stops once it reaches zero or less. It can end slightly negative, and
		// TryFireSyncStep carries that remainder into the next interval.
		if(_reloadTimeRemaining > 0)
		{
			_reloadTimeRemaining -= deltaTime;
		}
	}

	/// <summary>
	/// Determines whether or not to fire the weapon in the next sim update.
	/// </summary>
	protected virtual Boolean WantsToFire()
	{
		return IsAutoFiring();
	}

	/// <summary>
	/// Whether the auto-fire toggle is on.
	/// </summary>
	protected Boolean IsAutoFiring()
	{
		return _autoFireToggle?.IsToggleOn ?? false;
	}

	/// <summary>
	/// Gets the emitter used for range checks when targeting.
	/// </summary>
	protected IEmitter GetTargetingEmitter()
	{
		return _targetingEmitter;
	}

	/// <summary>
	/// Raycast filter that decides whether a hit fixture counts when checking line of sight to a target.
	/// </summary>
	protected Boolean RaycastForTarget(Fixture f, Vec2 p)
	{
		if(f.Body.UserData is Ship otherShip)
		{
			Ship? shipTarget = null;
			// The ship target is looked up only on first use. A null result is looked up again on
			// the next use, because ??= stores only non-null values.
			Ship? Shd() => shipTarget ??= GetShipTarget(false, true);

			if(Rules.IgnoreFriendlyShipLowLOSChecks && (f.CollisionCategories & CollisionCategories.LOSBlocker) != 0
				&& !otherShip.CanBeDamagedBy(Ship, Shd(), HealthType.Structural))
				return false;

			if(Rules.IgnoreFriendlyShipHighLOSChecks && (f.CollisionCategories & CollisionCategories.HighLOSBlocker) != 0
				&& !otherShip.CanBeDamagedBy(Ship, Shd(), HealthType.Structural))
				return false;

			// Allow junk ships to pass?
			if(otherShip.IsJunk && (Rules.IgnoreJunkLOSChecks || !otherShip.Rules.JunkBlocksWeaponLOS || (Shd()?.Rules.JunkBlocksWeaponLOS ?? false)))
				if(otherShip != Ship && otherShip != Shd())
					return false;

			// On outer fixtures, a damageable ship counts only if enemy structure auto-targeting
			// is allowed or it has no operational parts; a friendly ship counts unless friendly
			// structure checks are ignored.
			if((f.CollisionCategories & CollisionCategories.Outer) != 0)
			{
				return otherShip.CanBeDamagedBy(Ship, Shd(), HealthType.Structural)
					? Rules.AllowEnemyStructureAutoTargeting || otherShip.Parts.OperationalCount == 0
					: !Rules.IgnoreFriendlyStructureLOSChecks;
			}
		}

		return true;
	}
}
