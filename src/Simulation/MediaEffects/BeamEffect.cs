/*
 * Draws a beam whose length, intensity and rotation are smoothed each update toward the node and
 * the effect parameters. PlayOneShot schedules fade-out after fade-in plus hold, while
 * PlayContinuous keeps it at Time.MaxValue until EndContinuous sets it. Update finishes the effect
 * once fade-out plus FadeOutTime has passed. When intensity settles at or below MinIntensity, it
 * stops updating and subscribes to IntensityChanged, and OnIntensityChanged resumes updates once
 * the desired intensity rises again. BeamQuadBatch gathers BeamQuad vertices and draws them with
 * the rules' sprite, optionally into the light buffer, clearing them after each draw.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Simulation.MediaEffects
{
    /// <summary>
    /// A procedural laser beam effect.
    /// </summary>
    internal class BeamEffect : MediaEffect
    {
        public BeamEffectRules Rules { get; }

        /// <summary>
        /// Null while not playing; OnFinished resets both timing fields.
        /// </summary>
        private Time? _playingSince;
        /// <summary>
        /// Time.MaxValue while a continuous beam runs, until EndContinuous sets a real moment.
        /// </summary>
        private Time? _fadingOutSince;
        private float _smoothedLength;
        /// <summary>
        /// Can be negative; its sign sets the direction in which _beamTime runs.
        /// </summary>
        private float _smoothedIntensity;
        private Direction _smoothedRot;
        /// <summary>
        /// Animation clock that starts at a random offset within RandomTimeOffset.
        /// </summary>
        private Time _beamTime;
        /// <summary>
        /// Cached so subscribing and unsubscribing always use one delegate instance.
        /// </summary>
        private EventHandler<EventArgs>? _onIntensityChanged;

        public BeamEffect(BeamEffectRules rules, MediaEffectParams parameters)
            : base(parameters)
        {
            if (rules == null)
                throw new ArgumentNullException(nameof(rules));

            Rules = rules;
            RenderBucket = rules.Bucket.ToRenderBucket();
            RenderLayer = 8;
            UpdateBucket = 10;
            // Nothing draws or updates until a play method starts the beam.
            RenderingEnabled = false;
            UpdatingEnabled = false;
        }

        public override bool PlayOneShot(bool suppressDelay = false)
        {
            // Fancy-only beams are skipped when fancy particles are off, and simple-only beams
            // when they are on.
            if (!Settings.FancyParticles && Rules.IsFancy || Settings.FancyParticles && Rules.IsSimple)
                return false;
            if (ConfigureOneShotDelay(Rules.Delay.GetValue(Parameters), suppressDelay))
                return true;

            _playingSince = RootNode.Clock.Time;
            // For example, fade-in 0.2 and hold 1 started at time 10 begin fading at 11.2, and
            // Update finishes the effect at 11.2 + FadeOutTime.
            _fadingOutSince = RootNode.Clock.Time + Rules.FadeInTime + Rules.HoldTime;
            _smoothedLength = 0;
            _smoothedIntensity = 0;
            _smoothedRot = Node.WorldRotation;
            _beamTime = App.Rand.Time(Rules.RandomTimeOffset);
            UpdatingEnabled = true;
            return true;
        }

        public override void PlayContinuous(bool immediate)
        {
            if (!Settings.FancyParticles && Rules.IsFancy || Settings.FancyParticles && Rules.IsSimple)
                return;

            _playingSince = immediate ? Time.MinValue : RootNode.Clock.Time;
            _fadingOutSince = Time.MaxValue;
            _smoothedLength = 0;
            _smoothedIntensity = 0;
            _smoothedRot = Node.WorldRotation;
            _beamTime = App.Rand.Time(Rules.RandomTimeOffset);

            // A beam at or below the threshold waits for an intensity change instead of updating
            // every frame.
            if (Parameters.Intensity > Rules.MinIntensity)
                UpdatingEnabled = true;
            else
            {
                _onIntensityChanged ??= OnIntensityChanged;
                Parameters.IntensityChanged += _onIntensityChanged;
            }
        }

        public override void EndContinuous(bool immediate)
        {
            // A visible beam starts fading; an immediate end uses Time.MinValue so the finish
            // check in Update passes on its next run. A beam that is already invisible finishes at
            // once.
            if (_smoothedIntensity > Rules.MinIntensity)
                _fadingOutSince = immediate ? Time.MinValue : RootNode.Clock.Time;
            else
                OnFinished();
        }

        private void OnIntensityChanged(object? sender, EventArgs e)
        {
            // Uses the zoom-scaled intensity, matching the threshold test in Update.
            var intensity = GetDesiredIntensity();
            if (intensity > Rules.MinIntensity)
            {
                UpdatingEnabled = true;
                _onIntensityChanged ??= OnIntensityChanged;
                // Once above the threshold, updating resumes and the handler removes its own
                // subscription.
                Parameters.IntensityChanged -= _onIntensityChanged;
            }
        }

        protected override void OnFinished()
        {
            _playingSince = null;
            _fadingOutSince = null;
            RenderingEnabled = false;
            UpdatingEnabled = false;

            // Removes any pending intensity subscription so a finished effect no longer reacts to
            // changes.
            if (_onIntensityChanged != null)
                Parameters.IntensityChanged -= _onIntensityChanged;

            base.OnFinished();
        }

        protected override void Update(SceneRoot root)
        {
            // Relies on a play method having set _fadingOutSince before updating was enabled.
            var finish = _fadingOutSince!.Value + (Time)Rules.FadeOutTime;
            if (root.Clock.Time >= finish)
            {
                OnFinished();
                return;
            }

            SetNeedsReBound();
            var dt = (float)root.Clock.DeltaTime;

            if (Rules.LengthSmoothSpeed is { } lengthSmoothSpeed)
            {
                // Each update closes lengthSmoothSpeed * dt of the remaining gap; speed 10 at dt
                // 0.016 closes 16%.
                _smoothedLength = Mathx.Lerp(_smoothedLength, Parameters.BeamLength, lengthSmoothSpeed * dt);
            }
            else
            {
                _smoothedLength = Parameters.BeamLength;
            }

            {
                float desiredIntensity = GetDesiredIntensity();
                if (Rules.IntensitySmoothSpeed is { } smoothSpeed)
                {
                    var oldV = _smoothedIntensity;
                    _smoothedIntensity = Mathx.Lerp(_smoothedIntensity, desiredIntensity, smoothSpeed * dt);
                    // When a lerp step no longer changes the float, the value snaps to the target
                    // so smoothing can settle.
                    if (oldV.Equals(_smoothedIntensity))
                        _smoothedIntensity = desiredIntensity;
                }
                else
                {
                    _smoothedIntensity = desiredIntensity;
                }

                if (_smoothedIntensity > Rules.MinIntensity)
                {
                    RenderingEnabled = true;
                }
                else
                {
                    RenderingEnabled = false;
                    if (desiredIntensity <= Rules.MinIntensity) // If not equal, fade out is ongoing
                    {
                        // Fully settled at or below the threshold, the beam stops updating and
                        // waits for IntensityChanged to bring it back.
                        UpdatingEnabled = false;
                        _onIntensityChanged ??= OnIntensityChanged;
                        Parameters.IntensityChanged += _onIntensityChanged;
                        return;
                    }
                }
            }

            if (Rules.RotationSmoothSpeed is { } rotSmoothSpeed)
            {
                var destRot = Node.WorldRotation;
                _smoothedRot = Direction.Lerp(_smoothedRot, destRot, rotSmoothSpeed * dt);
                // The default of 360 degrees skips the clamp. Otherwise the smoothed rotation is
                // kept at most MaxRotationSmoothDelta away, on its current side; a 25 degree lag
                // with a 10 degree limit becomes 10 degrees.
                if (Rules.MaxRotationSmoothDelta < Angle.ThreeSixty)
                {
                    var maxDelta = Rules.MaxRotationSmoothDelta;
                    var diff = destRot.AngularDistanceTo(_smoothedRot);
                    diff = Mathx.Min(diff, maxDelta);
                    _smoothedRot = (destRot + destRot.AngularSignTo(_smoothedRot) * diff);
                }
            }
            else
            {
                _smoothedRot = Node.WorldRotation;
            }

            // Advances by dt scaled by SpeedOverIntensity at the absolute intensity, and runs
            // backward for negative intensity; intensity -0.5 with the default of 1 adds -dt.
            _beamTime += dt * (Mathx.Lerp(Rules.SpeedOverIntensity, Mathx.Abs(_smoothedIntensity)) * Mathx.Sign(_smoothedIntensity));
        }

        private float GetDesiredIntensity()
        {
            var intensity = Parameters.Intensity;
            // Scales intensity by the smaller of the main camera scale and the miniview scale,
            // when present, mapped through IntensityOverZoom.
            if (Rules.IntensityOverZoom is { } zoomIntensity)
            {
                var lowest = Sim.Camera.UniformScale;
                if (Game?.Gui.Miniview.CameraScale is { } miniviewScale)
                    lowest = Mathx.Min(miniviewScale, lowest);
                intensity *= Mathx.InverseLerp(zoomIntensity, lowest);
            }

            return intensity;
        }

        /// <summary>
        /// Keyed by the rules instance, so each rules object has its own batch.
        /// </summary>
        private static readonly Dictionary<BeamEffectRules, BeamQuadBatch> s_batchedQuads = new();
        
        private class BeamQuadBatch : IQueuedRenderable
        {
            private readonly BeamEffectRules _rules;
            private readonly GraphicsList<BeamQuad> _quads = new(App.Graphics, PerformanceMode.Custom);

            public BeamQuadBatch(BeamEffectRules rules)
            {
                _rules = rules;
            }

            public ref BeamQuad AllocQuad(out bool firstQuad)
            {
                // Reports whether the batch was empty before this allocation.
                firstQuad = _quads.Count == 0;
                return ref _quads.AllocOne();
            }

            public void Draw(SceneViewport viewport, SceneCamera camera, RotRect viewRect, int bucket)
            {
                // Binds a captured back buffer to its shader slot before the quads are drawn.
                if (_rules.CaptureBackBuffer)
                {
                    var root = (SimRoot)camera.RootNode;
                    App.Graphics.SetTexture(ShaderConstantIDs.CapturedBackBuffer,
                        BackBuffer.Capture(bucket, root.Rendering.IsRenderingMiniview));
                }

                if (_rules.IsLight)
                {
                    var root = (SimRoot)camera.RootNode;
                    // Light beams draw into the root's light buffer for the duration of the using
                    // block.
                    using (App.Graphics.PushRenderTarget(root.Rendering.LightBuffer))
                    {
                        App.Graphics.SetToMaterial(_rules.BeamSprite);
                        _quads.Draw(App.Graphics);
                    }
                }
                else
                {
                    App.Graphics.SetToMaterial(_rules.BeamSprite);
                    _quads.Draw(App.Graphics);
                }
                
                // Quads last for a single draw, so they must be allocated again before the next
                // one.
                _quads.Clear();
            }
        }
        
        /// <summary>
        /// Two triangles over four vertices, indexed 0,1,2 and 1,3,2.
        /// </summary>
        [CustomPrimitive(UnderlyingPrimitiveType.TriangleList, 2, typeof(BeamVert), 0,1,2, 1,3,2)]
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct BeamQuad
        {
            public BeamVert V1;
            public BeamVert V2;
            public BeamVert V3;
            public BeamVert V4;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct BeamVert
        {
            [VertexField(Semantic.Position, 0)] public Vector3 BeamStart;
            [VertexField(Semantic.Position, 1)] public Vector2 VertexOffset;
            [VertexField(Semantic.Position, 2)] public float Direction;
            [VertexField(Semantic.Position, 3)] public float Length;
            [VertexField(Semantic.Color, 0)] public Color Color;
            [VertexField(Semantic.Color, 1)] public float Intensity;
            [VertexField(Semantic.Color, 2)] public float FadeAlpha;
            [VertexField(Semantic.TextureCoordinate, 0)] public Vector2 TextureUV;
            [VertexField(Semantic.TextureCoordinate, 1)] public float BeamTime;
        }
    }

    /// <summary>
    /// Serialized beam configuration, registered under the type name Beam.
    /// </summary>
    [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Beam")]
    internal class BeamEffectRules : MediaEffectRules
    {
        [Serialize] public ISprite BeamSprite;
        [Serialize] public ID<MediaEffectBucketsRules> Bucket;
        [Serialize(Optional = true)] public float Z;

        /// <summary>
        /// Plain floats; FadeOutTime is cast to Time in Update, and the fade-in and hold values are
        /// added to the clock time in PlayOneShot.
        /// </summary>
        [Serialize(Optional = true)] public float FadeInTime;
        [Serialize(Optional = true)] public float HoldTime;
        [Serialize(Optional = true)] public float FadeOutTime;

        /// <summary>
        /// At or below this value the beam is hidden, and once settled there it stops updating.
        /// </summary>
        [Serialize(Optional = true)] public float MinIntensity;
        [Serialize(Optional = true)] public Range<float> SpeedOverIntensity = 1;
        /// <summary>
        /// Null disables smoothing, and the target value is copied on each update.
        /// </summary>
        [Serialize(Optional = true)] public float? LengthSmoothSpeed;
        [Serialize(Optional = true)] public float? IntensitySmoothSpeed;
        [Serialize(Optional = true)] public float? RotationSmoothSpeed;
        [Serialize(Optional = true)] public bool RotationSmoothSkewMode;
        /// <summary>
        /// Any angle below 360 degrees enables the clamp on how far rotation may lag.
        /// </summary>
        [Serialize(Optional = true)] public Angle MaxRotationSmoothDelta = Angle.ThreeSixty;
        [Serialize(Optional = true)] public Range<Time> RandomTimeOffset;
        [Serialize(Optional = true)] public Range<float>? IntensityOverZoom;

        /// <summary>
        /// Checked against Settings.FancyParticles before playing.
        /// </summary>
        [Serialize(Optional = true)] public bool IsFancy;
        [Serialize(Optional = true)] public bool IsSimple;
        [Serialize(Optional = true)] public bool IsLight;
        [Serialize(Optional = true)] public bool CaptureBackBuffer;

        public override MediaEffect CreateEffect(MultiMediaEffectNode node, MediaEffectParams parameters)
        {
            return new BeamEffect(this, parameters) { Node = node };
        }
    }
}
