/*
 * Holds the serialized settings for a beam weapon and builds the BeamEmitter that runs it. Fields
 * marked for portable hashing feed into the hash, while the media-effect settings stay out of it.
 * Range answers both range queries. GetRange returns it after buffs. GetIdealRange also returns it
 * unless an ideal range is configured; in that case the target's radius picks a point inside that
 * ideal range.
 */
using System;
using System.Collections.Generic;
using Garvetix.Bullets.Hits;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "BeamEmitter"),
 ReflectivePortableHashing(Explicit = true)]
internal class BeamEmitterRules : EmitterRules
{
    [Serialize, PortableHash]
    public BuffableFloat Range;

    [Serialize(Optional = true), PortableHash]
    public BuffableFloat? StretchRange;

    /// <summary>
    /// When set, GetIdealRange interpolates inside this band by target radius instead of returning
    /// Range.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public Range<BuffableFloat>? IdealRange;

    /// <summary>
    /// Target radii that map onto the two ends of IdealRange; only read when IdealRange is set.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public Range<BuffableFloat> IdealRadius;

    [Serialize(Optional = true), PortableHash]
    public bool ClipRangeToTarget;

    [Serialize(Optional = true), PortableHash]
    public Range<BuffableFloat>? RandomOffsetRadius;

    [Serialize(Optional = true), PortableHash]
    public float Width;

    [Serialize(Optional = true), PortableHash]
    public HitRules HitOperational;

    [Serialize(Optional = true), PortableHash]
    public HitRules HitShield;

    [Serialize(Optional = true), PortableHash]
    public HitRules HitStructural;

    [Serialize(Optional = true), PortableHash]
    public HitRules HitCrew;

    [Serialize(Optional = true), PortableHash]
    public HitRules HitNothing;

    [Serialize(Optional = true), PortableHash]
    public BuffableTime Duration;

    [Serialize(Optional = true), PortableHash]
    public BuffableTime HitInterval;

    [Serialize(Optional = true), PortableHash]
    public bool KeepLengthWhenHitNothing;

    [Serialize(Optional = true), PortableHash]
    public bool InvertRangeScaling;

    [Serialize(Optional = true), PortableHash]
    public ID<PartComponentRules>? EffectsScaleFactor;

    [Serialize(Optional = true), PortableHash]
    public ID<PartComponentRules>? ValueScaleFactor;

    [Serialize(Optional = true), PortableHash]
    public bool UpdateScaleFactorsPerEmit;

    /// <summary>
    /// Readonly, so serialized data can only fill in this existing instance. Its defaults start
    /// from the enemy preset with TargetedFriendlies on and Self off.
    /// </summary>
    [Serialize(Optional = true, ReadContentOnly = true), PortableHash]
    public readonly EffectFilter
        ShieldCollisions = new(EffectFilter.Defaults.Enemy) { TargetedFriendlies = true, Self = false };

    [Serialize(Optional = true, ReadContentOnly = true), PortableHash]
    public readonly EffectFilter CrewCollisions = new(EffectFilter.Defaults.CollisionsOff);

    /// <summary>
    /// The SourceShip names are also accepted as aliases when reading data.
    /// </summary>
    [Serialize(Optional = true, AlternateAliases = ["SourceShipLowCollisions"]), PortableHash]
    public bool FriendlyShipLowCollisions = true;

    [Serialize(Optional = true, AlternateAliases = ["SourceShipHighCollisions"]), PortableHash]
    public bool FriendlyShipHighCollisions = true;

    [Serialize(Optional = true), PortableHash]
    public bool NonFriendlyShipLowCollisions = true;

    [Serialize(Optional = true), PortableHash]
    public bool NonFriendlyShipHighCollisions = true;

    [Serialize(Optional = true), PortableHash]
    public bool PenetratesStructure = true;

    [Serialize(Optional = true), PortableHash]
    public BuffableTime RampUpTime;

    [Serialize(Optional = true), PortableHash]
    public bool RequireHitForRampUp;

    /// <summary>
    /// These over-range scales default from 1f, while the over-ramp-up ranges below default from 0
    /// to 1.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public Range<float> ResourceUsageScaleOverRange = 1f;

    [Serialize(Optional = true), PortableHash]
    public Range<float> HitEffectsScaleOverRange = 1f;

    [Serialize(Optional = true), PortableHash]
    public Range<float> ValueOverRange = 1f;

    /// <summary>
    /// Left out of the portable hash along with the other media-effect settings, unlike its hashed
    /// neighbours.
    /// </summary>
    [Serialize(Optional = true)]
    public Range<float> MediaEffectsScaleOverRange = 1f;

    [Serialize(Optional = true), PortableHash]
    public Range<float> ResourceUsageScaleOverRampUp = new(0f, 1f);

    [Serialize(Optional = true), PortableHash]
    public Range<float> HitEffectsScaleOverRampUp = new(0f, 1f);

    [Serialize(Optional = true), PortableHash]
    public Range<float> ValueOverRampUp = new(0f, 1f);

    [Serialize(Optional = true)]
    public Range<float> MediaEffectsScaleOverRampUp = new(0f, 1f);

    [Serialize(Optional = true), PortableHash]
    public Time InitHitLengthResetDelay;

    [Serialize(Optional = true)]
    public MultiMediaEffectRules BeamMediaEffects;

    [Serialize(Optional = true)]
    public Vector2 BeamMediaEffectsOffset;

    [Serialize(Optional = true)]
    public float BeamMediaEffectsLengthOffset;

    [Serialize(Optional = true), PortableHash]
    public Range<BuffableAngle> Spread;

    /// <summary>
    /// Construction from data goes through the generic serial reader, which is passed on to the
    /// base rules.
    /// </summary>
    [GenericConstructor]
    protected BeamEmitterRules(GenericSerialReader reader) : base(reader)
    {
    }

    public override PartComponent CreateComponent()
    {
        return new BeamEmitter(this);
    }

    public override float GetRange(IReadOnlyDictionary<BuffType, float> buffs)
    {
        return Range.GetValue(buffs);
    }

    /// <summary>
    /// Maps the target's radius onto IdealRange. InverseLerp finds where the radius sits between
    /// the buffed IdealRadius ends, and Lerp applies that fraction to the buffed IdealRange ends.
    /// For example, IdealRadius 10 to 50 and IdealRange 200 to 400 with a radius of 30 give 0.5 and
    /// so 300.
    /// </summary>
    public override float GetIdealRange(float targetRadius, IReadOnlyDictionary<BuffType, float> buffs)
    {
        // Without an ideal range, the buffed full range is returned and IdealRadius is ignored.
        if (IdealRange is not Range<BuffableFloat> idealRange)
            return Range.GetValue(buffs);

        float percentage = Mathx.InverseLerp(IdealRadius.Min.GetValue(buffs), IdealRadius.Max.GetValue(buffs),
            targetRadius);

        return Mathx.Lerp(idealRange.Min.GetValue(buffs), idealRange.Max.GetValue(buffs), percentage);
    }
}
