/*
 * Aims and fires a turret on a ship part by choosing a target, turning toward it at a limited
 * speed and deciding when to shoot. Each tick runs in two phases. AdjustAimAsyncStep may run a
 * target search and writes the next rotation into _newBaseRelativeRot. AdjustAimSyncStep then
 * commits that rotation and publishes the target in two static weak tables, which stop turrets
 * with PreventOverlappingTargets from sharing one target. A search tries the confirmed explicit
 * target first, then keeps or drops the current auto target, then walks Rules.AutoTargets in
 * priority order through the matching per-kind search. Candidates must pass IsTargetValid, which
 * checks allegiance, claims, range and arc sectors, fog and a line-of-sight raycast.
 */
using Garvetix.Bullets;
using Garvetix.Bullets.Targeting;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts.Colliders;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Physics2D.Dynamics;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Weapons;

internal partial class TurretWeapon :
	Weapon,
	IPartComponentDistance
{
	/// <summary>
	/// Maps a target's OverlappingTargetKey to the turret that claimed it first. The table is
	/// static and shared by every simulation, so GetFirstTargeter also compares Sim before it
	/// trusts an entry.
	/// </summary>
	private static readonly ConditionalWeakTable<object, TurretWeapon> s_firstTargeters = new();
	/// <summary>
	/// Holds each turret's committed target. GetFirstTargeter uses it to check that a claimer still
	/// aims at the claimed key, so a stale entry in s_firstTargeters cannot block other turrets.
	/// </summary>
	private static readonly ConditionalWeakTable<TurretWeapon, ITarget> s_detTargets = new();

	/// <summary>
	/// Turret rotation relative to _baseShipRot, held in the frame of GetBaseArc, which is centred
	/// on zero. A zero value points the turret straight along its mounting direction.
	/// </summary>
	[Serialize(Alias = "BaseRelativeRotation", ReadContentOnly = true, Optional = true)]
	private readonly Wrapper<Direction> _baseRelativeRot = new(Direction.Zero);

	/// <summary>
	/// Rotation computed in the async step and held until AdjustAimSyncStep applies it.
	/// </summary>
	private Direction _newBaseRelativeRot;
	/// <summary>
	/// Fractional count of pending searches; each search subtracts one. At 4 searches per second
	/// and dt 0.1, the value goes 0.4, 0.8, then 1.2, which triggers a search and leaves 0.2. A
	/// search forced by a lost target can push the value below zero. While it stays negative,
	/// rotation freezes unless the turret is under direct control.
	/// </summary>
	[Serialize(Optional = true)]
	private float _accumulatedAcquisitions;
	/// <summary>
	/// Seconds during which the turret does not rotate. Each async step subtracts dt, so the value
	/// can go negative, and raising it through Max never shortens a hold already running.
	/// </summary>
	[Serialize(Optional = true)]
	private float _holdingTarget;

	// We'll hold onto the first ship rotation of this turret -- the direction
	// that the turret points when ship rotation is zero.
	private Direction _baseShipRot;

	/// <summary>
	/// Built once so that each raycast in IsPathToTargetBlocked reuses the same delegate.
	/// </summary>
	private readonly Func<Fixture, Vector2, bool> _isFixtureBlocking;
	/// <summary>
	/// Carries the explicit ship into IsFixtureBlocking for the length of one raycast. Because it
	/// is per thread, turrets stepping on other threads do not see each other's value.
	/// </summary>
	[ThreadStatic]
	private static Ship? s_explicitShipTarget;

	/// <summary>
	/// Index of the AutoTargets rule that found Target, or null for an explicit target or no
	/// target. A target found under direct control is stored complemented, so index 2 becomes ~2 =
	/// -3, and _GetRealAutoFireIndex(-3) returns 2.
	/// </summary>
	private int? _autoTargetIndex;
	/// <summary>
	/// Aligned with Rules.AutoTargets. A null entry means that rule has no toggle and is always
	/// enabled.
	/// </summary>
	private readonly IPartComponentToggle[] _autoTargetToggles;

	public TurretWeaponRules Rules { get; }
	public ITarget? Target { get; private set; }

	float IPartComponentDistance.Distance
	{
		get
		{
			// Measured from the weapon to the target centre; the result is 0 when there is no live
			// target.
			return Target is not null && Target.ExistsInSim(Sim) ? DetWorldLocation.DistanceTo(Target.DetWorldCenter) : 0.0f;
		}
	}

	public TurretWeapon(TurretWeaponRules rules)
		: base(rules)
	{
        Rules = rules;
        _baseRelativeRot.Value = Direction.Zero;
        // Any later change to the relative rotation invalidates the derived rotation, whatever
        // made the change.
        _baseRelativeRot.ValueChanged += (_, _) => InvalidateRotation();
        _isFixtureBlocking = IsFixtureBlocking;
        _autoTargetToggles = new IPartComponentToggle[rules.AutoTargets.Length];
    }

    /// <summary>
    /// Normal uses FiringArc and the current emitter range. Targeting is the search sector and
    /// falls back to ValidArc, then FiringArc, for its arc. Valid is where the emitter's aim point
    /// must lie.
    /// </summary>
    private enum ArcType
	{
		Normal,
		Targeting,
		Valid,
	}

	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		// Adds the deterministic aim state to the hash: the rotation, then the target identity or
		// a 0 marker, then the explicit target behind a 1 or 0 marker. The markers keep a missing
		// value from hashing the same as present data.
		base.GetIntegrityHash(iHash);

		_baseRelativeRot.Value.GetIntegrityHash(iHash);

		if (Target is Part part && part.Ship is not null)
		{
			part.Ship.UniqueID.GetIntegrityHash(iHash);
			part.Location.GetIntegrityHash(iHash);
			Target.DetWorldCenter.GetIntegrityHash(iHash);
		}
		else
		{
			// VAL: 0
			0.GetIntegrityHash(iHash);
		}
		if (ExplicitTargets.CurConfirmedTarget is not null)
		{
			// VAL: 1, then some stuff
			1.GetIntegrityHash(iHash);
			ExplicitTargets.CurConfirmedTarget.GetIntegrityHash(this, iHash);
		}
		else
		{
			// VAL: 0
			0.GetIntegrityHash(iHash);
		}
	}

	public override bool IsInCoverage(Vector2 localPoint, bool checkLOS, float? radiusForIdealRange)
	{
		// Coverage uses the Valid sector with the standard rules range instead of the current
		// range, so temporary range changes do not alter it.
		if (!GetLocalSector(ArcType.Valid, radiusForIdealRange, true).Contains(localPoint))
		{
			return false;
		}
		// Only this ship's own hull can block here. If the first fixture on the ray from the
		// weapon belongs to another ship, the point still counts as covered.
		if (checkLOS && !Rules.AllowFireWithBlockedLOS)
		{
			var segment = new Segment(DetWorldLocation, Ship.DetTransformPointToWorld(localPoint));
			var fixture = Sim.PhysicsWorld.RayCastFirst(segment.Point1, segment.Point2, out _, out _, Category.Cat1, 0.0f, _raycastForTarget);
			if (fixture?.Body.UserData == Ship)
			{
				return false;
			}
		}
		return true;
	}

	public override bool IsInCoverage(Circle localCircle, bool checkLOS, float? radiusForIdealRange)
	{
		// Same test as the point overload, but the sector only has to overlap the circle, and line
		// of sight is traced to the circle's centre.
		if (!GetLocalSector(ArcType.Valid, radiusForIdealRange, true).IntersectsWith(localCircle))
		{
			return false;
		}
		if (checkLOS && !Rules.AllowFireWithBlockedLOS)
		{
			var segment = new Segment(DetWorldLocation, Ship.DetTransformPointToWorld(localCircle.Center));
			var fixture = Sim.PhysicsWorld.RayCastFirst(segment.Point1, segment.Point2, out _, out _, Category.Cat1, 0.0f, _raycastForTarget);
			if (fixture?.Body.UserData == Ship)
			{
				return false;
			}
		}
		return true;
	}

	public override void AdjustAimAsyncStep(Time dt, ulong randSeed)
	{
		float targetSearchesPerSecond = Rules.TargetSearchesPerSecond.GetValue(Part);
		_accumulatedAcquisitions += (float)dt * targetSearchesPerSecond;
		// A search also runs at once when the current target has left the simulation, even if the
		// counter has not reached one.
		if (_accumulatedAcquisitions >= 1.0f || (Target is not null && !Target.ExistsInSim(Sim)))
		{
			bool hadTarget = Target is not null;

			AcquireTarget(randSeed, hadTarget);

			// The decrement also applies to searches forced by a lost target. For example, 0.3
			// becomes -0.7, which pauses automatic rotation until enough time has built the
			// counter back to zero.
			_accumulatedAcquisitions--;

			// Losing a target during this search starts a hold of at least HoldTargetAfterCancel,
			// keeping the turret pointed where it was.
			if (Target is null && hadTarget)
			{
				_holdingTarget = Mathx.Max(_holdingTarget, (float)Rules.HoldTargetAfterCancel);
			}
		}
		// While the weapon toggle is on, the hold keeps being refreshed, so the turret does not
		// turn while it fires.
		if (Rules.HoldTargetWhileFiring > Time.Zero && IsToggleOn)
		{
			_holdingTarget = Mathx.Max(_holdingTarget, (float)Rules.HoldTargetWhileFiring);
		}
		// Rotation is skipped when the counter is negative outside direct control, when a hold is
		// running, or when the rotation toggle is off and ResetRotationIfNotAllowed is false.
		if (
			(IsUnderDirectControl || _accumulatedAcquisitions >= 0.0f) &&
			_holdingTarget <= 0.0f &&
			!(Rules.AllowRotationToggle is { } allowRotationToggle && !Part.GetComponent<IPartComponentToggle>(allowRotationToggle).IsToggleOn && !Rules.ResetRotationIfNotAllowed)
		)
		{
			var arc = GetBaseArc(ArcType.Normal);
			// With the rotation toggle off and a reset allowed, the desired rotation is zero,
			// which returns the turret to its mounting direction. Otherwise the desired ship-local
			// direction is made relative and clamped into the arc.
			var desiredRot = Rules.AllowRotationToggle is { } allowRotationToggle2 && !Part.GetComponent<IPartComponentToggle>(allowRotationToggle2).IsToggleOn
				? Direction.Zero
				: (GetDesiredRotation() - (float)_baseShipRot).Clamp(arc);
			var baseRelativeRot = (Direction)_baseRelativeRot;
			// Arcs narrower than a full circle move linearly in angle, so the turret passes
			// through its centre instead of wrapping across the blind side. A full circle uses
			// RotateToward and takes the shorter way round. The step is RotateSpeed × dt, for
			// example 2 × 0.05 = 0.1.
			if (arc.Width < Angle.ThreeSixty)
			{
				_newBaseRelativeRot = (Direction)Mathx.MoveToward((float)baseRelativeRot, (float)desiredRot, (float)Rules.RotateSpeed.GetValue(Part) * (float)dt);
			}
			else
			{
				_newBaseRelativeRot = baseRelativeRot.RotateToward(desiredRot, (float)Rules.RotateSpeed.GetValue(Part) * (float)dt);
			}
		}
		else
		{
			// Without this line, the sync step would apply a stale rotation from an earlier step.
			_newBaseRelativeRot = _baseRelativeRot.Value;
		}

		_holdingTarget = (float)((Time)_holdingTarget - dt);
	}

	public override void AdjustAimSyncStep()
	{
		// The pending rotation only becomes visible here, so readers see one consistent rotation
		// for the whole tick.
		_baseRelativeRot.Value = _newBaseRelativeRot;

		if (Rules.PreventOverlappingTargets)
		{
			if (Target is not null)
			{
				// Entries already in s_firstTargeters for old targets are left in place. They
				// lapse because GetFirstTargeter compares them against this table.
				s_detTargets.AddOrUpdate(this, Target);
				// The (new) first targeter lays claim to the shared target
				if (GetFirstTargeter(Target) is null)
				{
					s_firstTargeters.AddOrUpdate(Target.OverlappingTargetKey, this);
				}
			}
			else
			{
				// Removing this turret's record releases every claim it held, since
				// GetFirstTargeter will no longer match them.
				s_detTargets.Remove(this);
			}
		}
	}

	public override void InstantAimAtTarget()
	{
		// Snaps straight to the clamped desired rotation, ignoring speed, holds and toggles. A
		// call between an async step and its sync step is overwritten by the pending
		// _newBaseRelativeRot.
		var arc = GetBaseArc(ArcType.Normal);
		_baseRelativeRot.Value = (GetDesiredRotation() - (float)_baseShipRot).Clamp(arc);
	}

	public override ITarget? GetFireTarget(bool checkRange, bool checkProhibited, bool includeExplicitTarget)
	{
		// The turret's own target wins. Without one, the base target is used only when the weapon
		// is not auto-firing.
		return Target ?? (IsAutoFiring() ? null : base.GetFireTarget(checkRange, checkProhibited, includeExplicitTarget));
	}

	public override void ReadFrom(GenericSerialReader reader)
	{
		base.ReadFrom(reader);
		// Loaded state can change the rotation inputs, so the rotation is invalidated here just as
		// the ValueChanged handler does for live changes.
		InvalidateRotation();
	}

	bool IPartComponentDistance.TryGetShipToShipDistance(Ship targetShip, out float distance)
	{
		// Reports a distance only for the ship that holds the current target. The distance runs
		// between ship centres, not from the turret.
		if (Target is not null && Target.Ship == targetShip)
		{
			distance = Ship.DetWorldCenter.DistanceTo(targetShip.DetWorldCenter);
			return true;
		}
		distance = 0.0f;
		return false;
	}

	protected sealed override void OnAddedToPart4(Part part)
	{
		// First we'll store the base rotation of this turret, which will be its rotation when the ship rotation is zero
		_baseShipRot = Part.TransformDirectionFromRules(base.GetRulesRotation());

		for (int i = 0; i < _autoTargetToggles.Length; i++)
		{
			// Resolves each rule's toggle component on the new part. The entries keep the same
			// index as the rules.
			if (Rules.AutoTargets[i].Toggle is { } toggle)
			{
				_autoTargetToggles[i] = Part.GetComponent<IPartComponentToggle>(toggle);
			}
		}
	}

	protected sealed override void OnRemovedFromPart4(Part part)
	{
		// Drops the toggle references of the old part so they are not read after removal.
		Array.Clear(_autoTargetToggles);
	}

	protected sealed override void OnPartAttached()
	{
		// Starts the search counter at a random phase, which spreads the search steps of turrets
		// attached together. A negative counter is left unchanged.
		if (_accumulatedAcquisitions >= 0.0f)
		{
			_accumulatedAcquisitions = Ship.Rand.Single();
		}
	}

	private void AcquireTarget(ulong randSeed, bool hadTarget)
	{
		// Decodes a complemented index back to its rule index; non-negative values pass through.
		int _GetRealAutoFireIndex(int autoTargetIndex)
		{
			return autoTargetIndex >= 0 ? autoTargetIndex : ~autoTargetIndex;
		};
		var targetAttackCommand = (Ship.Commands.CurConfirmedCommand as IAttackCommand)?.Target;
		// When the attack command's ship has gone, the command is ignored and the explicit target
		// is not tried during this search.
		if (targetAttackCommand is not null && !targetAttackCommand.ExistsInSim(Sim))
		{
			targetAttackCommand = null;
		}
		else
		{
			var explicitTarget = ExplicitTargets.CurConfirmedTarget?.Target;
			// A valid confirmed explicit target overrides everything else. Its own ship, or else
			// the attack ship, acts as the explicit ship for the allegiance and line-of-sight
			// checks.
			if (IsTargetValid(explicitTarget, explicitTarget?.Ship ?? targetAttackCommand))
			{
				Target = ExplicitTargets.CurConfirmedTarget!.Target;
				_autoTargetIndex = null;
				return;
			}
		}

		if (_autoTargetIndex is int autoFireIndex)
		{
			// An auto target is kept only if it was found outside direct control or control is
			// still direct, and its rule toggle is absent or on. For example, index -3 is dropped
			// once direct control ends.
			bool keepTarget = (autoFireIndex >= 0 || IsUnderDirectControl) &&
				_autoTargetToggles[_GetRealAutoFireIndex(autoFireIndex)] is not { IsToggleOn: false };
			if (!keepTarget)
			{
				Target = null;
				_autoTargetIndex = null;
			}
		}
		else
		{
			// A null index means the previous target was explicit or absent, so it is cleared here
			// before the auto rules run.
			Target = null;
		}

		bool attackExplicitShip = false;
		int maximumTargetableIndex = int.MaxValue;
		if (IsTargetValid(Target, targetAttackCommand))
		{
			bool ignoreAutoTarget = false;
			// With an attack command, a kept target that is not a part of the commanded ship
			// triggers a search restricted to that ship. If that search finds nothing, the old
			// Target stays.
			if (targetAttackCommand is not null && (Target is not Part targetPart || targetPart.Ship != targetAttackCommand))
			{
				attackExplicitShip = true;
				ignoreAutoTarget = true;
			}
			else if (_autoTargetIndex is int autoFireIndex2)
			{
				autoFireIndex2 = _GetRealAutoFireIndex(autoFireIndex2);
				// An overridable rule lets only higher-priority rules, those with lower indices,
				// replace its target. Non-overridable targets are kept and the search ends.
				if (Rules.AutoTargets[autoFireIndex2].Overridable)
				{
                    ignoreAutoTarget = true;
                    maximumTargetableIndex = autoFireIndex2;
				}
			}
			if (!ignoreAutoTarget)
			{
				return;
			}
		}
		else
		{
			Target = null;
			_autoTargetIndex = null;
		}

		var seedLoc = Part.Location;
		// Mixes the part's grid location into the seed, X in the low 32 bits and Y in the high 32
		// bits. Each part then draws a different yet deterministic random sequence from the same
		// tick seed.
		randSeed ^= (uint)seedLoc.X | ((ulong)seedLoc.Y << 32);
		using var rand = TempFastRand.Alloc(randSeed);

		var worldSector = GetWorldSector(ArcType.Targeting, null);
		// A search that has just lost its target makes InstantSearchesAfterTargetLost passes.
		// Otherwise it makes a single pass.
		int numTargetChecks = hadTarget && Target is null ? Rules.InstantSearchesAfterTargetLost : 1;
		for (int i = 0; i < numTargetChecks; i++)
		{
			// Rules are tried in order and the first success wins, so a lower index means higher
			// priority. maximumTargetableIndex caps the loop when an overridable target is being
			// challenged.
			for (int autoTargetIndex = 0; autoTargetIndex < Rules.AutoTargets.Length && autoTargetIndex < maximumTargetableIndex; autoTargetIndex++)
			{
				if (_autoTargetToggles[autoTargetIndex] is { } toggle && !toggle.IsToggleOn)
				{
					continue;
				}

				bool isUnderDirectControl = IsUnderDirectControl;
				var autoTargetRules = Rules.AutoTargets[autoTargetIndex];
				if (autoTargetRules.EnableInDirectControlMode == false && isUnderDirectControl)
				{
					continue;
				}

				// Each arm assigns Target only when its search succeeds; the "is var" pattern
				// always matches, so acquired equals the search's result.
				bool acquired = autoTargetRules.TargetType switch
				{
					WeaponTargetType.ShipParts => TryAcquireShipTarget(rand, worldSector, targetAttackCommand, attackExplicitShip, out var t, targetShipCenter: false) && (Target = t) is var _0,
					WeaponTargetType.ShipCenters => TryAcquireShipTarget(rand, worldSector, targetAttackCommand, attackExplicitShip, out var t, targetShipCenter: true) && (Target = t) is var _1,
					WeaponTargetType.Bullets => TryAcquireBulletTarget(rand, autoTargetRules, worldSector, out var t) && (Target = t) is var _2,
					WeaponTargetType.Crew => TryAcquireCrewTarget(rand, autoTargetRules, worldSector, out var t) && (Target = t) is var _3,
					WeaponTargetType.Salvage => TryAcquireSalvageTarget(rand, autoTargetRules, worldSector, out var t) && (Target = t) is var _4,
					WeaponTargetType.CollectNuggets => TryAcquireCollectNuggetsTarget(rand, autoTargetRules, worldSector, out var t) && (Target = t) is var _5,
					_ => throw new ArgumentOutOfRangeException(),
				};
				if (acquired)
				{
					// Marks targets found under direct control with a complemented index, so
					// WantsToFire and the keep check in later searches can tell them apart.
					_autoTargetIndex = isUnderDirectControl ? ~autoTargetIndex : autoTargetIndex;
					return;
				}
			}
		}
	}

	private bool TryAcquireShipTarget(Rand rand, Sector worldSector, Ship? explicitShipTarget, bool skipNonExplicitShipTargets,
		[MaybeNullWhen(false)] out ITarget target, bool targetShipCenter)
	{
		// The explicit ship is tried before any other ship. Passing it as its own explicit ship
		// exempts it from the allegiance check and from blocking its own line of sight.
		if (explicitShipTarget is not null)
		{
			if (targetShipCenter)
			{
				if (IsTargetValid(explicitShipTarget, explicitShipTarget))
				{
					target = explicitShipTarget;
					return true;
				}
			}
			else if (TryAcquireShipPartTarget(rand, worldSector, explicitShipTarget, explicitShipTarget, out target))
			{
				return true;
			}
		}
		target = null;
		if (skipNonExplicitShipTargets)
		{
			return false;
		}

		// Collects the ships whose shapes intersect the world targeting sector.
		using var ships = TempList<Ship>.Alloc();
		Sim.Ships.DetFindIntersectingWith(worldSector, ships);
		if (ships.Count == 0)
		{
			return false;
		}

		using var floatWheel = TempFloatRouletteWheel<Ship>.Alloc();
		for (int i = 0; i < ships.Count; i++)
		{
			var detShip = ships[i];
			if (detShip == explicitShipTarget)
			{
				continue;
			}
			if (!detShip.CanBeAttackedBy(Ship, false))
			{
				continue;
			}
			if (!detShip.IsEnemiesWith(Ship))
			{
				continue;
			}
			// Weights the random pick by bounding radius, so with radii 10 and 30 the larger ship
			// is picked three times as often. The explicit ship, non-attackable ships and
			// non-enemies are excluded.
			floatWheel.Add(detShip, detShip.WorldBoundingRadius);
		}
		if (floatWheel.Count == 0)
		{
			return false;
		}

		int numTargetChecks = Rules.TargetChecksPerSearch.GetValue(Part);
		// Up to TargetChecksPerSearch picks are made. For parts, TryAcquireShipPartTarget chooses
		// a part on the picked ship and fills target when it succeeds.
		for (; numTargetChecks > 0 && target is null; numTargetChecks--)
		{
			var targetShip = floatWheel.PickRandom(rand).Object;
			if (targetShipCenter)
			{
				if (!IsTargetValid(targetShip, explicitShipTarget))
				{
					continue;
				}
				target = targetShip;
				break;
			}
			else
			{
				TryAcquireShipPartTarget(rand, worldSector, explicitShipTarget, targetShip, out target);
			}
		}
		return target is not null;
	}

	private bool TryAcquireBulletTarget(Rand rand, WeaponAutoTargetRules autoTargetRules, Sector worldSector,
		[MaybeNullWhen(false)] out ITarget target)
	{
		target = null;
		using var hits = TempList<Geo<BulletTargetable, Vector2>>.Alloc();
		Sim.Bullets.TargetableBullets.FindWithin(worldSector, hits);
		if (hits.Count == 0)
		{
			return false;
		}

		using var bullets = TempList<Bullet>.Alloc();
		for (int i = 0; i < hits.Count; i++)
		{
			var targetable = hits[i].Object;
			var bullet = targetable.Bullet;
			if (!bullet.ShouldBeTargetedBy(Ship))
			{
				continue;
			}
			// A rule without BulletTargetCategories matches no bullets at all.
			if (autoTargetRules.BulletTargetCategories is null)
			{
				continue;
			}
			if (!targetable.MatchesCategories(autoTargetRules.BulletTargetCategories))
			{
				continue;
			}
			bullets.Add(bullet);
		}
		if (bullets.Count == 0)
		{
			return false;
		}

		int numTargetChecks = Rules.TargetChecksPerSearch.GetValue(Part);
		// Draws bullets at random without replacement, so each check tests a different bullet
		// until the check budget or the list runs out.
		for (; numTargetChecks > 0 && bullets.Count > 0; numTargetChecks--)
		{
			var targetable = rand.RemoveElement(bullets);
			if (IsTargetValid(targetable, null))
			{
				target = targetable;
				break;
			}
		}
		return target is not null;
	}

	private bool TryAcquireCrewTarget(Rand rand, WeaponAutoTargetRules autoTargetRules, Sector worldSector,
		[MaybeNullWhen(false)] out ITarget target)
	{
		target = null;
		using var detCrew = TempList<SpaceCrew>.Alloc();
		Sim.Crew.DetFindSpaceCrewIntersectingWith(worldSector, detCrew);
		if (detCrew.Count == 0)
		{
			return false;
		}

		using var possibleTargets = TempList<SpaceCrew>.Alloc();
		for (int i = 0; i < detCrew.Count; i++)
		{
			var detSpaceCrew = detCrew[i];
			if (!detSpaceCrew.ShouldBeTargetedBy(Ship))
			{
				continue;
			}
			possibleTargets.Add(detSpaceCrew);
		}
		if (possibleTargets.Count == 0)
		{
			return false;
		}

		int numTargetChecks = Rules.TargetChecksPerSearch.GetValue(Part);
		for (; numTargetChecks > 0 && possibleTargets.Count > 0; numTargetChecks--)
		{
			var targetCrewMember = rand.RemoveElement(possibleTargets);
			if (!IsTargetValid(targetCrewMember, null))
			{
				continue;
			}
			// Skips a crew member when any crew allied with this ship is within
			// AutoTargetCrewSafetyDist of it.
			if (Rules.AutoTargetCrewSafetyDist > 0)
			{
				var circle = new Circle(targetCrewMember.DetWorldLocation, Rules.AutoTargetCrewSafetyDist);
				if (Sim.Crew.DetHasSpaceCrewIntersectingWith(circle, sc => Ship.IsAlliesWith(sc.Soul.PlayerIndex)))
				{
					continue;
				}
			}
			target = targetCrewMember;
			break;
		}
		return target is not null;
	}

	private bool TryAcquireSalvageTarget(Rand rand, WeaponAutoTargetRules autoTargetRules, Sector worldSector,
		[MaybeNullWhen(false)] out ITarget target)
	{
		using var salvages = TempList<SalvageJob>.Alloc();
		// Candidates come from this ship's confirmed salvage jobs whose part still exists and lies
		// inside the Targeting range and arc.
		foreach (var salvageJob in Ship.Resources.GetSalvageJobs(MPValueType.Confirmed))
		{
			if (!salvageJob.SalvagePart.ExistsInSim(Sim))
			{
				continue;
			}
			var localSalvageLoc = Ship.DetTransformPointFromWorld(salvageJob.SalvagePart.DetWorldCenter);
			if (IsTargetInRange(localSalvageLoc, ArcType.Targeting) &&
				IsTargetInArc(localSalvageLoc, ArcType.Targeting))
			{
				salvages.Add(salvageJob);
			}
		}

		// NOTE: First try the salvage job closest to where we're already aiming.
		// Otherwise it tends to switch back and forth.
		var targetSalvage = GetSingletonNextToNormal(salvages);
		if (targetSalvage is not null && IsTargetValid(targetSalvage, null))
		{
			target = targetSalvage;
			return true;
		}
		// Once the best-aligned job fails, the rest are tried in random order, at most
		// TargetChecksPerSearch of them, skipping this ship's own parts and finished jobs.
		rand.RandomizeOrder(salvages);

		int numTargetChecks = Rules.TargetChecksPerSearch.GetValue(Part);
		for (int i = 0; i < salvages.Count && i < numTargetChecks; i++)
		{
			var salvageJob = salvages[i];
			// Don't salvage from ourself
			if (salvageJob.SalvagePart.Ship == Ship)
			{
				continue;
			}
			if (salvageJob.GetFinished(false) || !IsTargetValid(salvageJob, null))
			{
				continue;
			}
			target = salvageJob;
			return true;
		}
		target = null;
		return false;
	}

	/// <summary>
	/// Returns the job whose direction from the weapon is closest in angle to the weapon's current
	/// world direction. Starting at a full circle lets any job qualify, ties keep the earlier job,
	/// and the result is null when no job qualifies.
	/// </summary>
	SalvageJob? GetSingletonNextToNormal(TempList<SalvageJob> jobs)
	{
		var origin = DetWorldLocation;
		var baseDir = DetWorldDirection;
		var largestAngularDistance = Angle.ThreeSixty;
		SalvageJob? singletonAtTheMoment = null;

		for (int i = 0; i < jobs.Count; i++)
		{
			var j = jobs[i];
			// Should not pick our own salvage job. This may not be possible, but you never know.
			// And why not be sure?
			if (j.SalvagePart.Ship == Ship) continue;

			var target = ((ITarget)j).DetWorldCenter;
			var targetDir = origin.DirectionTo(target);
			var angularDistance = baseDir.AngularDistanceTo(targetDir);
			if (angularDistance < largestAngularDistance)
			{
				largestAngularDistance = angularDistance;
				singletonAtTheMoment = j;
			}
		}

		return singletonAtTheMoment;
	}


	private bool TryAcquireCollectNuggetsTarget(Rand rand, WeaponAutoTargetRules autoTargetRules, Sector worldSector,
		[MaybeNullWhen(false)] out ITarget target)
	{
		// Only manual transfer jobs can yield a target, so without them nothing is scanned.
		if (Ship.Resources.ManualTransferJobs.Count == 0)
		{
			target = null;
			return false;
		}

		using var possibleTargets = TempList<(ResourceTransferJob rtj, Nugget nugget)>.Alloc();
		foreach (var job in Ship.Resources.ManualTransferJobs)
		{
			if (job.ResourcesRequested.Confirmed <= 0)
			{
				continue;
			}
			if (job.Source is not Nugget nugget)
			{
				continue;
			}
			// The sink must be on this ship and accept external delivery, and the nugget must lie
			// inside the Normal firing range and arc rather than the Targeting sector.
			if (!job.Sink.AllowExternalDelivery || job.Sink.Ship != Ship)
			{
				continue;
			}
			var localLoc = Ship.DetTransformPointFromWorld(nugget.DetWorldLocation);
			if (IsTargetInRange(localLoc, ArcType.Normal) &&
				IsTargetInArc(localLoc, ArcType.Normal))
			{
				possibleTargets.Add((job, nugget));
			}
		}

		rand.RandomizeOrder(possibleTargets);
		int numTargetChecks = Rules.TargetChecksPerSearch.GetValue(Part);
		for (int i = 0; i < possibleTargets.Count && i < numTargetChecks; i++)
		{
			var (job, nugget) = possibleTargets[i];
			if (job.GetFinished(MPValueType.Confirmed, true) || !IsTargetValid(nugget, null))
			{
				continue;
			}
			// Pairs the nugget with the sink of its job, so the target carries the nugget's
			// destination.
			target = new CollectNuggetTarget(nugget, job.Sink);
			return true;
		}
		target = null;
		return false;
	}

	protected override bool WantsToFire()
	{
		if (base.WantsToFire())
		{
			return true;
		}
		if (IsUnderDirectControl)
		{
			var input = Ship.Weapons.DirectControlInput!.Value;
			bool usingAimAssistTarget = input.AimAssistTarget is not null && input.AimAssistTarget.ExistsInSim(Sim);

			// Under direct control, the turret fires only while the binding is pressed. The
			// aim-assist target centre, or else the aimed ship-local point, must lie in the Valid
			// arc (range is not checked here), and the path to it must be clear.
			if (IsDirectControlBindingPressed)
			{
				var shouldBeInArc = IsTargetInArc(usingAimAssistTarget ? Ship.DetTransformPointFromWorld(input.AimAssistTarget!.DetWorldCenter) : input.AimAtShipLoc,
					ArcType.Valid);
				return shouldBeInArc
					&& !IsPathToTargetBlocked(
						usingAimAssistTarget ? input.AimAssistTarget!.DetWorldCenter : Ship.DetTransformPointToWorld(input.AimAtShipLoc),
						usingAimAssistTarget ? input.AimAssistTarget!.Ship : GetShipTarget(false, true));
			}
			return false;
		}
		if (Target is null || !Target.ExistsInSim(Sim))
		{
			return false;
		}
		// Targets found under direct control are not auto-fired once direct control ends.
		if (_autoTargetIndex is < 0)
		{
			return false;
		}
		// Fires only when the emitter's aim point is found and the muzzle lies within
		// FireThresholdAngle of it.
		return TryGetLocalAimLoc(Target, out var localMuzzleDir) && IsAimingAtTarget(localMuzzleDir);
	}

	private Direction GetDesiredRotation()
	{
		// The order of preference is the direct-control aim, then Target, then the explicit
		// target, then an idle sweep, then the fallback. The result is ship-local, and the async
		// step makes it relative and clamps it.
		ITarget? targetAttackCommand;
		if (IsUnderDirectControl)
		{
			var input = Ship.Weapons.DirectControlInput!.Value;
			targetAttackCommand = input.AimAssistTarget;
			if (targetAttackCommand is not null && targetAttackCommand.ExistsInSim(Sim) && TryGetLocalAimLoc(targetAttackCommand, out var localMuzzleDirFromTargetAidTarget))
			{
				return ShipLocation.DirectionTo(localMuzzleDirFromTargetAidTarget);
			}
			return ShipLocation.DirectionTo(input.AimAtShipLoc);
		}
		if (Target is not null && Target.ExistsInSim(Sim) && TryGetLocalAimLoc(Target, out var localMuzzleDirFromTarget))
		{
			return ShipLocation.DirectionTo(localMuzzleDirFromTarget);
		}
		targetAttackCommand = ExplicitTargets.CurConfirmedTarget?.Target;
		if (targetAttackCommand is not null && targetAttackCommand.ExistsInSim(Sim) && TryGetLocalAimLoc(targetAttackCommand, out var localMuzzleDir))
		{
			return ShipLocation.DirectionTo(localMuzzleDir);
		}
		if (Ship.Weapons.AutoRotate && Sim is not null)
		{
			Angle arc = Rules.FiringArc.GetValue(Part);
			if (arc > Angle.Zero)
			{
				float rotSpeed = (float)Rules.RotateSpeed.GetValue(Part);
				var arc2 = GetLocalArc(ArcType.Normal);
				// The idle sweep moves from NearEdge across the arc width. Its 0-to-1 factor grows
				// with LogicalTime × RotateSpeed / FiringArc, so a FiringArc of 90 at speed 45
				// covers the arc in about 2 seconds.
				return arc2.NearEdge + (float)arc2.Width * Mathx.PingPong((float)Sim.LogicalTime / (float)arc * rotSpeed, 0.0f, 1.0f);
			}
		}
		return Rules.ReturnToCenter ? _baseShipRot : ShipDirection;
	}

	private Arc GetLocalArc(ArcType arcType)
	{
		Angle arcAngle = arcType switch
		{
			ArcType.Normal => Rules.FiringArc.GetValue(Part),
			ArcType.Targeting => Rules.TargetingArc?.GetValue(Part) ?? Rules.ValidArc?.GetValue(Part) ?? Rules.FiringArc.GetValue(Part),
			ArcType.Valid => (Rules.ValidArc ?? Rules.FiringArc).GetValue(Part),
			_ => throw new ArgumentOutOfRangeException(nameof(arcType), arcType, null),
		};
		// The ship-local arc is centred on _baseShipRot. A width of 120 at base 90 spans 30 to
		// 150.
		return new Arc(_baseShipRot - (float)arcAngle / 2, arcAngle);
	}

	private Arc GetBaseArc(ArcType arcType)
	{
		Angle arcAngle = arcType switch
		{
			ArcType.Normal => Rules.FiringArc.GetValue(Part),
			ArcType.Targeting => Rules.TargetingArc?.GetValue(Part) ?? Rules.ValidArc?.GetValue(Part) ?? Rules.FiringArc.GetValue(Part),
			ArcType.Valid => (Rules.ValidArc ?? Rules.FiringArc).GetValue(Part),
			_ => throw new ArgumentOutOfRangeException(nameof(arcType), arcType, null),
		};
		// Same width as GetLocalArc but centred on zero, matching the frame of _baseRelativeRot
		// that it clamps.
		return new Arc((Direction)(-(float)arcAngle / 2), arcAngle);
	}

	private Sector GetLocalSector(ArcType arcType, float? radiusForIdealRange, bool useRulesRange = false)
	{
		var center = ShipLocation;
		float radius;
		switch (arcType)
		{
			case ArcType.Targeting when Rules.TargetingRange is not null:
				radius = Rules.TargetingRange.Value.GetValue(Part);
				break;
			case ArcType.Targeting when Rules.ValidRange is not null:
			case ArcType.Valid when Rules.ValidRange is not null:
				radius = Rules.ValidRange.Value.GetValue(Part);
				break;
			default:
				// The standard ranges come from the rules. Otherwise the emitter's current ranges
				// are used, and a Targeting sector without its own range is widened by
				// DefaultTargetingRangeFactor.
				if (useRulesRange)
				{
					radius = radiusForIdealRange is not null
						? GetTargetingEmitter().GetStandardIdealRange(radiusForIdealRange.Value)
						: GetTargetingEmitter().GetStandardRange();
				}
				else
				{
					radius = radiusForIdealRange is not null
						? GetTargetingEmitter().GetCurrentIdealRange(radiusForIdealRange.Value)
						: GetTargetingEmitter().GetCurrentRange();
				}

				if (arcType == ArcType.Targeting)
				{
					radius *= Ship.Rules.DefaultTargetingRangeFactor;
				}

				break;
		}
		
		// Ranges are world distances, so they are divided by the ship's scale for the local frame:
		// 600 at scale 2 becomes 300.
		radius /= Ship.WorldUniformScale;
		var circle = new Circle(center, radius);
		var arc = GetLocalArc(arcType);
		return new Sector(circle, arc);
	}

	private Sector GetWorldSector(ArcType arcType, float? radiusForIdealRange, bool useRulesRange = false)
	{
		return Ship.DetTransformShapeToWorld(GetLocalSector(arcType, radiusForIdealRange, useRulesRange));
	}

	private bool IsTargetValid([NotNullWhen(true)] ITarget? target, Ship? explicitShipTarget)
	{
		if (target is null || !target.ExistsInSim(Sim) || target.Sim != Sim)
		{
			return false;
		}
		if (!target.CanBeAttackedBy(Ship, true))
		{
			return false;
		}
		if (Rules.IsTargetProhibited(Ship, target))
		{
			return false;
		}
		// Targets flagged this way act as their own ship's explicit target, which exempts that
		// ship from the allegiance check and from blocking line of sight.
		if (target.AlwaysTreatAsExplicitTarget)
		{
			explicitShipTarget = target.Ship;
		}

		// The confirmed explicit target skips the allegiance and first-targeter checks, and later
		// skips the allied-salvage check too.
		if (target != ExplicitTargets.CurConfirmedTarget?.Target)
		{
			if (target.Ship is { } targetShip && targetShip != explicitShipTarget && !targetShip.IsEnemiesWith(Ship))
			{
				return false;
			}
			if (Rules.PreventOverlappingTargets)
			{
				// Not ourselves (might be not quite possible, but as we might not re-set our own target between
				// ticks, such a thing could happen somehow)
				var firstTargeter = GetFirstTargeter(target);
				if (firstTargeter is not null && firstTargeter != this)
				{
					return false;
				}
			}
		}

		// Ship-relative targets are accepted here without any range, arc, fog or line-of-sight
		// test.
		if (target is ShipRelativeTarget) return true;

		if (target != ExplicitTargets.CurConfirmedTarget?.Target)
		{
			if (target is Part p)
			{
				if (SalvageJob.HasSalvageJob(p, sj => sj.Ship.IsAlliesWith(Ship), true))
				{
					return false;
				}
			}
		}

		var worldLoc = target.DetWorldCenter;
		var localLoc = Ship.DetTransformPointFromWorld(worldLoc);
		// The target centre must lie in the Targeting sector, and the emitter's aim location must
		// then lie in the Valid sector. The fog check uses the centre, while line of sight is
		// traced to the aim location.
		if (!IsTargetInRange(localLoc, ArcType.Targeting) || !IsTargetInArc(localLoc, ArcType.Targeting))
		{
			return false;
		}

		if (!GetTargetingEmitter().TryGetAimLocation(target, false, out var targetLoc))
		{
			return false;
		}
		var localMuzzleDir = Ship.DetTransformPointFromWorld(targetLoc);
		if (!IsTargetInRange(localMuzzleDir, ArcType.Valid) || !IsTargetInArc(localMuzzleDir, ArcType.Valid))
		{
			return false;
		}
		if (!Rules.AllowFireInFogOfWar && !Sim.Ships.TeamSightCirclesContains(Ship.Metadata.Team, worldLoc, true))
		{
			return false;
		}
		return !IsPathToTargetBlocked(targetLoc, explicitShipTarget);
	}

	private bool IsTargetInRange(Vector2 localLoc, ArcType arcType)
	{
		var realRange = arcType switch
		{
			ArcType.Targeting => Rules.TargetingRange?.GetValue(Part) ??
								 Rules.ValidRange?.GetValue(Part) ??
								 GetTargetingEmitter().GetCurrentRange() * Ship.Rules.DefaultTargetingRangeFactor,
			ArcType.Valid => Rules.ValidRange?.GetValue(Part) ?? GetTargetingEmitter().GetCurrentRange(),
			_ => GetTargetingEmitter().GetCurrentRange(),
		};
		realRange /= Ship.WorldUniformScale;
		// Compares squared distances: a point at (60, 80) from the turret with range 100 gives
		// 10000 <= 10000, so it is in range.
		return localLoc.DistanceSquaredTo(ShipLocation) <= realRange.Squared();
	}

	private bool IsTargetInArc(Vector2 localLoc, ArcType arcType)
	{
		var localDir = ShipLocation.DirectionTo(localLoc);
		var arc = GetLocalArc(arcType);
		return arc.Contains(localDir);
	}

	private bool IsPathToTargetBlocked(Vector2 worldTargetLoc, Ship? explicitShipTarget)
	{
		if (Rules.AllowFireWithBlockedLOS)
		{
			return false;
		}
		// Set just before the raycast and cleared right after, so IsFixtureBlocking reads the
		// explicit ship only during this call.
		s_explicitShipTarget = explicitShipTarget;
		var firstFixture = Sim.PhysicsWorld.RayCastAny(
			DetWorldLocation, worldTargetLoc, out _, out _,
			Category.Cat1, Rules.TargetPathThickness / 2.0f, _isFixtureBlocking);
		s_explicitShipTarget = null;
		return firstFixture is not null;
	}

	private bool IsFixtureBlocking(Fixture f, Vector2 p)
	{
		// Returns true when a fixture blocks the shot. Every fixture in this raycast is assumed to
		// belong to a body whose user data is a Ship.
		var ship = (Ship)f.Body.UserData!;
		// Under direct control, only this ship's own fixtures can block.
		if (ship != Ship && IsUnderDirectControl)
		{
			return false;
		}
		if (!ship.ExistsInSim(Sim))
		{
			return false;
		}

		// Not the explicit target, my friend!
		var explicitShipTarget = s_explicitShipTarget;
		if (ship == explicitShipTarget)
		{
			return false;
		}
		if (ship.IsJunk)
		{
			// Junk stops blocking when IgnoreJunkLOSChecks is set, when its own rules say junk
			// does not block, or when the explicit target's JunkBlocksWeaponLOS is true.
			if (Rules.IgnoreJunkLOSChecks || !ship.Rules.JunkBlocksWeaponLOS || explicitShipTarget?.Rules.JunkBlocksWeaponLOS == true)
			{
				return false;
			}
		}
		// The turret's own part and enemy ships never block; enemies are left for the shot to hit.
		if (ship.Physics.GetContactPart(f, p, out _) == Part)
		{
			return false;
		}
		if (ship.IsEnemiesWith(Ship))
		{
			return false;
		}
		// Friendly fixtures in Cat4, Cat5 or Cat3 can be ignored through their matching rules
		// flags, but only when this ship cannot damage them structurally.
		if (Rules.IgnoreFriendlyShipLowLOSChecks && (f.CollisionCategories & Category.Cat4) != 0 &&
			!ship.CanBeDamagedBy(Ship, explicitShipTarget, HealthType.Structural))
		{
			return false;
		}
		if (Rules.IgnoreFriendlyShipHighLOSChecks && (f.CollisionCategories & Category.Cat5) != 0 &&
			!ship.CanBeDamagedBy(Ship, explicitShipTarget, HealthType.Structural))
		{
			return false;
		}
		if ((f.CollisionCategories & Category.Cat3) != 0 && Rules.IgnoreFriendlyStructureLOSChecks &&
			!ship.CanBeDamagedBy(Ship, explicitShipTarget, HealthType.Structural))
		{
			return false;
		}
		return true;
	}

	private bool IsAimingAtTarget(Vector2 localTargetLoc)
	{
		var localMuzzleDir = ShipLocation.DirectionTo(localTargetLoc);
		// The muzzle direction is the relative rotation plus the base. A threshold of 5 with the
		// muzzle at 40 and the target at 43 gives a gap of 3, so the turret can fire.
		var muzzleDir = (Direction)_baseRelativeRot + (float)_baseShipRot;
		return muzzleDir.AngularDistanceTo(localMuzzleDir) <= Rules.FireThresholdAngle.GetValue(Part);
	}

	protected override Direction GetRulesRotation()
	{
		// Converts the full ship-local muzzle direction into the rules frame used by the base
		// weapon.
		return Part.TransformDirectionToRules((Direction)_baseRelativeRot + (float)_baseShipRot);
	}

	private TurretWeapon? GetFirstTargeter(ITarget target)
	{
		object id = target.OverlappingTargetKey;
		// A claim counts only if it comes from the same simulation and the claiming turret's
		// recorded target still has the same key.
		if (s_firstTargeters.TryGetValue(id, out var firstTargeter) && firstTargeter.Sim == Sim)
		{
			s_detTargets.TryGetValue(firstTargeter, out var firstTargeterTarget);
			if (firstTargeterTarget?.OverlappingTargetKey == id)
			{
				return firstTargeter;
			}
		}
		return null;
	}

	protected override void OnAttachedRotationChanged(object sender, EventArgs e)
	{
		// Recomputed before the base handler runs, so the base sees the updated _baseShipRot.
		_baseShipRot = Part.TransformDirectionFromRules(base.GetRulesRotation());
		base.OnAttachedRotationChanged(sender, e);
	}

	protected sealed override void OnNonOperational2()
	{
		// With Target cleared, the next sync step removes this turret's entry in s_detTargets when
		// PreventOverlappingTargets is set, which releases its claim.
		Target = null;
		_autoTargetIndex = null;
	}
}
