/*
 * Mutable set of inputs that every effect of one node reads: position, motion, source, what was
 * hit, colour, intensity and buffs. ResetToDefault puts every value back, so one instance can be
 * reused rather than rebuilt. Changing Intensity raises IntensityChanged.
 */
using System.Collections.Generic;
using Garvetix.Bullets;
using Garvetix.Bullets.Targeting;
using Garvetix.Crew;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Defenses;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Simulation.MediaEffects;

internal class MediaEffectParams
{
    private float p_intensity;

    public MediaEffectParams()
    {
        ResetToDefault();
    }

    public float Intensity
    {
        get => p_intensity;
        set
        {
            // Setting the same value raises no event; float.Equals also treats NaN as equal to
            // NaN.
            if (!value.Equals(p_intensity))
            {
                p_intensity = value;
                IntensityChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
    public Vector2 WorldVelocity        { get; set; }
    public Vector2 FrameOfReference     { get; set; }
    public Vector2? SourceLocation       { get; set; }
    public Vector2? HitNormal            { get; set; }

    public Ship?        SourceShip       { get; set; }
    public Bullet?      SourceBullet     { get; set; }

    public Ship?             TargetShip       { get; set; }
    public Ship?             HitShip          { get; set; }
    public Part?             HitPart          { get; set; }
    public ArcShield?        HitShield        { get; set; }
    public BulletTargetable? HitBullet        { get; set; }
    public SpaceCrew?        HitCrew          { get; set; }
    public float             RoofOpacity      { get; set; }
    
    public Color             Color            { get; set; }

    public bool              IsPenetrating    { get; set; }
    public float             BeamLength       { get; set; }
    public float             ArcFactor        { get; set; }

    public ICustomEffectShape? CustomShape      { get; set; }
    public Dictionary<BuffType, float> Buffs { get; } = [];

    public event EventHandler<EventArgs>? IntensityChanged;

    public void AddBuffs(IReadOnlyDictionary<BuffType, float>? buffs)
    {
        if (buffs is not null)
        {
            foreach (var buff in buffs)
            {
                // Dictionary.Add throws if a buff type is already present, so adding the same type
                // twice before a reset fails.
                Buffs.Add(buff.Key, buff.Value);
            }
        }
    }

    public void ResetToDefault()
    {
        // Handlers are dropped before Intensity is set, so the reset raises no event and earlier
        // subscribers stop hearing about changes.
        IntensityChanged = null;
        Intensity        = 1f;
        WorldVelocity    = default;
        FrameOfReference = default;
        SourceLocation   = null;
        HitNormal        = null;
        SourceShip       = null;
        SourceBullet     = null;
        TargetShip       = null;
        HitShip          = null;
        HitPart          = null;
        HitShield        = null;
        HitBullet        = null;
        HitCrew          = null;
        RoofOpacity      = 0f;
        Color            = Color.White;
        IsPenetrating    = false;
        BeamLength       = 1f;
        ArcFactor        = 1f;
        CustomShape      = null;
        // The dictionary itself is kept and only emptied.
        Buffs.Clear();
    }
}
