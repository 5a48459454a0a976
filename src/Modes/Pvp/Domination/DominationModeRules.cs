/*
 * Declares the data that drives Domination: mode-wide tuning, the available map styles, and
 * per-type settings for capture points and spawn points. With Explicit = true only attributed
 * members are serialized or hashed; tuning values carry PortableHash, while names, icons,
 * renderers and sounds are serialized only. DominationMap reads Teams, the count arrays, Radius,
 * MinDistanceBuffer and AreaExpand, and DominationInit picks one entry of MapStyles by index.
 */
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Modes.Pvp.Domination
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal class DominationModeRules : PvpModeRules
    {
        [Serialize] public ISprite Icon;
        [Serialize, PortableHash] public Time IncomeInterval;
        [Serialize, PortableHash] public float SpawnSeparationRadiusFactor;
        [Serialize, PortableHash] public float JunkDamageFractionPerTick;
        [Serialize, PortableHash] public float JunkDamageChancePerTick;
        /// <summary>
        /// Controls how close the ships can get to the edge of the map.
        /// </summary>
        [Serialize, PortableHash] public float PerimeterDistance;

        /// <summary>
        /// Selected by DominationInit.MapStyleIndex.
        /// </summary>
        [Serialize, PortableHash] public DominationMapRules[] MapStyles;
        /// <summary>
        /// The position in this array is the type index used by the count arrays of
        /// DominationMapRules.
        /// </summary>
        [Serialize, PortableHash] public CapturePointRules[] CapturePointTypes;
        /// <summary>
        /// Its AreaExpand is counted once per team when sizing the map.
        /// </summary>
        [Serialize, PortableHash] public SpawnPointRules SpawnPointType;
    }

    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal class DominationMapRules
    {
        [Serialize] public KeyString NameKey;
        [Serialize] public KeyString DescriptionKey;
        /// <summary>
        /// Number of spawn points and of copies in each point set; exactly two allows a mirrored
        /// layout.
        /// </summary>
        [Serialize, PortableHash] public int Teams;
        /// <summary>
        /// Per type index; a count that is not a multiple of Teams is moved to a multiple plus one
        /// lone point.
        /// </summary>
        [Serialize, PortableHash] public int[] CapturePointTypeCounts;
        /// <summary>
        /// Per type index, the number of sets of that type that start with one owned copy per team.
        /// </summary>
        [Serialize, PortableHash] public int[] StartingCapturePointTypeCountsPerTeam;
        /// <summary>
        /// May be absent; counts are cut down to multiples of Teams, so no doodad is placed alone.
        /// </summary>
        [Serialize(Optional = true), PortableHash] public (ID<DoodadRules>, int)[] DoodadTypeCounts;
    }

    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal class CapturePointRules
    {
        /// <summary>
        /// Also the radius of the candidate circle tested during map placement.
        /// </summary>
        [Serialize, PortableHash] public float Radius;
        [Serialize, PortableHash] public Time TimeToCapture;
        [Serialize, PortableHash] public Time TimeToUncapture;
        [Serialize, PortableHash] public float IncomeRate;
        [Serialize, PortableHash] public float CaptureBonus;
        /// <summary>
        /// This is the minimum distance that another point can be from this point
        /// if it is strictly required to be that far away.
        /// </summary>
        [Serialize, PortableHash] public float MinDistanceBuffer;
        /// <summary>
        /// Disc area this type adds to the map for each point placed.
        /// </summary>
        [Serialize, PortableHash] public float AreaExpand;

        [Serialize] public CircleRenderer Circle;
        [Serialize] public CircleRenderer ProgressCircle;
        [Serialize] public float TextYOffset;
        [Serialize] public Range<float> TextFadeZoomRange;
        [Serialize] public float MinimapThicknessScale;
        [Serialize] public Time ProgressCircleTransitionDuration;
        [Serialize] public Time ColorTransitionDuration;
        [Serialize] public Color TransitionColorMultiply;
        [Serialize] public ISprite NeutralIcon;
        [Serialize] public ISprite OwnedIcon;
        [Serialize] public ISoundEffect AlertSound;
        [Serialize] public ISoundEffect ActivateSound;
        [Serialize] public ISoundEffect DeactivateSound;
    }

    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal class SpawnPointRules
    {
        [Serialize, PortableHash] public float Radius;
        [Serialize, PortableHash] public float SightRadius;
        [Serialize, PortableHash] public float EnemyDamageFractionPerTick;
        [Serialize, PortableHash] public float EnemyDamageChancePerTick;
        /// <summary>
        /// This is the minimum distance that another point can be from this point
        /// if it is strictly required to be that far away.
        /// </summary>
        [Serialize, PortableHash] public float MinDistanceBuffer;
        [Serialize, PortableHash] public float AreaExpand;

        [Serialize] public CircleRenderer Circle;
        [Serialize] public float MinimapThicknessScale;
    }
}
