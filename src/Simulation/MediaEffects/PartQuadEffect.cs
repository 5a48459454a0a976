/*
 * Draws a textured quad over the rectangle of the ship part an effect hit. One-shot play fades it
 * in, holds it, then fades it out, while continuous play follows the parameter intensity until
 * ended. The play methods set the fade timestamps and turn updating on. Update smooths the
 * intensity, finishes once the fade-out has elapsed, and switches rendering on or off. When
 * intensity drops to the minimum, updating stops and an IntensityChanged handler turns it back on
 * once intensity rises again.
 */
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Garvetix.Data;

namespace Garvetix.Simulation.MediaEffects
{
	internal class PartQuadEffect : MediaEffect
	{
		/// <summary>
		/// One batch per rules object, shared by every instance of this effect.
		/// </summary>
		private static readonly Dictionary<PartQuadEffectRules, PartQuadBatch> s_batchedQuads = new();

		private Time? _playingSince;
		/// <summary>
		/// Null while not playing; Update reads its Value, so it must be set before updating is
		/// enabled.
		/// </summary>
		private Time? _fadingOutSince;
		private float _smoothedIntensity;
		private Ship _cachedShip;
		private RotRect _cachedRect;
		/// <summary>
		/// One delegate instance, created on first need and reused for every subscribe and
		/// unsubscribe.
		/// </summary>
		private EventHandler<EventArgs> _onIntensityChanged;

		public PartQuadEffectRules Rules { get; }

		public PartQuadEffect(PartQuadEffectRules rules, MediaEffectParams parameters) : base(parameters)
		{
			if (rules == null) throw new ArgumentNullException(nameof(rules));
			Rules = rules;
			RenderBucket = rules.Bucket.ToRenderBucket();
			RenderLayer = 8;
			UpdateBucket = 11;
			// Rendering and updating start off; only the play methods and the intensity handler
			// turn updating on.
			RenderingEnabled = false;
			UpdatingEnabled = false;
		}

		public override bool PlayOneShot(bool suppressDelay = false)
		{
			// Variants are skipped when quality settings rule them out: fancy-only needs fancy
			// particles on, simple-only needs them off, and likewise for lighting.
			if (!Settings.FancyParticles && Rules.IsFancy ||
				Settings.FancyParticles && Rules.IsSimple ||
				!Settings.FancyLighting && Rules.IsFancyLight ||
				Settings.FancyLighting && Rules.IsSimpleLight) return false;
			
			// When ConfigureOneShotDelay returns true, the method returns true without touching
			// the timing fields.
			if (ConfigureOneShotDelay(Rules.Delay.GetValue(Parameters), suppressDelay)) return true;
			_playingSince = RootNode.Clock.Time;
			// Fade-out starts after fade-in plus hold, e.g. playing at 10 with FadeInTime 0.2 and
			// HoldTime 0.5 gives 10.7, so Update finishes at 10.7 plus FadeOutTime.
			_fadingOutSince = RootNode.Clock.Time + (Time) Rules.FadeInTime + (Time) Rules.HoldTime;
			_smoothedIntensity = 0;
			UpdatingEnabled = true;
			return true;
		}

		public override void PlayContinuous(bool immediate)
		{
			if (!Settings.FancyParticles && Rules.IsFancy ||
				Settings.FancyParticles && Rules.IsSimple ||
				!Settings.FancyLighting && Rules.IsFancyLight ||
				Settings.FancyLighting && Rules.IsSimpleLight) return;
			
			_playingSince = immediate ? Time.MinValue : RootNode.Clock.Time;
			// Continuous play has no scheduled fade-out until EndContinuous sets one.
			_fadingOutSince = Time.MaxValue;
			_smoothedIntensity = 0;

			// Below the threshold, updating stays off and the handler waits for intensity to rise.
			if (Parameters.Intensity > Rules.MinIntensity)
			{
				UpdatingEnabled = true;
			}
			else
			{
				_onIntensityChanged ??= OnIntensityChanged;
				Parameters.IntensityChanged += _onIntensityChanged;
			}
		}

