/*
 * Holds data-driven tuning for the simulation, loaded through the Halfling reflective serializer.
 * SimRules gathers clock, physics, stasis and lighting values and nests NetworkRules, grid and
 * camera rules, SimGuiRules and a list of GameSpeed entries. Fields marked PortableHash feed the
 * portable hash. Fields with only Serialize, such as the lighting, grid, camera, GUI and debug
 * values, are loaded without being hashed. SimGuiRules declares no portable hashing at all and
 * holds only presentation assets and timings. The only logic in these types is GameSpeed's
 * ordering.
 */
using Halfling;
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.PortableHashing;
using System;
using Halfling.Timing;
using Halfling.Windows;
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.Overlays;
using GridRules = Garvetix.Backgrounds.GridRules;

namespace Garvetix.Simulation
{
	/// <summary>
	/// With Explicit set, each field opts in through its own attribute: it needs Serialize to be
	/// loaded and PortableHash to be hashed.
	/// </summary>
	[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
	internal class SimRules
	{
		[PortableHash, Serialize]
		public Time ClockScaleIncreaseDuration;
		[PortableHash, Serialize]
		public Time ClockScaleDecreaseDuration;
		[PortableHash, Serialize]
		public float PhysicsUpdatesPerSecond;
		[PortableHash, Serialize]
		public float CCDThresholdVelocity;
		[PortableHash, Serialize]
		public Time SightCircleFadeDuration;
		[PortableHash, Serialize]
		public float StasisCellSize;
		[PortableHash, Serialize]
		public float StasisLiveRange;
		[PortableHash, Serialize]
		public float StasisPreloadRange;
		/// <summary>
		/// StandardLightHeight has Serialize but not PortableHash, unlike the clock, physics and
		/// stasis values above, so changing it leaves the hash unchanged.
		/// </summary>
		[Serialize]
		public float StandardLightHeight;
		/// <summary>
		/// Network is hashed as a nested object, and each of its own fields also carries
		/// PortableHash.
		/// </summary>
		[PortableHash, Serialize]
		public NetworkRules Network;
		/// <summary>
		/// Grid, Camera and SimGui are serialized but not hashed; Grid is the Backgrounds type
		/// brought in by the alias at the top of the file.
		/// </summary>
		[Serialize]
		public GridRules Grid;
		[Serialize]
		public CameraRules Camera;
		[Serialize]
		public SimGuiRules SimGui;
		/// <summary>
		/// Each GameSpeed adds only its Speed to the hash, while its name keys are serialized
		/// without being hashed.
		/// </summary>
		[PortableHash, Serialize]
		public GameSpeed[] GameSpeeds;
		[Serialize]
		public Sprite DebugPointLightSprite;
		[Serialize]
		public float DebugPointLightHeight;
	}

	[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
	internal class NetworkRules
	{
		/// <summary>
		/// Every field in NetworkRules carries both attributes, so changing any of them changes the
		/// portable hash.
		/// </summary>
		[PortableHash, Serialize]
		public float InputTicksPerSecond;
		[PortableHash, Serialize]
		public int MinInputTickDelay;
		[PortableHash, Serialize]
		public int MaxInputTickDelay;
		[PortableHash, Serialize]
		public float InputTickDelayLatencyFactor;
	}

	/// <summary>
	/// Only serialization is declared here, so nothing in SimGuiRules takes part in the portable
	/// hash.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class SimGuiRules
	{
		[Serialize]
		public Color ShipTextColorFactor;
		[Serialize]
		public ISprite SelectionOutlineSprite;
		[Serialize]
		public ISprite SelectionFillSprite;
		[Serialize]
		public ISprite FocusOutlineSprite;
		[Serialize]
		public ISprite FocusFillSprite;
		[Serialize]
		public CircleRenderer TentativeShipCircle;
		[Serialize]
		public CircleRenderer TentativeShipCrewCircle;
		[Serialize]
		public ISprite TentativeScheduledNuggetCollectSprite;
		[Serialize]
		public ISprite TentativeNuggetCollectSprite;
		[Serialize]
		public ISprite TentativeNuggetCantCollectSprite;
		[Serialize]
		public ISprite NuggetCancelCollectSprite;
		[Serialize]
		public CappedLine TentativeShipCrewLine;
		[Serialize]
		public CircleRenderer SelectedShipCircle;
		[Serialize]
		public Time SelectedShipCircleTweenTime;
		[Serialize]
		public Color SelectedShipCircleTweenFromColor;
		[Serialize]
		public CircleRenderer SelectedShipCrewCircle;
		[Serialize]
		public CappedLine SelectedShipCrewLine;
		[Serialize]
		public ISprite SelectedScheduledNuggetCollectSprite;
		[Serialize]
		public Time ScheduledNuggetCollectTweenDuration;
		[Serialize]
		public float ScheduledNuggetCollectTweenFromScale;
		[Serialize]
		public CircleRenderer ShipCrewWarningCircle;
		[Serialize]
		public CappedLine ShipCrewWarningLine;
		[Serialize]
		public CircleRenderer FocusShipCircle;
		[Serialize]
		public CircleRenderer TentativeAttackCommandCircle;
		[Serialize]
		public CircleRenderer TentativeFollowCommandCircle;
		[Serialize]
		public CircleRenderer TentativeFtlCommandCircle;
		[Serialize]
		public Cursor FocusModeCursor;
		[Serialize]
		public Cursor PartModeCursor;
		[Serialize]
		public Cursor NuggetCollectCursor;
		[Serialize]
		public Cursor NuggetCantCollectCursor;
		[Serialize]
		public Cursor CancelSalvageCollectCursor;
		[Serialize]
		public ISprite SalvageCollectionSelectionOutlineSprite;
		[Serialize]
		public ISprite SalvageCollectionSelectionFillSprite;
		[Serialize]
		public ISprite CancelSalvageCollectionSelectionOutlineSprite;
		[Serialize]
		public ISprite CancelSalvageCollectionSelectionFillSprite;
		[Serialize]
		public ISprite NuggetLocationOverlaySprite;
		[Serialize]
		public Time BlueprintTransitionDuration;
		[Serialize]
		public Time BackgroundTransitionDuration;
		[Serialize]
		public float BackgroundDimOpacity;
		[Serialize]
		public Time GridTransitionDuration;
		[Serialize]
		public Color ShipGridLiveModeColor;
		[Serialize]
		public Color ShipGridBlueprintModeColor;
		[Serialize]
		public Color ShipDarkenColor;
		[Serialize]
		public NineSlice SelectedPartNineSlice;
		[Serialize]
		public NineSlice TentativePartNineSlice;
		[Serialize]
		public NineSlice FocusPartNineSlice;
		[Serialize]
		public ISprite HealthBarBlockSprite;
		[Serialize]
		public float HealthBarHPPerBlock;
		[Serialize]
		public NineSlice ScheduledSalvageNineSlice;
		[Serialize]
		public NineSlice TentativeScheduledSalvageNineSlice;
		[Serialize]
		public NineSlice TentativeSalvageNineSlice;
		[Serialize]
		public NineSlice CancelSalvageNineSlice;
		[Serialize]
		public Time ScheduledSalvageNineSliceShrinkDuration;
		[Serialize]
		public float ScheduledSalvageNineSliceShrinkFromInflate;
		[Serialize]
		public ISprite ScheduledSalvageReticleSprite;
		[Serialize]
		public ISprite TentativeScheduledSalvageReticleSprite;
		[Serialize]
		public Range<float> ScheduledSalvageProgressFadeRange;
		[Serialize]
		public Cursor SalvageCursor;
		[Serialize]
		public ISoundEffect ShipSelectSound;
		[Serialize]
		public ISoundEffect ShipFocusSound;
		[Serialize]
		public ISoundEffect PartSelectSound;
		[Serialize]
		public ISoundEffect PartDeselectSound;
		[Serialize]
		public ISoundEffect FtlReadySound;
		[Serialize]
		public ISoundEffect NuggetCollectSound;
		[Serialize]
		public ISoundEffect NuggetCollectCancelSound;
		[Serialize]
		public ISoundEffect SalvageSound;
		[Serialize]
		public ISoundEffect SalvageCancelSound;
	}

	/// <summary>
	/// A readonly value type, so copies never share mutable state. Ordering looks at Speed alone.
	/// </summary>
	[ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
	internal readonly struct GameSpeed: IComparable<GameSpeed>
	{
		[PortableHash, Serialize]
		public readonly float Speed;
		[Serialize]
		public readonly KeyString NameKey;
		[Serialize]
		public readonly KeyString LongNameKey;

		/// <summary>
		/// Builds a speed with both name keys left null. Such an entry compares and hashes by Speed
		/// just as a loaded one does.
		/// </summary>
		public GameSpeed(float speed)
		{
			Speed = speed;
			NameKey = null;
			LongNameKey = null;
		}


		/// <summary>
		/// This is an explicit interface implementation, so it is reached only through
		/// IComparable&lt;GameSpeed&gt;, as Array.Sort and Comparer&lt;GameSpeed&gt;.Default do.
		/// Because it uses float.CompareTo, 0.5 sorts before 1 and 2, equal speeds compare as 0
		/// whatever their keys, and NaN sorts below every number.
		/// </summary>
		int IComparable<GameSpeed>.CompareTo(GameSpeed other)
		{
			return Speed.CompareTo(other.Speed);
		}
	}
}
