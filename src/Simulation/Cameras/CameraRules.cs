/*
 * Holds tunable camera values that the serializer fills, one field per [Serialize] entry.
 * ScreenShakeController reads the shake fields, and ViewController passes the whole object to its
 * base class.
 */
using Halfling.Audio;
using Halfling.Generation;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Simulation.Cameras
{
	[ReflectiveSerialization(Explicit = true)]
	internal class CameraRules
	{
		[Serialize]
		public float PixelOrthographicFactor;

		[Serialize]
		public float DefaultScale;

		[Serialize]
		public float MinScale;

		[Serialize]
		public float MaxScale;

		[Serialize]
		public int MousePanBorderThickness;

		[Serialize]
		public float MouseWheelZoomSpeed;

		[Serialize]
		public float BorderClampPanSpeed;

		[Serialize]
		public float FollowFactor;

		[Serialize]
		public float AutoTrackRampTime;

		[Serialize]
		public float DirectControlOffsetFactor;

		[Serialize]
		public float DirectControlZoomFactor;

		[Serialize]
		public float DirectControlZoomDeadZone;

		[Serialize]
		public float DirectControlSmoothStrength;

		/// <summary>
		/// Applied after the summed shake is clamped to 1; with exponent 2, a total of 0.5 becomes
		/// 0.25.
		/// </summary>
		[Serialize]
		public float ScreenShakeExponent;

		/// <summary>
		/// Divided by the parent node's UniformScale before use, as is AngularShakeAmount.
		/// </summary>
		[Serialize]
		public float LinearShakeAmount;

		[Serialize]
		public Angle AngularShakeAmount;

		[Serialize]
		public float FTLZoomOutBufferMult;

		[Serialize]
		public PerlinNoise1D ShakePerlinNoise;

		[Serialize]
		public ISoundEffect ZoomClickSound;
	}
}