		public override void EndContinuous(bool immediate)
		{
			// If anything is visible, a fade-out is scheduled; immediate puts its start at
			// Time.MinValue so the next Update finds the finish time already passed. Otherwise the
			// effect finishes at once.
			if (_smoothedIntensity > Rules.MinIntensity)
			{
				_fadingOutSince = immediate ? Time.MinValue : RootNode.Clock.Time;
			}
			else
			{
				OnFinished();
			}
		}

		private void OnIntensityChanged(object sender, EventArgs e)
		{
			// The handler unsubscribes only once intensity exceeds MinIntensity, so lower changes
			// keep it waiting.
			if (Parameters.Intensity > Rules.MinIntensity)
			{
				UpdatingEnabled = true;
				_onIntensityChanged ??= OnIntensityChanged;
				Parameters.IntensityChanged -= _onIntensityChanged;
			}
		}

		protected override void OnFinished()
		{
			_playingSince = null;
			_fadingOutSince = null;
			RenderingEnabled = false;
			UpdatingEnabled = false;
			// The handler is subscribed only while intensity is at or below the minimum, so that
			// is when it is removed.
			if (Parameters.Intensity <= Rules.MinIntensity && _onIntensityChanged != null) Parameters.IntensityChanged -= _onIntensityChanged;
			base.OnFinished();
		}

		protected override void Update(SceneRoot root)
		{
			Time finishTime = _fadingOutSince.Value + (Time) Rules.FadeOutTime;
			if (root.Clock.Time >= finishTime)
			{
				OnFinished();
				return;
			}

			SetNeedsReBound();

			float dt = (float) root.Clock.DeltaTime;

			float newIntensity = Parameters.Intensity;
			if (Rules.IntensitySmoothSpeed.HasValue)
			{
				float smoothSpeed = Rules.IntensitySmoothSpeed.GetValueOrDefault();
				float prev = _smoothedIntensity;
				// Moves toward the target by smoothSpeed times dt, e.g. speed 5 and dt 0.02 close
				// 10% of the gap. If the lerp leaves the value unchanged, it snaps straight to the
				// target.
				_smoothedIntensity = Mathx.Lerp(_smoothedIntensity, newIntensity, smoothSpeed * dt);
				if (prev.Equals(_smoothedIntensity)) _smoothedIntensity = newIntensity;
			}
			else
			{
				_smoothedIntensity = newIntensity;
			}

			// Job done! Stop updating (until attaching, effect call, or intensity change)
			if (_smoothedIntensity > Rules.MinIntensity)
			{
				RenderingEnabled = true;
			}
			else
			{
				RenderingEnabled = false;

				// Updating stops only when the raw intensity is low too; if only the smoothed
				// value is low, updating continues so it can climb back.
				if (newIntensity <= Rules.MinIntensity)
				{
					UpdatingEnabled = false;
					_onIntensityChanged ??= OnIntensityChanged;
					Parameters.IntensityChanged += _onIntensityChanged;
				}
			}
		}

		protected override Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			GetRects(out RotRect worldRect, out Rect localRect);
			return worldRect.BoundingRect;
		}

		private void GetRects(out RotRect worldRect, out Rect localRect)
		{
			Part hitPart = Parameters.HitPart;
			if (hitPart == null) throw new InvalidOperationException("PartQuad effect used but no part was hit.");
			// The ship falls back to HitShip, then to the last ship seen.
			_cachedShip = hitPart.Ship ?? Parameters.HitShip ?? _cachedShip;
			localRect = ((Rect) hitPart.GetRect(Rules.RectType)).Inflate(Rules.Inflate);
			// With no ship known, the previous world rectangle is reused.
			RotRect cachedRect = _cachedRect = _cachedShip?.TransformShapeToWorld((RotRect) localRect) ?? _cachedRect;
			worldRect = cachedRect;
		}

