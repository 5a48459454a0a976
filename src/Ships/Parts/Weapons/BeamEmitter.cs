/*
 * Runs a beam weapon that, once emission starts, keeps firing for a duration that ExtendEmission
 * can reset. It tracks the beam length, the times the beam started and stopped hitting, and a
 * ramp-up factor derived from those times. Progress through the range and through the ramp-up
 * feeds both the value exposed to other part components and the resource usage factor, each
 * through curves in BeamEmitterRules. The beam segment also acts as a custom effect shape.
 * Stopping emission, including when the part becomes non-operational, resets the beam state, ends
 * all six media effects and removes the beam from the weapon manager's emitting list.
 */
using System;
using Garvetix.Game;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.Physics2D.Dynamics;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

partial class BeamEmitter : Emitter, WeaponManager.IBeamEmitterMembers, IPartComponentToggle, IPartComponentValue, ICustomEffectShape,
    IPartComponentDistance
{
    /// <summary>
    /// Non-null while emitting and the sole source of IsEmitting; it also loads from the alias key.
    /// </summary>
    [Serialize(Optional = true, Alias = "_emissionTimeRemaining2")]
    private Time? _emissionTimeRemaining;
    [Serialize(Optional = true)]
    private Time _damageTimeRemaining;
    [Serialize(Optional = true)]
    private Time _emitStartTime;
    /// <summary>
    /// Both hit times are null before any hit. A start with no end means a hit is in progress, and
    /// both set means the hit has ended, as IsHitting reads.
    /// </summary>
    [Serialize(Optional = true)]
    private Time? _hitStartTime;
    [Serialize(Optional = true)]
    private Time? _hitEndTime;
    [Serialize(Optional = true)]
    private float _length;
    [Serialize(Optional = true)]
    private float _initialHitLength;
    [Serialize(Optional = true)]
    private ObjectID _initHitObjectID;
    [Serialize(Optional = true)]
    private float _effectsScale;
    /// <summary>
    /// Multiplies the exposed Value; StopEmission zeroes it.
    /// </summary>
    [Serialize(Optional = true)]
    private float _valueScale;

    private IPartComponentValue _effectsScaleFactor;
    private IPartComponentValue _valueScaleFactor;
    private MultiMediaEffectNode _beamEffect;
    private MultiMediaEffectNode _hitOperationalEffect;
    private MultiMediaEffectNode _hitShieldEffect;
    private MultiMediaEffectNode _hitStructuralEffect;
    private MultiMediaEffectNode _hitCrewEffect;
    private MultiMediaEffectNode _hitNothingEffect;

    private Segment _effectSeg;
    /// <summary>
    /// Delegate for ValidateHit, created once in the constructor instead of at each use.
    /// </summary>
    private readonly Func<Fixture, Vector2, bool> _validateHit;
    private Vector2 _tempWorldSpawnLoc;
    private bool p_isToggleOn;

    public BeamEmitterRules Rules { get; }

    public bool IsEmitting
    {
        get => _emissionTimeRemaining != null;
    }

    public bool IsToggleOn
    {
        get => p_isToggleOn;
        private set
        {
            // ToggleChanged fires only on an actual change, so setting the same value twice
            // notifies once.
            if (value != p_isToggleOn)
            {
                p_isToggleOn = value;
                ToggleChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public float Length
    {
        get => _length;
    }

    public float InitialHitLength
    {
        get
        {
            // After a hit ends, the length stays reported until InitHitLengthResetDelay passes:
            // with a delay of 2 and a hit ending at 10, it is kept while logical time is below 12.
            // With no simulation it reads 0.
            if (_hitEndTime is { } endTime)
            {
                if (Sim?.LogicalTime - Rules.InitHitLengthResetDelay is { } timeSinceEnd && timeSinceEnd < endTime)
                    return _initialHitLength;
            }
            else if (_hitStartTime != null)
                return _initialHitLength;
            return 0;
        }
    }

    public bool IsHitting
    {
        get => _hitStartTime != null && _hitEndTime == null;
    }

    bool IPartComponentToggle.IsToggleOnAnticipated
    {
        get => IsToggleOn;
    }

    event EventHandler<EventArgs> IPartComponentValue.ValueChanged
    {
        add => e_valueChanged += value;
        remove => e_valueChanged -= value;
    }

    private event EventHandler<EventArgs> e_valueChanged;
    
    float IPartComponentValue.Value
    {
        // This is the product of the value scale, a curve over range progress and a curve over
        // ramp-up progress.
        get => _valueScale * Mathx.Lerp(Rules.ValueOverRange, GetRangeT()) * Mathx.Lerp(Rules.ValueOverRampUp, GetRampUpT());
    }

    public event EventHandler<EventArgs> ToggleChanged;

    float IPartComponentDistance.Distance => _length;

    public BeamEmitter(BeamEmitterRules rules)
        : base(rules)
    {
        Rules = rules;
        _validateHit = ValidateHit;
    }

    public override bool TryGetAimLocation(ITarget target, bool considerDelay, out Vector2 aimLoc)
    {
        aimLoc = target.DetWorldCenter;
        return true;
    }

    public override float GetCurrentRange()
    {
        // While an initial hit length is still reported, the stretch range replaces the buffed
        // base range.
        if (Rules.StretchRange is { } stretchRange && InitialHitLength > 0)
            return stretchRange.GetValue(Part.Buffs);
        return Rules.GetRange(Part.Buffs);
    }

    public override float? GetEmittedRadius()
    {
        return Rules.Width / 2;
    }

    /// <summary>
    /// We want sustained beams to be able to fire every frame regardless of fire delay.
    /// </summary>
    public override Time GetFireDelay()
    {
        if (Rules.Duration.GetValue(Part) > 0)
            return Time.Zero;
        return base.GetFireDelay();
    }

    bool IPartComponentDistance.TryGetShipToShipDistance(Ship targetShip, out float distance)
    {
        // Always returns false, with distance 0.
        distance = 0;
        return false;
    }

    public override void DoExpandedDebugGui(QuickGui gui)
    {
        base.DoExpandedDebugGui(gui);
        PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_effectsScaleFactor, "EffectsScaleFactor");
        PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_valueScaleFactor, "ValueScaleFactor");
    }

    bool ICustomEffectShape.IntersectsWith(RotRect rr) => _effectSeg.IntersectsWith(rr);
    bool ICustomEffectShape.IntersectsWith(Circle c) => _effectSeg.IntersectsWith(c);
    Vector2 ICustomEffectShape.FindClosestPoint(Vector2 point) => _effectSeg.FindClosestPoint(point);
    /// <summary>
    /// Gives a random point measured along the beam from its start, with y equal to 0, rather than
    /// a point in the segment's own coordinates.
    /// </summary>
    Vector2 ICustomEffectShape.GetRandomPoint(Rand rand) => new(rand.Single() * _effectSeg.Length, 0);
    Vector2 ICustomEffectShape.GetEndPoint() => _effectSeg.Point2;

    protected sealed override void OnAddedToPart4(Part part)
    {
        // Optional scale factors are looked up by ID among the part's components when the emitter
        // is added, and are cleared on removal.
        if (Rules.EffectsScaleFactor is {} effectsScaleFactorID)
            _effectsScaleFactor = part.GetComponent<IPartComponentValue>(effectsScaleFactorID);
        if (Rules.ValueScaleFactor is {} valueScaleFactorID)
            _valueScaleFactor = part.GetComponent<IPartComponentValue>(valueScaleFactorID);
    }
    
    protected sealed override void OnRemovedFromPart4(Part part)
    {
        _effectsScaleFactor = null;
        _valueScaleFactor = null;
    }
    
    protected sealed override void OnOperational2()
    {
        // An emission that still has time remaining restarts from the current spawn location and
        // direction.
        if (_emissionTimeRemaining != null)
            StartEmission(GetWorldSpawnLoc(), GetWorldSpawnDir());
    }
    
    protected sealed override void OnNonOperational2()
    {
        if (IsEmitting)
            StopEmission();
    }

    private void ExtendEmission()
    {
        // Sets the remaining time to the full duration rather than adding to what is left.
        _emissionTimeRemaining = Rules.Duration.GetValue(Part);
    }

    private void StopEmission()
    {
        _emissionTimeRemaining = null;
        _damageTimeRemaining = 0;
        StopMediaEffect(ref _beamEffect);
        StopMediaEffect(ref _hitOperationalEffect);
        StopMediaEffect(ref _hitShieldEffect);
        StopMediaEffect(ref _hitStructuralEffect);
        StopMediaEffect(ref _hitCrewEffect);
        StopMediaEffect(ref _hitNothingEffect);
        _length = 0;
        _initialHitLength = 0;
        // A default ID clears the initial hit target, so IsHitCandidate falls back to the range
        // check.
        _initHitObjectID = new ObjectID();
        _valueScale = 0;
        IsToggleOn = false;
        // Value listeners are notified because the value scale and the toggle have just changed.
        e_valueChanged?.Invoke(this, EventArgs.Empty);
        ((IWeaponManagerMembers)Ship.Weapons).RemoveEmittingBeam(this);
    }

    private static void StopMediaEffect(ref MultiMediaEffectNode mediaEffect)
    {
        if (mediaEffect is not null)
        {
            var node = mediaEffect;
            // A ref parameter cannot be captured by a lambda, and the field is nulled right after,
            // so a local copy is ended later through the simulation's non-deterministic queue.
            node.Sim.EnqueueNonDeterministic(() => node.EndContinuous(false));
            mediaEffect = null;
        }
    }

    protected override float GetResourceUsageFactor()
    {
        return base.GetResourceUsageFactor() * Mathx.Lerp(Rules.ResourceUsageScaleOverRange, GetRangeT()) *
               Mathx.Lerp(Rules.ResourceUsageScaleOverRampUp, GetRampUpT());
    }

    private float GetRangeT()
    {
        if (!IsToggleOn)
            return 0;
        var minRange = 0;
        // Uses the stretch range when one is defined, otherwise the normal range; length 30 on a
        // range of 120 gives 0.25, or 0.75 with InvertRangeScaling.
        var maxRange = Rules.StretchRange?.GetValue(Part) ?? Rules.Range.GetValue(Part);
        var t = Mathx.InverseLerp(minRange, maxRange, _length);
        if (Rules.InvertRangeScaling)
            t = 1 - t;
        return t;
    }
    
    private float GetRampUpT()
    {
        // With no simulation, time reads as zero.
        var time = Sim?.LogicalTime ?? Time.Zero;
        var rampUpTime = (float)Rules.RampUpTime.GetValue(Part);
        if (rampUpTime > 0)
        {
            if (!IsToggleOn)
                return 0;
            if (Rules.RequireHitForRampUp)
            {
                // For a finished hit, take the lower of the ramp-up from hit start (capped at hit
                // end) and the ramp-down after the end. With a ramp-up of 2, a hit from 10 to 11
                // at time 12 gives up 0.5 and down 0.5, so 0.5.
                if (_hitStartTime is { } hitStart && _hitEndTime is {} hitEnd)
                {
                    var rampUpTFromStart = Mathx.InverseLerp(hitStart, hitStart + rampUpTime, Mathx.Min(time, hitEnd));
                    var rampUpTFromEnd = Mathx.InverseLerp(hitEnd + rampUpTime, hitEnd, time);
                    return Mathx.Min(rampUpTFromStart, rampUpTFromEnd);
                }

                if (_hitStartTime is { } hitStart2)
                {
                    return Mathx.InverseLerp(hitStart2, hitStart2 + rampUpTime, time);
                }

                return 0;
            }
            // Without RequireHitForRampUp, ramp-up is counted from the emission start.
            return Mathx.InverseLerp(_emitStartTime, _emitStartTime + rampUpTime, time);
        }
        // A ramp-up time of zero or less means the beam is fully ramped from the start.
        return 1;
    }

    private bool IsHitCandidate(SimObject obj, float dist)
    {
        // The object of the initial hit stays a candidate beyond Range, while others must be
        // within the base Range. All candidates must belong to this simulation.
        return obj.Sim == Sim && (_initHitObjectID == obj.UniqueID || dist <= Rules.Range.GetValue(Part));
    }

    private Ship GetOtherShipTarget()
    {
        var target = GetShipTarget();
        // Returns null when the target is this emitter's own ship.
        if (target == Ship) return null;
        return target;
    }

    /// <summary>
    /// StopEmission reaches RemoveEmittingBeam through this interface by casting the ship's weapon
    /// manager.
    /// </summary>
    public interface IWeaponManagerMembers
    {
        void AddEmittingBeam(BeamEmitter beamEmitter);
        void RemoveEmittingBeam(BeamEmitter beamEmitter);
    }
}
