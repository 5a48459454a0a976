/*
 * Emits particles for a media effect, either into a particle system the effect owns or into a
 * shared one fetched by definition, bucket, time source and back-buffer capture. One-shot play
 * checks intensity, quality settings, the filter and visibility, computes an emission scale and
 * emits once. Continuous play creates an emitter that Update drives each tick with the same checks
 * and scale. An owned system is disposed after emission has stopped and its last particle is gone.
 * ParticleEffectRules holds the serialized settings, creates the effect and picks the render
 * bucket.
 */
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using static Halfling.DataStack;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Particles;
using Halfling.Scene2D;
using Halfling.Serialization;
using System;

namespace Garvetix.Simulation.MediaEffects
{
	internal class ParticleEffect : MediaEffect, IDisposable
	{
		/// <summary>
		/// Owned only when Sharing is None; a shared system is never disposed here.
		/// </summary>
		private SimParticleSystem _sps;
		/// <summary>
		/// Non-null only during continuous play; null tells OnAfterUpdateParticles that emission is
		/// over.
		/// </summary>
		private ParticleEmitter _pe;

		public ParticleEffectRules Rules { get; }

		public ParticleEffect(ParticleEffectRules rules, MediaEffectParams parameters) : base(parameters)
		{
			if (rules == null) throw new ArgumentNullException(nameof(rules));
			Rules = rules;
			UpdateBucket = 15;
			UpdatingEnabled = false;
		}

		public void Dispose()
		{
			if (_sps != null && Rules.Sharing == ParticleEffectSharing.None)
			{
				_sps.Dispose();
				_sps = null;
			}
		}