		/// <summary>
		/// Four vertices form two triangles, indices 0,1,2 and 1,3,2.
		/// </summary>
		[Halfling.Graphics.CustomPrimitive(UnderlyingPrimitiveType.TriangleList, 2, typeof(PartQuadVert), 0, 1, 2, 1, 3, 2)]
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		private struct PartQuad
		{
			public PartQuadVert V1, V2, V3, V4;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		private struct PartQuadVert
		{
			[VertexField(Semantic.Position)] public Vector3 WorldLocation;
			[VertexField(Semantic.Color)] public Color Color;
			[VertexField(Semantic.TexCoord)] public Vector2 TextureUV;
			[VertexField(Semantic.TexCoord, 1)] public Vector2 ShipLocation;
		}

		private class PartQuadBatch : IQueuedRenderable
		{
			private readonly PartQuadEffectRules _rules;
			private readonly GraphicsList<PartQuad> _quads = new(App.Graphics, PerformanceMode.StaticWritable);

			public PartQuadBatch(PartQuadEffectRules rules) => _rules = rules;

			public ref PartQuad AllocQuad(out bool firstQuad)
			{
				// True when the batch held no quads before this allocation.
				firstQuad = _quads.Count == 0;
				return ref _quads.AllocOne();
			}

			public void Draw(SceneViewport viewport, SceneCamera camera, RotRect viewRect, int bucket)
			{
				// The captured back buffer is bound to its shader constant before drawing.
				if (_rules.CaptureBackBuffer)
				{
					SimRoot simRoot = (SimRoot) camera.RootNode;
					App.Graphics.SetTexture(ShaderConstantIDs.CapturedBackBuffer,
						BackBuffer.Capture(bucket, simRoot.Rendering.IsRenderingMiniview));
				}

				// Light quads draw into the light buffer, and the previous render target is
				// restored when the using block ends.
				if (_rules.IsLight)
				{
					SimRoot simRoot = (SimRoot) camera.RootNode;
					using (App.Graphics.PushRenderTarget(simRoot.Rendering.LightBuffer))
					{
						App.Graphics.SetToMaterial(_rules.Sprite);
						_quads.Draw(App.Graphics);
					}
				}
				else
				{
					App.Graphics.SetToMaterial(_rules.Sprite);
					_quads.Draw(App.Graphics);
				}

				// Cleared after drawing, so the next draw starts from an empty list.
				_quads.Clear();
			}
		}
	}

	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "PartQuad")]
	internal class PartQuadEffectRules : MediaEffectRules
	{
		[Serialize] public ISprite Sprite;
		[Serialize] public ID<MediaEffectBucketsRules> Bucket;
		[Serialize(Optional = true)] public PartRectType RectType;
		[Serialize(Optional = true)] public float Inflate;
		[Serialize(Optional = true)] public float Z;
		[Serialize(Optional = true)] public float FadeInTime;
		[Serialize(Optional = true)] public float HoldTime;
		[Serialize(Optional = true)] public float FadeOutTime;
		[Serialize(Optional = true)] public float MinIntensity;
		[Serialize(Optional = true)] public float? IntensitySmoothSpeed;
		[Serialize(Optional = true)] public Range<Color> ColorOverIntensity = (Range<Color>) Color.White;
		/// <summary>
		/// By default the fade runs from transparent white to opaque white.
		/// </summary>
		[Serialize(Optional = true)] public Range<Color> ColorOverFade = new(Color.TransparentWhite, Color.White);
		[Serialize(Optional = true)] public bool IsFancy;
		[Serialize(Optional = true)] public bool IsSimple;
		[Serialize(Optional = true)] public bool IsLight;
		[Serialize(Optional = true)] public bool IsFancyLight;
		[Serialize(Optional = true)] public bool IsSimpleLight;
		[Serialize(Optional = true)] public bool CaptureBackBuffer;

		public PartQuadEffectRules() { }

		public override MediaEffect CreateEffect(MultiMediaEffectNode node, MediaEffectParams parameters)
			=> new PartQuadEffect(this, parameters) { Node = node };
	}
}
