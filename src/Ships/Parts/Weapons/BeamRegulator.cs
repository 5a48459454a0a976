/*
 * Turns an emitter's beam length into a scaled output value for part logic, and forwards the
 * emitter's change events to its own listeners. When configured, it also watches for the beam
 * losing contact and then clears the confirmed explicit targets of a named weapon. Being added to
 * a part looks up both components and subscribes to the emitter. Removal unsubscribes and resets
 * every reference and flag.
 */
using System;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Data;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;


[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "BeamRegulator"),
 ReflectivePortableHashing(Explicit = true)]
internal class BeamRegulatorRules : PartComponentRules
{
    [Serialize, PortableHash]
    public ID<PartComponentRules> Emitter;

    [Serialize, PortableHash]
    public Range<BuffableFloat> BeamLengthRange;

    [Serialize(Optional = true), PortableHash]
    public bool RelativeToInitHitLength;

    [Serialize, PortableHash]
    public Range<BuffableFloat> OutputValueRange;

    [Serialize(Optional = true), PortableHash]
    public ID<PartComponentRules>? AutoClearTargetOf;

    public override PartComponent CreateComponent()
    {
        return new BeamRegulator(this);
    }
}

internal class BeamRegulator : PartComponent, IPartComponentValue
{
    private BeamEmitter _emitter;
    private Weapon _autoClearTargetOf;
    private bool _hadContact;
    public event EventHandler<EventArgs> ValueChanged;
    public BeamRegulatorRules Rules { get; }

    /// <summary>
    /// Returns 0 until there is an emitter and a positive beam length. Otherwise the length is
    /// placed in BeamLengthRange and mapped to OutputValueRange; in relative mode the initial hit
    /// length is subtracted first. For example, a range of 100 to 300 mapped to 0 to 1 turns a
    /// length of 200 into 0.5. In relative mode, a length of 250 with an initial length of 50 gives
    /// the same result.
    /// </summary>
    public float Value
    {
        get
        {
            if (_emitter == null)
                return 0;

            float length = _emitter.Length;
            if (length <= 0)
                return 0;

            if (Rules.RelativeToInitHitLength)
            {
                // Relative mode needs an active hit with a recorded initial length, otherwise
                // there is nothing to subtract from.
                if (!_emitter.IsHitting)
                    return 0;

                float initLength = _emitter.InitialHitLength;
                if (initLength <= 0)
                    return 0;

                length -= initLength;
            }

            float progress = Mathx.InverseLerp(
                Rules.BeamLengthRange.Min.GetValue(Part), Rules.BeamLengthRange.Max.GetValue(Part), length);
            return Mathx.Lerp(
                Rules.OutputValueRange.Min.GetValue(Part), Rules.OutputValueRange.Max.GetValue(Part), progress);
        }
    }

    public BeamRegulator(BeamRegulatorRules rules) : base(rules)
    {
        Rules = rules;
    }

    protected sealed override void OnAddedToPart(Part part)
    {
        _emitter = part.GetComponent<BeamEmitter>(Rules.Emitter);
        ((IPartComponentValue)_emitter).ValueChanged += OnEmitterValueChanged;

        if (Rules.AutoClearTargetOf is not null)
        {
            _autoClearTargetOf = part.GetComponent<Weapon>(Rules.AutoClearTargetOf.Value);
            // Seeds the contact flag from the current state so the first change event compares
            // against what the beam is already doing.
            _hadContact = _emitter.InitialHitLength > 0;
        }
    }

    protected override void OnRemovedFromPart(Part part)
    {
        ((IPartComponentValue)_emitter).ValueChanged -= OnEmitterValueChanged;
        _emitter = null;
        _autoClearTargetOf = null;
        _hadContact = false;
    }

    private void OnEmitterValueChanged(object sender, EventArgs e)
    {
        ValueChanged?.Invoke(this, EventArgs.Empty);

        if (_autoClearTargetOf is not null)
        {
            // Only a drop from contact to no contact clears targets; staying without contact, or
            // regaining it, just updates the flag.
            bool hits = _emitter.InitialHitLength > 0;
            if (!hits && _hadContact)
                _autoClearTargetOf.ExplicitTargets.ClearConfirmed();
            _hadContact = hits;
        }
    }
}
