using System.Collections.Generic;

using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation.Doodads;
using Garvetix.Simulation.Overlays;
using Garvetix.Simulation;

namespace Garvetix.Ships.Commands;

/// <summary>
/// Root of all command tuning. Fields marked PortableHash feed the multiplayer sync hash, so they
/// must match on every peer. Fields marked only Serialize affect drawing and input and stay out of
/// that hash.
/// </summary>
[ReflectiveSerialization(Explicit = true), TrackMultipleReferences]
[ReflectivePortableHashing(Explicit = true)]
internal class CommandRules
{
    [Serialize, PortableHash] public MoveCommandRules Move;
    [Serialize, PortableHash] public AttackCommandRules Attack;
    [Serialize, PortableHash] public FollowCommandRules Follow;
    [Serialize, PortableHash] public FtlGateJumpCommandRules FtlGateJump;
    [Serialize, PortableHash] public FtlLocalJumpCommandRules FtlLocalJump;
    [Serialize, PortableHash] public WeaponTargetRules WeaponTarget;
}

/// <summary>
/// Shared by move, follow-style and local jump rules. Because Explicit = true, only the
/// PortableHash fields take part in hashing. The sound, colour and fade values here are
/// presentation only.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class BaseCommandRules
{
    /// <summary>
    /// Sound to play when issuing a command.
    /// </summary>
    [Serialize(Optional = true)] public ISoundEffect IssueSound;

    /// <summary>
    /// Extra radius beyond the avoid ship's radius that we should fully avoid it before pestering it.
    /// </summary>
    [Serialize, PortableHash] public float AvoidRadiusBuffer;
    /// <summary>
    /// When we're in bother range of a target, the maximum velocity factor we're allowed to have times the target's radius over
    /// the difference between target distance and target radius. So we won't fly through a target and the closer we are to it
    /// the less we should be allowed to go because awareness of our position and target update fewer times the closer we are.
    /// 
    /// The closer to zero the more slowdown.
    /// </summary>
    [Serialize, PortableHash] public float AvoidSlowdownAroundRadiusFactor;
    /// <summary>
    /// Range of angles for which avoid slowdown should be take place. A narrow angle will have us fly a higher speed when
    /// flying past a target with a large radius.
    /// </summary>
    [Serialize, PortableHash] public Halfling.Range<Angle> AvoidSlowdownAroundRadiusAngleRange;
    /// <summary>
    /// If predicted speed is below this threshold of max acceleration speed while flying towards a target we're allowed to fly
    /// a little closer to when first spotting a target that is not satisfied since we assume a sharp turn will be necessary.
    /// </summary>
    [Serialize, PortableHash] public float AvoidModeVelocityFactorThreshold;
    /// <summary>
    /// Speed at which to merge avoid command of one destination with another, blending the target rotation so that an abrupt change is
    /// avoided. Only works where lerping makes sense (e.g. follow command towards a target where we're not within satisfaction radius
    /// and we turn around the target).
    /// </summary>
    [Serialize, PortableHash] public float AvoidanceMergeSpeedThreshold;
    /// <summary>
    /// Repulse ships are more strongly repelled once we're getting an "overlap" into their repulse distance. This value is the extra
    /// distance that is taken into account when calculating this repulse distance.
    /// </summary>
    [Serialize, PortableHash] public float RepulseRadiusBuffer;
    /// <summary>
    /// Hashed, so every peer must load the same value.
    /// </summary>
    [Serialize, PortableHash] public float AvoidInsignificantMassFactor;

    /// <summary>
    /// Part of the portable hash, so every peer must load the same tag set.
    /// </summary>
    [Serialize, PortableHash]
    public HashSet<ID<IAvoidableDoodad>> AvoidableDoodadTags;

    /// <summary>
    /// Not hashed, so it can differ between peers without affecting sync checks.
    /// </summary>
    [Serialize] public Color WeaponOutOfCoverageColorFactor;
    [Serialize] public Time WeaponCoverageFadeInDuration;
}

