/*
 * Stores the settings for scaling a bullet sprite: a factor source and its exponent, an optional
 * scale to lerp from over a given time, and a base offset, and runs in update bucket 16.
 */
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Bullets.Graphics;

class BulletSpriteScaler : SceneComponent
{
	readonly IBulletComponentFactor _factorFrom;
	readonly float _factorFromExponent;
	readonly Vector2? _lerpScaleFrom;
	readonly Time _lerpTime;
	readonly Vector2 _baseOffset;
	Time _lifetime;

	public BulletSpriteScaler(
		IBulletComponentFactor factorFrom,
		float factorFromExponent,
		Vector2? lerpScaleFrom,
		Time lerpTime,
		Vector2 baseOffset)
	{
		_factorFrom = factorFrom;
		_factorFromExponent = factorFromExponent;
		_lerpScaleFrom = lerpScaleFrom;
		_lerpTime = lerpTime;
		_baseOffset = baseOffset;
		UpdateBucket = 16;
	}
}
