/*
 * Overlay key that is compared by value, so GetTargetInfo merges entries that share a target and
 * the same visuals.
 */
using System;
using Garvetix.Simulation.Overlays;
using Halfling.Graphics;
using Garvetix.Simulation;

namespace Garvetix.Ships.Parts.Weapons;

internal readonly record struct TargetOverlayInfo(
    ITarget Target,
    NineSlice NineSlice,
    CircleRenderer Circle,
    ISprite ReticleSprite)
{
    /// <summary>
    /// Fields named after the parameters replace the generated properties, so null arguments are
    /// rejected at construction.
    /// </summary>
    public readonly ITarget Target = Target ?? throw new ArgumentNullException(nameof(Target));
    public readonly NineSlice NineSlice = NineSlice ?? throw new ArgumentNullException(nameof(NineSlice));
    public readonly CircleRenderer Circle = Circle ?? throw new ArgumentNullException(nameof(Circle));
    public readonly ISprite ReticleSprite = ReticleSprite ?? throw new ArgumentNullException(nameof(ReticleSprite));
}