/// <summary>
/// Move order rules. Only the two radius factors below are hashed. Everything from
/// RightClickAdjustPixelThreshold on affects only input and drawing.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class MoveCommandRules : BaseCommandRules
{
    [Serialize, PortableHash] public float SeparationRadiusFactor;
    [Serialize, PortableHash] public float SatisfiedDistanceAsRadiusFraction;

    /// <summary>
    /// Measured in screen pixels, not world units.
    /// </summary>
    [Serialize] public float RightClickAdjustPixelThreshold;

    [Serialize] public CircleRenderer Circle;
    [Serialize] public Time CircleDuration;
    [Serialize] public float CircleGrowFactor;

    [Serialize] public CappedLine PathLine;
    [Serialize] public float PathLineCamScaleExponent;
    [Serialize] public float MinPathLineSize;
    [Serialize] public CappedLine RotationTargetLine;

    [Serialize] public Color GhostColorFactor;
    [Serialize] public Color GhostBlinkColorFactor;
    [Serialize] public float BlinkInterval;
    [Serialize] public int BlinkCount;
    [Serialize] public float FadeMinDistance;
    [Serialize] public float FadeMaxDistance;
    [Serialize] public Angle FadeMinAngle;
    [Serialize] public Angle FadeMaxAngle;

    [Serialize] public CommandWidgetRules MoverWidget;
    [Serialize] public CommandWidgetRules RotatorWidget;
    [Serialize] public CommandWidgetRules DeleterWidget;

    [Serialize] public ISprite MoveDistIcon;
    [Serialize] public ISprite StrafeDistIcon;
}

/// <summary>
/// Base for the attack, follow and gate jump rules. MatchVelocityFactor is the only hashed field
/// declared here, and the rest is presentation.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class BaseFollowCommandRules : BaseCommandRules
{
    [Serialize] public float RightClickAdjustPixelThreshold;

    /// <summary>
    /// Factor by which a follower's velocity should match the followee's after reaching the follower's satisfaction distance
    /// from the followee. Zero means they'll ignore the followee's velocity completely, one means we'll fly exactly at the same
    /// speed in the same direction as the followee.
    /// </summary>
    [Serialize, PortableHash] public float MatchVelocityFactor;
    /// <summary>
    /// When omitted from data, this stays at positive infinity rather than zero.
    /// </summary>
    [Serialize(Optional = true)] public float MaxFollowRadiusFactor = float.PositiveInfinity;
    [Serialize] public Angle RightClickSetsAngleThreshold;

    [Serialize] public CircleRenderer Circle;
    [Serialize] public float CircleAddedRadius;
    [Serialize] public Time CircleDuration;
    [Serialize] public float CircleShrinkFromFactor;
    /// <summary>
    /// Optional, so this may remain null when absent from data.
    /// </summary>
    [Serialize(Optional = true)] public CircleRenderer RadiusAngleCircle;
    [Serialize(Optional = true)] public CappedLine RadiusAngleLines;

    [Serialize] public CappedLine MovePathLine;
    [Serialize] public float MovePathLineCamScaleExponent;
    [Serialize] public float MinMovePathLineSize;
    [Serialize(Optional = true)] public CappedLine TargetPathLine;
    [Serialize] public float TargetPathLineCamScaleExponent;
    [Serialize] public float MinTargetPathLineSize;
    [Serialize] public CappedLine RotationTargetLine;

    [Serialize] public Color GhostColorFactor;
    [Serialize] public Color GhostBlinkColorFactor;
    [Serialize] public float BlinkInterval;
    [Serialize] public int BlinkCount;
    [Serialize] public float FadeMinDistance;
    [Serialize] public float FadeMaxDistance;
    [Serialize] public Angle FadeMinAngle;
    [Serialize] public Angle FadeMaxAngle;

    [Serialize] public CommandWidgetRules MoverWidget;
    [Serialize] public CommandWidgetRules RotatorWidget;
    [Serialize] public CommandWidgetRules DeleterWidget;

    [Serialize] public ISprite DistIcon;
}

/// <summary>
/// Adds only a widget. All of its hashed state is inherited.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class AttackCommandRules : BaseFollowCommandRules
{
    [Serialize] public CommandWidgetRules FocusWidget;
}