		public override bool PlayOneShot(bool suppressDelay = false)
		{
			float intensity = Parameters.Intensity;

			// Each failed check returns false, and nothing is emitted.
			if (intensity < Rules.MinIntensity) return false;
			if (!Settings.FancyParticles && Rules.IsFancy || Settings.FancyParticles && Rules.IsSimple) return false;
			if (!Settings.FancyLighting && Rules.IsFancyLight || Settings.FancyLighting && Rules.IsSimpleLight) return false;
			if (!Rules.Filter.ValidateMediaEffect(Parameters)) return false;
			if (!IsOnScreenForEmission()) return false;
			if (ConfigureOneShotDelay(Rules.Delay.GetValue(Parameters), suppressDelay)) return true;

			float emissionScale = 1;
			// Factors multiply, e.g. intensity 0.5 and a 2 by 3 part give a scale of 3.
			if (Rules.ScaleEmissionWithIntensity) emissionScale *= intensity;
			if (Rules.ScaleEmissionWithBeamLength) emissionScale *= Parameters.BeamLength;
			if (Rules.ScaleEmissionWithWorldVelocity) emissionScale *= Parameters.WorldVelocity.Length;
			if (Rules.ScaleEmissionWithPartSize)
			{
				// Without a hit part, a unit size leaves the scale unchanged.
				Vector2 partSize = Parameters.HitPart?.WorldSize ?? Vector2.One;
				emissionScale *= partSize.X * partSize.Y;
			}
			if (Rules.ScaleEmissionWithPartPhysicalSize)
			{
				Vector2 physSize = Parameters.HitPart?.WorldPhysicalSize ?? Vector2.One;
				emissionScale *= physSize.X * physSize.Y;
			}
			// This throttles emission as the system fills up, e.g. 300 of 400 particles gives a
			// factor of 0.25. Once the count reaches the cap the factor is zero or negative. This
			// reads the shared system, or for an unshared shot the last system made, if any.
			if (Rules.MaxParticleCount < int.MaxValue)
			{
				// The shared case reads the same system that the shared branch emits into below.
				SimParticleSystem capSps = Rules.Sharing == ParticleEffectSharing.Global ? Sim.SharedParticleSystems.Get(Rules.Def, Rules.GetBucket(Parameters), Rules.UseRealTime, Rules.CaptureBackBuffer) : _sps;
				if (capSps != null) emissionScale *= 1 - ((float) capSps.ParticleCount / Rules.MaxParticleCount);
			}

			using (DataStack.PushStackFrame())
			{
				// Make it easier for ParticlePropEmitFuncAttributes to find these params.
				DataStack.Set(Node);
				DataStack.Set(Parameters);
				switch (Rules.Sharing)
				{
					case ParticleEffectSharing.None:
						// A new owned system per shot, with its own emission off, so particles
						// come only from EmitOneShot.
						_sps = new SimParticleSystem(App.Graphics, Rules.Def, Rules.CaptureBackBuffer);
						_sps.EnableEmission = false;
						_sps.UpdateBucket = 14;
						_sps.RenderBucket = Rules.GetBucket(Parameters).ToRenderBucket();
						_sps.Node = Node;
						_sps.RenderInWorldSpace = Rules.UnsharedRenderInWorldSpace;
						_sps.UpdateInRealTime = Rules.UseRealTime;
						// Because _pe is null for a one-shot, this handler disposes the system as
						// soon as its particles are gone.
						_sps.AfterUpdate += OnAfterUpdateParticles;
						// Time step comes from the app clock for real-time rules, otherwise from
						// the scene clock.
						Rules.EmitterDef.EmitOneShot(_sps, Rules.UseRealTime ? App.Clock.DeltaTime : RootNode.Clock.DeltaTime, emissionScale);
						// True for an owned system, which finishes later through
						// OnAfterUpdateParticles; the shared case returns false.
						return true;
					case ParticleEffectSharing.Global:
						SimParticleSystem sps = Sim.SharedParticleSystems.Get(Rules.Def, Rules.GetBucket(Parameters), Rules.UseRealTime, Rules.CaptureBackBuffer);
						Rules.EmitterDef.EmitOneShot(sps, Rules.UseRealTime ? App.Clock.DeltaTime : RootNode.Clock.DeltaTime, emissionScale);
						return false;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
		}

		public override void PlayContinuous(bool immediate)
		{
			switch (Rules.Sharing)
			{
				case ParticleEffectSharing.None:
					// Configured like the one-shot system, but the disposal handler is attached
					// only in EndContinuous.
					_sps = new SimParticleSystem(App.Graphics, Rules.Def, Rules.CaptureBackBuffer);
					_sps.EnableEmission = false;
					_sps.UpdateBucket = 14;
					_sps.RenderBucket = Rules.GetBucket(Parameters).ToRenderBucket();
					_sps.Node = Node;
					_sps.RenderInWorldSpace = Rules.UnsharedRenderInWorldSpace;
					_sps.UpdateInRealTime = Rules.UseRealTime;
					break;
				case ParticleEffectSharing.Global:
					_sps = Sim.SharedParticleSystems.Get(Rules.Def, Rules.GetBucket(Parameters), Rules.UseRealTime, Rules.CaptureBackBuffer);
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			// The emitter feeds whichever system was chosen, and Update advances it.
			_pe = new ParticleEmitter(Rules.EmitterDef, _sps);
			UpdatingEnabled = true;
		}

		public override void EndContinuous(bool immediate)
		{
			// Clearing the emitter stops Update from emitting and lets the disposal handler fire.
			_pe = null;

			if (Rules.Sharing == ParticleEffectSharing.None)
			{
				if (immediate)
				{
					// An immediate end clears the particles and finishes now; otherwise finishing
					// waits for the particles to die.
					_sps.Clear();
					OnFinished();
					UpdatingEnabled = false;
				}
				else _sps.AfterUpdate += OnAfterUpdateParticles;
			}
			else
			{
				// A shared system is only dropped, since other effects still use it.
				_sps = null;
				OnFinished();
				UpdatingEnabled = false;
			}
		}

		protected override void Update(SceneRoot root)
		{
			if (_pe == null) return;

			float intensity = Parameters.Intensity;

			// Failed checks skip this tick's emission but leave updating on, so emission resumes
			// when conditions allow.
			if (intensity < Rules.MinIntensity) return;
			if (!Settings.FancyParticles && Rules.IsFancy || Settings.FancyParticles && Rules.IsSimple) return;
			if (!Settings.FancyLighting && Rules.IsFancyLight || Settings.FancyLighting && Rules.IsSimpleLight) return;
			if (!Rules.Filter.ValidateMediaEffect(Parameters)) return;
			if (!IsOnScreenForEmission()) return;

			float emissionScale = 1;
			if (Rules.ScaleEmissionWithIntensity) emissionScale *= intensity;
			if (Rules.ScaleEmissionWithBeamLength) emissionScale *= Parameters.BeamLength;
			if (Rules.ScaleEmissionWithWorldVelocity) emissionScale *= Parameters.WorldVelocity.Length;
			if (Rules.ScaleEmissionWithPartSize)
			{
				Vector2 partSize = Parameters.HitPart?.WorldSize ?? Vector2.One;
				emissionScale *= partSize.X * partSize.Y;
			}
			if (Rules.ScaleEmissionWithPartPhysicalSize)
			{
				Vector2 physSize = Parameters.HitPart?.WorldPhysicalSize ?? Vector2.One;
				emissionScale *= physSize.X * physSize.Y;
			}
			// With a cap of 400 and 400 live particles, the factor is 0 and nothing is emitted.
			if (Rules.MaxParticleCount < int.MaxValue) emissionScale *= 1 - ((float) _sps.ParticleCount / Rules.MaxParticleCount);

			_pe.EmissionScale = emissionScale;

			using (DataStack.PushStackFrame())
			{
				// Make it easier for ParticlePropEmitFuncAttributes to find these params.
				DataStack.Set(Node);
				DataStack.Set(Parameters);

				_pe.Update(Rules.UseRealTime ? App.Clock.DeltaTime : root.Clock.DeltaTime);
			}
		}

		private bool IsOnScreenForEmission()
		{
			// First test zoom level.
			if (Rules.MaxEmissionZoom < float.PositiveInfinity)
			{
				float zoom = Sim.Camera.UniformScale;
				// Takes the smaller of the main and miniview scales, so either view can allow
				// emission. For example, main 3, miniview 1 and max 2 give 1, which passes. A
				// missing miniview counts as infinity.
				if (Game != null) zoom = Mathx.Min(Game.Gui.Miniview.CameraScale ?? float.PositiveInfinity, zoom);
				if (zoom > Rules.MaxEmissionZoom) return false;
			}

			// Then dontEmitWhenOffScreen
			if (Rules.DontEmitWhenOffScreen)
			{
				// Views are inflated so effects just past the edge still emit. The miniview rect
				// is null when there is no miniview.
				RotRect offSimRect = Sim.WorldViewRect.Inflate(Rules.DontEmitWhenOffScreenSizeInflate, Rules.DontEmitWhenOffScreenSizeInflate);
				RotRect? offMvRect = Sim.WorldMiniviewRect?.Inflate(Rules.DontEmitWhenOffScreenSizeInflate, Rules.DontEmitWhenOffScreenSizeInflate);

				if (Rules.UseCustomShapeForOffScreenCheck)
				{
					ICustomEffectShape cshape = Parameters.CustomShape;

					if (!cshape.IntersectsWith(offSimRect) && (offMvRect == null || !cshape.IntersectsWith(offMvRect.Value))) // Check it's on screen
						return false;
					if (!Sim.Ships.LocalPlayerSightCirclesIntersectWith(cshape, deterministic: false)) // Check it's not out of sight
						return false;
				}
				else
				{
					if (!offSimRect.Contains(Node.WorldLocation) && (offMvRect == null || !offMvRect.Value.Contains(Node.WorldLocation))) // Check it's on screen
						return false;
					// The sight test uses a circle whose radius equals the inflate amount.
					if (!Sim.Ships.LocalPlayerSightCirclesIntersectWith(new Circle(Node.WorldLocation, Rules.DontEmitWhenOffScreenSizeInflate), deterministic: false)) // Check it's not out of sight
						return false;
				}
			}

			return true;
		}

		private void OnAfterUpdateParticles(object sender, Halfling.Scene2D.UpdateEventArgs e)
		{
			// Dispose of this effect's particle system, if appropriate.
			if (_pe == null && _sps.ParticleCount == 0)
			{
				_sps.AfterUpdate -= OnAfterUpdateParticles;
				SimParticleSystem finished = _sps;
				// Disposal is queued, so it captures the system in a local before the field is
				// cleared.
				Sim.EnqueueNonDeterministic(() => finished.Dispose(), false);
				_sps = null;

				Sim.EnqueueNonDeterministic(() => UpdatingEnabled = false, false);
				OnFinished();
			}
		}
	}

	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Particles")]
	[TrackMultipleReferences]
	internal class ParticleEffectRules : MediaEffectRules
	{
		[Serialize(ReadContentOnly = true)] public readonly ParticleSystemDef Def = new ParticleSystemDef();
		[Serialize(ReadContentOnly = true)] public readonly ParticleEmitterDef EmitterDef = new ParticleEmitterDef();

		[Serialize(Optional = true)] public bool UseRealTime;
		[Serialize(Optional = true)] public ID<MediaEffectBucketsRules>? PenetratingBucket;
		/// <summary>
		/// Defaults to the first bucket in order.
		/// </summary>
		[Serialize] public ID<MediaEffectBucketsRules> Bucket = GameApp.Rules.EffectBuckets.BucketsInOrder[0];
		[Serialize(Optional = true)] public float MinIntensity;
		[Serialize(Optional = true)] public bool IsFancy;
		[Serialize(Optional = true)] public bool IsFancyLight;
		[Serialize(Optional = true)] public bool IsSimpleLight;
		[Serialize(Optional = true)] public bool IsSimple;
		[Serialize(Optional = true)] public ParticleEffectSharing Sharing;
		[Serialize(Optional = true)] public bool UnsharedRenderInWorldSpace;
		[Serialize(Optional = true)] public bool DontEmitWhenOffScreen = true;
		[Serialize(Optional = true)] public float DontEmitWhenOffScreenSizeInflate = 5;
		[Serialize(Optional = true)] public bool UseCustomShapeForOffScreenCheck;
		[Serialize(Optional = true)] public float MaxEmissionZoom = float.PositiveInfinity;
		[Serialize(Optional = true)] public bool ScaleEmissionWithIntensity;
		[Serialize(Optional = true)] public bool ScaleEmissionWithBeamLength;
		[Serialize(Optional = true)] public bool ScaleEmissionWithWorldVelocity;
		[Serialize(Optional = true)] public bool ScaleEmissionWithPartSize;
		[Serialize(Optional = true)] public bool ScaleEmissionWithPartPhysicalSize;
		/// <summary>
		/// int.MaxValue turns the fill-up throttle off.
		/// </summary>
		[Serialize(Optional = true)] public int MaxParticleCount = int.MaxValue;
		[Serialize(Optional = true)] public bool CaptureBackBuffer;
		[Serialize(Optional = true, ReadContentOnly = true)] public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.All);

		public ParticleEffectRules() { }

		public override MediaEffect CreateEffect(MultiMediaEffectNode node, MediaEffectParams parameters)
			=> new ParticleEffect(this, parameters) { Node = node };

		public ID<MediaEffectBucketsRules> GetBucket(MediaEffectParams fxParams)
			=> fxParams.IsPenetrating ? PenetratingBucket ?? Bucket : Bucket;
	}
}
