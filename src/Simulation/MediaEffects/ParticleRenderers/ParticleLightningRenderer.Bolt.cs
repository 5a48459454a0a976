using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Simulation.MediaEffects.ParticleRenderers
{
	internal partial class ParticleLightningRenderer
	{
		/// <summary>
		/// Draws one bolt from source to dest as a strip of quads, one per DistPerSegment (times
		/// the scale). Each joint is moved off the straight line by the offset noises, read at its
		/// distance along the bolt plus the time and on the seed's channel; the offsets and the
		/// thickness swell toward the middle by the bulge, so both ends stay where they are.
		/// </summary>
		private void DrawBolt(GraphicsManager gfx, Vector2 source, Vector2 dest, float scale, Color color, Rect uvRect, float time, uint seed)
		{
			if (LineSprite == null)
				return;
			float length = source.DistanceTo(dest);
			if (length <= 0 || scale <= 0)
				return;

			Vector2 dir = (dest - source) / length;
			Vector2 side = dir.Rotate90();
			int segments = Mathx.Max(1, (int)Mathx.Ceiling(length / Mathx.Max(DistPerSegment * scale, 0.0001f)));
			int channel = unchecked((int)seed);

			if (EnableLightningShaderAnimation)
				gfx.SetFloat(ShaderConstantIDs.T, time);
			gfx.SetToMaterial(LineSprite);

			Vector2 prevPoint = source;
			float prevHalfThickness = GetThickness(0) / 2;
			for (int i = 1; i <= segments; i++)
			{
				float t = (float)i / segments;
				float along = t * length;
				float bulge = GetBulge(t);
				Vector2 point = source + dir * along;
				if (i < segments)
				{
					float noiseT = along / scale + time;
					point += (dir * XOffsetPerlin.GetValue(noiseT, channel) + side * YOffsetPerlin.GetValue(noiseT, channel)) * (bulge * scale);
				}
				float halfThickness = GetThickness(t) / 2;

				float u1 = uvRect.Left + uvRect.Width * (i - 1) / segments;
				float u2 = uvRect.Left + uvRect.Width * t;
				var quad = new Quad(prevPoint - side * prevHalfThickness, point - side * halfThickness,
					prevPoint + side * prevHalfThickness, point + side * halfThickness, color);
				quad.V1.TextureUV = new Vector2(u1, uvRect.Top);
				quad.V2.TextureUV = new Vector2(u2, uvRect.Top);
				quad.V3.TextureUV = new Vector2(u1, uvRect.Bottom);
				quad.V4.TextureUV = new Vector2(u2, uvRect.Bottom);
				gfx.Draw(quad);

				prevPoint = point;
				prevHalfThickness = halfThickness;
			}

			float GetThickness(float t) => Mathx.Lerp(LineThickness, GetBulge(t)) * scale;
		}

		/// <summary>
		/// 0 at the ends of the bolt and 1 in its middle, a half sine raised to BulgeExponent.
		/// </summary>
		private float GetBulge(float t) => Mathx.Pow(MathF.Sin(MathF.PI * t), BulgeExponent);
	}
}
