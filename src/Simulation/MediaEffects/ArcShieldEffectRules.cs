/*
 * Serialized settings for the arc shield effect: timing, radius, arc, sprite, segment count,
 * render bucket and fade colours and scales. CreateEffect builds an effect from these rules and
 * attaches it to the given node.
 */
using Garvetix.Data;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Geometry;

namespace Garvetix.Simulation.MediaEffects
{
	[ReflectiveSerialization( Explicit = true )]
	[SerialDerivedType( TypeName = "ArcShield" )]
	class ArcShieldEffectRules : MediaEffectRules
	{
		/// <summary>
		/// Optional timings default to zero, so an unset phase takes no time.
		/// </summary>
		[Serialize( Optional = true )] public float FadeInTime;
		[Serialize( Optional = true )] public float HoldTime;
		[Serialize( Optional = true )] public float FadeOutTime;
		[Serialize] public float Radius;
		[Serialize] public Angle Arc;
		[Serialize] public Sprite ArcSprite;
		[Serialize] public int ArcSpriteSegments;
		[Serialize] public ID<MediaEffectBucketsRules> Bucket;
		/// <summary>
		/// Both colours default to transparent white unless serialized.
		/// </summary>
		[Serialize( Optional = true )] public Color FadeFromColor = Color.TransparentWhite;
		[Serialize( Optional = true )] public Color FadeToColor = Color.TransparentWhite;
		[Serialize( Optional = true )] public float FadeFromScale = 1.0f;
		[Serialize( Optional = true )] public float FadeToScale = 1.0f;

		public override MediaEffect CreateEffect( MultiMediaEffectNode node, MediaEffectParams parameters ) {
			return new ArcShieldEffect( this, parameters ){ Node = node };
		}
	}
}
