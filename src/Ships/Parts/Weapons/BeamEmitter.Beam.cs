using System;
using Garvetix.Bullets.Hits;
using Garvetix.Crew;
using Garvetix.Game;
using Garvetix.Ships.Parts.Colliders;
using Garvetix.Ships.Parts.Defenses;
using Garvetix.Simulation;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

partial class BeamEmitter
{
    /// <summary>
    /// A shot of a beam emitter starts the beam, or keeps a beam that is already on going for
    /// another Duration.
    /// </summary>
    protected override void Emit(float burstProgress)
    {
        if (IsEmitting)
            ExtendEmission();
        else
            StartEmission(GetWorldSpawnLoc(), GetWorldSpawnDir());
    }

    /// <summary>
    /// Turns the beam on at the given place and facing: the time it stays on (a beam read from a
    /// save keeps what it had left), the scale factors, its media effects, and the weapon
    /// manager's step that drives it.
    /// </summary>
    private void StartEmission(Vector2 worldLoc, Direction worldDir)
    {
        _emissionTimeRemaining ??= Rules.Duration.GetValue(Part);
        _emitStartTime = Sim.LogicalTime;
        _hitStartTime = null;
        _hitEndTime = null;
        RefreshScaleFactors();
        IsToggleOn = true;

        if (Rules.BeamMediaEffects != null)
        {
            _beamEffect = MultiMediaEffectNode.Alloc(Rules.BeamMediaEffects, Sim, worldLoc, worldDir, Ship.WorldUniformScale);
            _beamEffect.SetAnchor(this, Rules.BeamMediaEffectsOffset);
            _beamEffect.Parameters.Intensity = _effectsScale;
            _beamEffect.Parameters.CustomShape = this;
            _beamEffect.PlayContinuous();
        }

        ((IWeaponManagerMembers)Ship.Weapons).AddEmittingBeam(this);
        e_valueChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// One fixed step of the beam: it is cast from the emitter along its facing, as far as its
    /// range, and stops at the first thing it may hit (see ValidateHit). Every HitInterval the
    /// hit rules of what it meets are applied there, scaled by the beam's range and ramp-up; the
    /// media effects follow the beam. Once its time is up the beam stops.
    /// </summary>
    void WeaponManager.IBeamEmitterMembers.DoEmitBeam()
    {
        if (_emissionTimeRemaining is not { } remaining)
            return;

        Time interval = Sim.FixedUpdater.Interval;
        if (Rules.UpdateScaleFactorsPerEmit)
            RefreshScaleFactors();

        Vector2 start = GetWorldSpawnLoc();
        Direction dir = GetWorldSpawnDir();
        dir += Rand.Angle((Angle)Rules.Spread.Min.GetValue(Part), (Angle)Rules.Spread.Max.GetValue(Part));
        Vector2 dirVector = Vector2.FromAngle(dir);
        float range = GetCurrentRange();
        _tempWorldSpawnLoc = start;

        Fixture? fixture = Sim.PhysicsWorld.RayCastFirst(start, start + dirVector * range, out Vector2 hitPoint, out _,
            Category.Cat1 | Category.Cat9 | Category.Cat10, Rules.Width / 2, _validateHit);

        HitRules hitRules = Rules.HitNothing;
        Ship? hitShip = null;
        Part? hitPart = null;
        BaseCollider? hitCollider = null;
        ArcShield? hitShield = null;
        SpaceCrew? hitCrew = null;
        if (fixture == null)
        {
            if (!Rules.KeepLengthWhenHitNothing || _length <= 0)
                _length = range;
            hitPoint = start + dirVector * _length;
            if (_hitStartTime != null && _hitEndTime == null)
                _hitEndTime = Sim.LogicalTime;
        }
        else
        {
            _length = start.DistanceTo(hitPoint);
            if (fixture.UserData is ArcShield shield)
            {
                hitShield = shield;
                hitShip = shield.Ship;
                hitRules = Rules.HitShield;
            }
            else if (fixture.Body?.UserData is Ship ship)
            {
                hitShip = ship;
                hitPart = ship.Physics.GetContactPart(fixture, hitPoint, out hitCollider);
                hitRules = hitPart?.Rules.HealthType == HealthType.Operational ? Rules.HitOperational : Rules.HitStructural;
            }
            else if (fixture.Body?.UserData is SpaceCrew crew)
            {
                hitCrew = crew;
                hitRules = Rules.HitCrew;
            }

            // A new hit starts the ramp-up and remembers what it struck first and how far away.
            if (_hitStartTime == null || _hitEndTime != null)
            {
                _hitStartTime = Sim.LogicalTime;
                _hitEndTime = null;
                _initialHitLength = _length;
                _initHitObjectID = hitShip?.UniqueID ?? hitCrew?.UniqueID ?? new ObjectID();
            }
        }
        _effectSeg = new Segment(start, hitPoint);

        float hitEffectsScale = _effectsScale * Mathx.Lerp(Rules.HitEffectsScaleOverRange, GetRangeT()) * Mathx.Lerp(Rules.HitEffectsScaleOverRampUp, GetRampUpT());
        _damageTimeRemaining -= interval;
        if (_damageTimeRemaining <= Time.Zero)
        {
            _damageTimeRemaining = Rules.HitInterval.GetValue(Part);
            if (hitRules?.HitEffects is { } hitEffects)
            {
                using var effectParams = HitEffectParams.Alloc(Sim, hitPoint, Part.Buffs);
                effectParams.FrameOfReference = Ship.Physics.Body.LinearVelocity;
                effectParams.WorldDirection = dir;
                effectParams.SourceShip = Ship;
                effectParams.SourcePlayerIndex = Ship.Metadata.PlayerIndex;
                effectParams.SourceShipRelativePoint = ShipLocation;
                effectParams.SourcePart = Part;
                effectParams.Target = GetFireTarget();
                effectParams.TargetShip = GetOtherShipTarget();
                effectParams.HitShip = hitShip;
                effectParams.HitPart = hitPart;
                effectParams.HitCollider = hitCollider;
                effectParams.HitShield = hitShield;
                effectParams.HitCrew = hitCrew;
                effectParams.EffectScale = hitEffectsScale;
                hitEffects.DoEffect(effectParams);
            }
        }

        UpdateMediaEffects(hitRules, hitPoint, dir);
        e_valueChanged?.Invoke(this, EventArgs.Empty);

        remaining -= interval;
        if (remaining <= Time.Zero)
            StopEmission();
        else
            _emissionTimeRemaining = remaining;
    }

    /// <summary>
    /// What the beam may stop at: operational shields of other ships that its shield filter
    /// allows, the fixtures of other ships as its collision settings for friendly and other,
    /// low and high fixtures allow, and crew its crew filter allows. Only what lies within its
    /// range counts, except what it first hit, which a stretched beam keeps hold of.
    /// </summary>
    private bool ValidateHit(Fixture f, Vector2 p)
    {
        float dist = _tempWorldSpawnLoc.DistanceTo(p);
        if (f.UserData is ArcShield shield)
        {
            return shield.IsOperational && shield.Ship is { } shieldShip && shieldShip != Ship && IsHitCandidate(shieldShip, dist)
                && Rules.ShieldCollisions.ValidateHitShield(shield, Ship, null, GetOtherShipTarget());
        }
        switch (f.Body?.UserData)
        {
            case Ship ship:
                if (ship == Ship || !IsHitCandidate(ship, dist))
                    return false;
                bool high = (f.CollisionCategories & CollisionCategories.HighLOSBlocker) != 0;
                return ship.IsEnemiesWith(Ship)
                    ? (high ? Rules.NonFriendlyShipHighCollisions : Rules.NonFriendlyShipLowCollisions)
                    : (high ? Rules.FriendlyShipHighCollisions : Rules.FriendlyShipLowCollisions);
            case SpaceCrew crew:
                return IsHitCandidate(crew, dist) && Rules.CrewCollisions.ValidateHitCrew(crew, Ship, null, GetOtherShipTarget());
            default:
                return false;
        }
    }

    private void RefreshScaleFactors()
    {
        _effectsScale = _effectsScaleFactor?.Value ?? 1f;
        _valueScale = _valueScaleFactor?.Value ?? 1f;
    }

    /// <summary>
    /// Keeps the beam's effect stretched along the beam, and plays the continuous effect of what
    /// it hits at the hit point, ending the others.
    /// </summary>
    private void UpdateMediaEffects(HitRules? hitRules, Vector2 hitPoint, Direction dir)
    {
        float intensity = _effectsScale * Mathx.Lerp(Rules.MediaEffectsScaleOverRange, GetRangeT()) * Mathx.Lerp(Rules.MediaEffectsScaleOverRampUp, GetRampUpT());
        if (_beamEffect != null)
        {
            _beamEffect.Parameters.Intensity = intensity;
            _beamEffect.Parameters.BeamLength = Mathx.Max(0f, _length + Rules.BeamMediaEffectsLengthOffset);
        }

        UpdateHitEffect(ref _hitOperationalEffect, Rules.HitOperational, hitRules, hitPoint, dir, intensity);
        UpdateHitEffect(ref _hitShieldEffect, Rules.HitShield, hitRules, hitPoint, dir, intensity);
        UpdateHitEffect(ref _hitStructuralEffect, Rules.HitStructural, hitRules, hitPoint, dir, intensity);
        UpdateHitEffect(ref _hitCrewEffect, Rules.HitCrew, hitRules, hitPoint, dir, intensity);
        UpdateHitEffect(ref _hitNothingEffect, Rules.HitNothing, hitRules, hitPoint, dir, intensity);
    }

    private void UpdateHitEffect(ref MultiMediaEffectNode effect, HitRules? rules, HitRules? current, Vector2 hitPoint, Direction dir, float intensity)
    {
        if (rules != null && rules == current && rules.MediaEffects != null)
        {
            if (effect is null)
            {
                effect = MultiMediaEffectNode.Alloc(rules.MediaEffects, Sim, hitPoint, dir, Ship.WorldUniformScale);
                effect.PlayContinuous();
            }
            effect.Location = hitPoint;
            effect.Rotation = dir;
            effect.Parameters.Intensity = intensity;
        }
        else
        {
            StopMediaEffect(ref effect);
        }
    }
}
