/*
 * Holds the galaxy map's settings as plain fields read by explicit reflective serialization, so
 * only fields marked Serialize are loaded. The groups cover the background and camera, node
 * sprites and name labels, connection and course lines, the current and destination node markers,
 * the FTL ship marker and the faction border shape. MapRoot uses BackgroundStyleID to pick its
 * background style and Camera for its view controller, lens factor and background minimum scale.
 */
using Garvetix.Backgrounds;
using Garvetix.Data;
using Garvetix.Localization;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.Overlays;
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;
using Range = Halfling.Range<float>;

namespace Garvetix.GalaxyMap
{
	[ReflectiveSerialization(Explicit = true)]
	class MapRules
	{
		[Serialize]
		public ID<BackgroundStyleRules> BackgroundStyleID;

		/// <summary>
		/// MapRoot divides Camera.PixelOrthographicFactor by the global UI scale, and
		/// IBackgroundScene.MinCameraScale returns Camera.MinScale.
		/// </summary>
		[Serialize]
		public CameraRules Camera;
		[Serialize]
		public float TargetNodeFocusSpeed;

		[Serialize]
		public ISprite NodeSprite;
		[Serialize]
		public ISprite NodeUnvisitedSprite;
		[Serialize]
		public Angle NodeSpriteRotSpeed;
		[Serialize]
		public int NodeNameFontSize;
		/// <summary>
		/// Range here is Halfling.Range&lt;float&gt;, through the alias at the top of the file.
		/// </summary>
		[Serialize]
		public Range NodeNameFadeRange;
		/// <summary>
		/// Name labels take two offsets: one in world units and one in screen pixels.
		/// </summary>
		[Serialize]
		public Vector2 NodeNameWorldOffset;
		[Serialize]
		public Vector2 NodeNamePixelOffset;
		[Serialize]
		public Time NodeNameMouseOverLerpTime;
		[Serialize]
		public float NodeClickRadius;
		[Serialize]
		public ISprite NodeFtlPulseSprite;
		[Serialize]
		public float NodeFtlPulseInterval;
		[Serialize]
		public Range NodeFtlPulseScaleRange;
		[Serialize]
		public Range NodeFtlPulseAlphaRange;

		[Serialize]
		public CappedLine ConnectionLine;
		[Serialize]
		public float ConnectionLinePulseSpeed;
		[Serialize]
		public float ConnectionClickDistance;

		[Serialize]
		public CappedLine CourseLine;
		[Serialize]
		public float CourseLinePulseSpeed;

		/// <summary>
		/// The current-node marker and the destination marker share the same set of fields (sprite,
		/// unscaled world size, pulse interval, begin and end scale and color). The destination
		/// marker adds its From time, color, scale and rotation.
		/// </summary>
		[Serialize]
		public ISprite CurNodeSprite;
		[Serialize]
		public Vector2 UnscaledCurNodeWorldSize;
		[Serialize]
		public Time CurNodePulseInterval;
		[Serialize]
		public float CurNodeBeginScale;
		[Serialize]
		public float CurNodeEndScale;
		[Serialize]
		public Color CurNodeBeginColor;
		[Serialize]
		public Color CurNodeEndColor;

		[Serialize]
		public ISprite DestNodeSprite;
		[Serialize]
		public Vector2 UnscaledDestNodeWorldSize;
		[Serialize]
		public Time DestNodePulseInterval;
		[Serialize]
		public float DestNodeBeginScale;
		[Serialize]
		public float DestNodeEndScale;
		[Serialize]
		public Color DestNodeBeginColor;
		[Serialize]
		public Color DestNodeEndColor;
		[Serialize]
		public Time DestNodeFromTime;
		[Serialize]
		public Color DestNodeFromColor;
		[Serialize]
		public float DestNodeFromScale;
		[Serialize]
		public Angle DestNodeFromRot;
		
		[Serialize]
		public ISprite FtlShip;
		[Serialize]
		public float FtlShipSpeed;

		/// <summary>
		/// These fields set the faction borders' sprite, radius, imaginary-node distance, maximum
		/// missing angle, point-unify tolerance and curve segments per distance.
		/// </summary>
		[Serialize]
		public ISprite FactionBorderSprite;
		[Serialize]
		public float FactionBorderRadius;
		[Serialize]
		public float FactionBorderImaginaryNodeDistance;
		[Serialize]
		public Angle FactionMaxMissingBorderAngle;
		[Serialize]
		public float FactionBorderPointUnifyTolerance;
		[Serialize]
		public float FactionCurveSegmentsPerDistance;
	}
}