/// <summary>
/// The four distance factors are hashed. The final circle values are presentation only.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class FollowCommandRules : BaseFollowCommandRules
{
    /// <summary>
    /// Factor of the followed (thus going to formation) object's radius to state the distance that we should have from its center.
    /// </summary>
    [Serialize, PortableHash] public float DefaultDistRadiusFactor;
    /// <summary>
    /// Same as the previous field, but for the formation that is a <see cref="Junk"/> instance.
    /// </summary>
    [Serialize, PortableHash] public float JunkDistRadiusFactor;
    /// <summary>
    /// Same as <see cref="DefaultDistRadiusFactor"/> except for formation that is a <see cref="Station"/> instance.
    /// </summary>
    [Serialize, PortableHash] public float StationFollowDistRadiusFactor;
    /// <summary>
    /// Same as <see cref="DefaultDistRadiusFactor"/> except for AdHoc formations.
    /// </summary>
    [Serialize, PortableHash] public float AdHocFormationRadiusFactor;

    [Serialize] public CircleRenderer FinalCircle;
    [Serialize] public Time FinalCircleDuration;
    [Serialize] public float FinalCircleGrowFactor;
}

/// <summary>
/// Only the two radius factors are hashed here, on top of the inherited MatchVelocityFactor and the
/// base avoidance values.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class FtlGateJumpCommandRules : BaseFollowCommandRules
{
    [Serialize] public ISprite FtlReadinessIcon;
    /// <inheritdoc cref="FollowCommandRules.DefaultDistRadiusFactor"/>
    [Serialize, PortableHash] public float DefaultDistRadiusFactor;
    /// <inheritdoc cref="FollowCommandRules.DefaultDistRadiusFactor"/>
    [Serialize, PortableHash] public float DestinationSeparationRadiusFactor;

    [Serialize] public Color CommandColor;
    [Serialize] public CappedLine CourseLine;
    [Serialize] public float CourseLinePulseInterval;
    [Serialize] public Color CourseLinePulseColorFactor;
    [Serialize] public float CourseLineUOffsetSpeed;
}

/// <summary>
/// Derives from BaseCommandRules, not the follow rules. The three delays and DestinationDistance
/// are hashed because they drive simulation timing.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class FtlLocalJumpCommandRules : BaseCommandRules
{
    [Serialize] public ISprite FtlReadinessIcon;
    /// <summary>
    /// Time that the ship starts to spool up the jump drive and move on towards the exit <see cref="PortalDoodad"/>.
    /// </summary>
    [Serialize, PortableHash] public Time PreJumpDelay;
    /// <summary>
    /// Time that it takes to spool up the jump drive. Ship is moved into the exit <see cref="PortalDoodad"/> and is removed
    /// from the sim after this time expires.
    /// </summary>
    [Serialize, PortableHash] public Time ShipRemoveDelay;
    /// <summary>
    /// Time it takes for a ship to leave the sim through <see cref="PortalDoodad"/>. The ship should be out of sight during this time.
    /// After this time expires the portal doodad should be removed from the sim.
    /// When the portal doodad leaves, a potential nearby station will release the targeted ship.
    /// </summary>
    [Serialize, PortableHash] public Time ShipTransitDelay;

    /// <summary>
    /// Distance from the command destination to which empty portal doodads will be created for the incoming ship.
    /// </summary>
    [Serialize, PortableHash] public float DestinationDistance;

    [Serialize] public Color CommandColor;
    [Serialize] public CappedLine CourseLine;
    [Serialize] public float CourseLinePulseInterval;
    [Serialize] public Color CourseLinePulseColorFactor;
    [Serialize] public float CourseLineUOffsetSpeed;
}

/// <summary>
/// Does not derive from BaseCommandRules and has no hashed field, so nothing here affects the sync
/// hash.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class WeaponTargetRules
{
    [Serialize(Optional = true)] public ISoundEffect IssueSound;
    [Serialize] public NineSlice TargetNineSlice;
    [Serialize] public CircleRenderer TargetCircle;
    [Serialize] public NineSlice TentativeTargetNineSlice;
    [Serialize] public CircleRenderer TentativeTargetCircle;
    [Serialize] public CappedLine TargetLine;
    [Serialize] public Time TargetLineFadeOutDuration;
    [Serialize] public Time TargetNineSliceShrinkDuration;
    [Serialize] public float TargetNineSliceShrinkFromInflate;
    [Serialize] public Time TargetCircleShrinkDuration;
    [Serialize] public float TargetCircleShrinkFromInflate;
    [Serialize] public ISprite ReticleSprite;
}
