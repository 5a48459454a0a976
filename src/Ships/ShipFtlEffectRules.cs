/*
 * Serialized tuning for a ship's faster-than-light jump visuals. It covers a total duration, a
 * pulsing crop sprite with its timing, size factor and alpha and size pulses, warp and light-speed
 * shader effects with their colour and blend mode, and the media effects and delays for jumping
 * out and jumping in.
 */
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships
{

	[ReflectiveSerialization(Explicit = true)]
	class ShipFtlEffectRules
	{
		/// <summary>
		/// Every field is readonly, so ordinary code cannot change these values once the object is
		/// built. Any variation has to come from a different rules instance.
		/// </summary>
		[Serialize] public readonly Time TotalDuration;

		[Serialize] public readonly Range<Time> CropTime;

		[Serialize] public readonly ISprite CropSprite;
		[Serialize] public readonly Halfling.Geometry.Vector2 CropSizeFactor;
		[Serialize] public readonly float CropPulseInterval;
		[Serialize] public readonly float CropAlphaPulse;

		[Serialize] public readonly float CropWidthPulse;

		[Serialize] public readonly float CropHeightPulse;

		[Serialize] public readonly float CropZeroAlphaSize;
		[Serialize] public readonly float CropFullAlphaSize;

		[Serialize] public readonly Range<Time> WarpEffectIn;
		[Serialize] public readonly Range<Time> WarpEffectOut;

		[Serialize] public readonly Shader WarpEffectShader;
		[Serialize] public readonly Texture WarpEffectTexture;

		[Serialize] public readonly Shader LightSpeedEffectShader;
		[Serialize] public readonly Color LightSpeedEffectColor;
		[Serialize] public readonly TargetBlendMode LightSpeedEffectBlendMode;

		[Serialize] public readonly MultiMediaEffectRules JumpOutMediaEffects;
		[Serialize] public readonly Range<Time> JumpOutDelay;
		[Serialize] public readonly MultiMediaEffectRules JumpInMediaEffects;
		[Serialize] public readonly Range<Time> JumpInDelay;
	}

}
