/*
 * Plays configured sounds through the simulation's concurrent sound player, either once or as a
 * continuous loop, and keeps reshaping the playing instance on each update. Both play methods
 * derive an initial volume, speed, start offset and filter factor from AudioEffectRules and the
 * effect parameters. They then attach a Stopped handler that clears the instance, turns updating
 * off and reports the effect finished. Update ramps a volume factor toward 1, or toward 0 after
 * EndContinuous asks for a ramp-down, re-derives speed, volume and filter from the current
 * intensity, and queues a stop once a ramp-down reaches zero.
 */
using System;
using System.Runtime.CompilerServices;
using Garvetix.Ships.Buffs;
using Garvetix.Simulation;
using Halfling;
using Halfling.Audio;
using Halfling.IO;
using Halfling.Performance;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Simulation.MediaEffects
{
    /// <summary>
    /// Plays a sound with a randomized speed and start time.
    /// </summary>
    internal class AudioEffect : MediaEffect
    {
        /// <summary>
        /// Each effect created by AudioEffectRules.CreateEffect receives that same rules object.
        /// </summary>
        public AudioEffectRules Rules { get; }

        /// <summary>
        /// Set by the play methods and reset to null by the Stopped handler, so a non-null value
        /// should be a playing sound.
        /// </summary>
        SoundInstance? _instance;
        /// <summary>
        /// Ramp multiplier kept between 0 and 1. Update moves it toward its target, and when there
        /// is no ramp-up time the play methods jump it straight to 1.
        /// </summary>
        float _volumeFactor;
        /// <summary>
        /// Drawn once per play as 1 plus a random value between -SpeedVariation and
        /// +SpeedVariation, so SpeedVariation 0.1 gives roughly 0.9 to 1.1.
        /// </summary>
        float _randomSpeedFactor;
        /// <summary>
        /// Set when EndContinuous chooses a ramp-down. Update then targets volume 0 and stops the
        /// sound once the factor reaches 0.
        /// </summary>
        bool _isEndingContinuous;

        public AudioEffect(AudioEffectRules rules, MediaEffectParams parameters)
            : base(parameters)
        {
            if (rules == null)
                throw new ArgumentNullException(nameof(rules));

            Rules = rules;
            UpdateBucket = 9;
            // Updating stays off until a play method obtains a sound instance.
            UpdatingEnabled = false;
        }

        public override bool PlayOneShot(bool suppressDelay = false)
        {
            // With no Game, nothing plays and false is reported.
            if (Game == null)
                return false;

            if (!Rules.Filter.ValidateMediaEffect(Parameters))
                return false;

            // When ConfigureOneShotDelay returns true, the method reports success without starting
            // a sound now.
            if (ConfigureOneShotDelay(Rules.Delay.GetValue(Parameters), suppressDelay))
                return true;

            var intensity = Parameters.Intensity;
            var volume = CalculateVolume(intensity, true);

            // A silent play is skipped unless PlayAtZeroVolume is set. The != true test also
            // treats a null DynamicVolume as not set.
            if (volume <= 0 && Rules.DynamicVolume?.PlayAtZeroVolume != true)
                return false;

            // With a ramp-up time the factor keeps its current value and Update raises it, so a
            // fresh effect passes volume 0 to the player.
            if (Rules.RampUpTime <= Time.Zero)
                _volumeFactor = 1;

            _randomSpeedFactor = 1 + App.Rand.Single(-Rules.SpeedVariation, Rules.SpeedVariation);
            var speed = CalculateSpeed(intensity);

            // A ranged Start picks a random offset inside the range; otherwise its minimum is the
            // fixed start.
            var start = Rules.Start.IsRanged
                ? App.Rand.Time(Rules.Start)
                : Rules.Start.Min;

            _instance = Sim.ConcurrentSounds.Play(Rules, volume * _volumeFactor, speed,
                start, false, Rules.DynamicFilter?.Filter, CalculateFilterFactor(), Parameters.SourceShip);

            // The player can return null; then no handler is attached and false is returned.
            if (_instance != null)
            {
                // Whatever stops the sound, the effect drops the instance, stops updating and
                // reports completion.
                _instance.Stopped += (_, _) =>
                {
                    _instance = null;
                    UpdatingEnabled = false;
                    OnFinished();
                };
                UpdatingEnabled = true;
                return true;
            }

            return false;
        }
        
        public override void PlayContinuous(bool immediate)
        {
            if (Rules.RampUpTime <= Time.Zero)
                _volumeFactor = 1;
            
            _isEndingContinuous = false;
            _randomSpeedFactor = 1 + App.Rand.Single(-Rules.SpeedVariation, Rules.SpeedVariation);
            // Unlike PlayOneShot, the ramp factor scales intensity before speed and volume are
            // derived, and volume is not multiplied by it again. For example, intensity 0.8 with
            // factor 0.5 gives 0.4. There is also no Game, filter or zero-volume check here.
            float intensity = Parameters.Intensity * _volumeFactor;

            var speed = CalculateSpeed(intensity);
            var volume = CalculateVolume(intensity, true);
            var start = Rules.Start.IsRanged
                ? App.Rand.Time(Rules.Start)
                : Rules.Start.Min;

            var filterFactor = CalculateFilterFactor();
            _instance = Sim.ConcurrentSounds.Play(Rules, volume, speed,
                start, true, Rules.DynamicFilter?.Filter, filterFactor, Parameters.SourceShip);

            // Without an instance the effect finishes at once instead of staying active.
            if (_instance == null)
            {
                OnFinished();
            } 
            else
            {
                _instance.Stopped += (_, _) => 
                {
                    _instance = null;
                    UpdatingEnabled = false;
                    OnFinished(); 
                };
                UpdatingEnabled = true;
            }
        }

        public override void EndContinuous(bool immediate)
        {
            if (_instance == null)
                return;

            // On a graceful end, with StopFinishesLoop set and no concurrency limit (MaxConcurrent
            // <= 0), clearing Loop lets the current pass of the sound play out instead of cutting
            // it.
            if (!immediate && Rules.StopFinishesLoop && Rules.MaxConcurrent <= 0)
            {
                _instance.Loop = false;
            }
            else if (immediate || Rules.RampDownTime <= Time.Zero)
            {
                // Immediate ends, and ends with no ramp-down time, stop the sound at once.
                _instance.Stop();
            }
            else
            {
                // Otherwise Update fades the factor over RampDownTime and stops the instance when
                // it reaches 0.
                _isEndingContinuous = true;
            }
        }

        public void Stop()
        {
            _instance?.Stop();
        }

        public override string ToString()
        {
            // Describes the effect by the file name of the first sound, or null when that sound
            // has no path.
            return Rules.Sounds[0].CreateParams.FilePath?.Filename;
        }

        protected override void OnComponentDeactivated()
        {
            // Stops the sound when the component deactivates.
            Stop();
        }

        protected override void Update(SceneRoot root)
        {
            if (_instance == null)
                return;

            // The Stopped handler clears _instance, so holding a stopped instance here means that
            // rule was broken.
            if (_instance.IsStopped)
                throw new Exception($"Internal error: Sound instance is stopped. ({_instance.GetType()} {_instance.Sound.CreateParams.FilePath?.Filename})");

            // The ramp target is 1 while playing and 0 once a ramped continuous end was requested.
            var volume = _isEndingContinuous ? 0 : 1;
            
            // Ramp volume
            if (_volumeFactor < volume)
            {
                // Each step moves by DeltaTime / RampUpTime, so a full 0 to 1 ramp takes
                // RampUpTime. For example, a 0.5 s ramp with 0.1 s frames reaches full volume in
                // five updates.
                if (Rules.RampUpTime > Time.Zero)
                    _volumeFactor = Mathx.MoveToward(_volumeFactor, volume, root.Clock.DeltaTime / Rules.RampUpTime);
                else
                    _volumeFactor = volume;
            }
            else if (_volumeFactor > volume)
            {
                if (Rules.RampDownTime > Time.Zero)
                    _volumeFactor = Mathx.MoveToward(_volumeFactor, volume, root.Clock.DeltaTime / Rules.RampDownTime);
                else
                    _volumeFactor = volume;
            }
            
            // Re-apply speed and volume
            var intensity = Parameters.Intensity;

            // With RampAffectsSpeedIntensity, the ramp also lowers the intensity used for speed,
            // so speed slides along with volume.
            _instance!.Speed = CalculateSpeed(Rules.RampAffectsSpeedIntensity ? intensity * _volumeFactor : intensity);
            // Loop is passed as checkSight, so only looping sounds get the sight check here. The
            // InverseLerp term scales volume by where speed lies between 0 and 0.05; speed 0.025
            // halves the volume, and speed 0 silences it.
            _instance.Volume = CalculateVolume(intensity, _instance.Loop) * _volumeFactor
                                                                                  * Mathx.InverseLerp(0f, 0.05f, _instance.Speed);

            // Re-apply filter factor
            if (Rules.DynamicFilter?.Filter != null)
            {
                var factor = CalculateFilterFactor();
                // Instances exposing IHasFilterFactor take the raw factor; others receive
                // FilterParams built from it.
                if (_instance is SharedSoundEffect.IHasFilterFactor withFactor)
                    withFactor.FilterFactor = factor;
                else
                    _instance.Filter = Rules.DynamicFilter.Filter.ToFilterParams(factor);
            }

            if (_isEndingContinuous && _volumeFactor <= 0)
            {
                // The stop is queued through Sim.EnqueueNonDeterministic rather than called
                // directly inside Update.
                Sim.EnqueueNonDeterministic(() =>
                {
                    _instance.Stop();
                });
            }
        }

        /// <summary>
        /// Returns 0 early on a failed filter or a roof factor of 0. Otherwise it multiplies the
        /// roof, distance, zoom, intensity and configured volume factors and clamps the result to
        /// 0..1.
        /// </summary>
        private float CalculateVolume(float intensity, bool checkSight)
        {
            if (!Rules.Filter.ValidateMediaEffect(Parameters))
                return 0;
            
            float factor = 1;

            // Adjust to interior or exterior
            var exteriorVolume = Rules.DynamicVolume?.ExteriorVolume.GetValue(Parameters) ?? 1;
            // RoofOpacity blends from full volume toward ExteriorVolume; ExteriorVolume 0.2 at
            // opacity 0.5 gives 0.6.
            var roofFactor = Mathx.Lerp(factor, exteriorVolume, Parameters.RoofOpacity);
            if (roofFactor <= 0)
                return 0;

            // Adjust volume based on distance
            var dynamicDistanceFactor = GetViewScaledDistanceFactor(
                Rules.DynamicVolume?.DistanceLookupTable,
                Rules.DynamicVolume?.UseCustomShapeForDistance ?? false,
                checkSight && Rules.OnlyWhenInSight
            );
            
            // Adjust volume based on zoom, means that sounds only cutoff at a max zoom level.
            var zoomFactor = GetZoomFactor(Rules.DynamicVolume?.ZoomLookupTable);
            
            // Maps the absolute intensity into VolumeOverIntensity, so with the default 0..1 range
            // an intensity of -0.7 yields 0.7.
            var intensityFactor = Mathx.Lerp(Rules.VolumeOverIntensity, Mathx.Abs(intensity));

            return Mathx.Clamp01(roofFactor * dynamicDistanceFactor * zoomFactor * intensityFactor * Rules.Volume.GetValue(Parameters));
        }

        private float CalculateSpeed(float intensity)
        {
            // Speed is the base Speed times this intensity curve times the random factor. For
            // example, Speed 1, the default curve of 1 and a random factor of 1.05 give 1.05.
            var intensityFactor = Mathx.Lerp(Rules.SpeedOverIntensity, Mathx.Abs(intensity));
            return Rules.Speed * intensityFactor * _randomSpeedFactor;
        }

        private float CalculateFilterFactor()
        {
            // Without a dynamic filter, the factor is 0.
            if (Rules.DynamicFilter?.Filter == null)
                return 0;

            var dynamicDistanceFactor = GetViewScaledDistanceFactor(
                Rules.DynamicFilter.DistanceLookupTable,
                Rules.DynamicFilter.UseCustomShapeForDistance,
                false
            );
            
            var zoomFactor = GetZoomFactor(Rules.DynamicFilter.ZoomLookupTable);

            // The filter strengthens as distance and zoom factors drop. Distance 0.6 and zoom 0.5
            // give 1 - 0.3 = 0.7.
            return 1 - Mathx.Clamp01(dynamicDistanceFactor * zoomFactor);
        }
    }

    /// <summary>
    /// Serialized audio effect configuration, registered under the type name Audio.
    /// </summary>
    [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Audio")]
    internal class AudioEffectRules : MediaEffectRules
    {
        /// <summary>
        /// Filled by the constructor from RandomSounds or Sound, not by the reflective read.
        /// </summary>
        public Sound[] Sounds;

        [Serialize(Optional = true)] public BuffableFloat Volume = 1;
        [Serialize(Optional = true)] public float SpeedVariation = 0;
        [Serialize(Optional = true)] public float Speed = 1;
        [Serialize(Optional = true)] public Range<float> VolumeOverIntensity = new(0, 1);
        /// <summary>
        /// The single value 1 keeps speed independent of intensity.
        /// </summary>
        [Serialize(Optional = true)] public Range<float> SpeedOverIntensity = 1;
        [Serialize(Optional = true)] public float MaxConcurrentVolume = 1;
        [Serialize(Optional = true)] public bool AllowStacking = true;

        [Serialize(Optional = true)] public bool OnlyWhenInSight = true;
        
        [Serialize(Optional = true)] public Range<Time> Start;
        [Serialize(Optional = true)] public Time RampUpTime;
        [Serialize(Optional = true)] public Time RampDownTime;
        [Serialize(Optional = true)] public bool RampAffectsSpeedIntensity;
        
        /// <summary>
        /// These stay null when absent from the data, and every use in AudioEffect goes through ?.
        /// or a null check.
        /// </summary>
        [Serialize(Optional = true)] public readonly DynamicVolumeRules? DynamicVolume;
        [Serialize(Optional = true)] public readonly DynamicFilterRules? DynamicFilter;
        [Serialize(Optional = true, ReadContentOnly = true)] public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.All);

        [Serialize(Optional = true)] public bool StopFinishesLoop = false;
        /// <summary>
        /// EndContinuous only lets a loop finish naturally when this is 0 or less.
        /// </summary>
        [Serialize(Optional = true)] public int MaxConcurrent = 0;
        [Serialize(Optional = true)] public ConcurrencyMode ConcurrencyMode;
        [Serialize(Optional = true)] public Time? ConcurrencyDuration;

        [GenericConstructor]
        protected AudioEffectRules(GenericSerialReader reader)
        {
            // RandomSounds wins when present; otherwise the single Sound is wrapped in a
            // one-element array.
            if (reader.HasValueAt("RandomSounds"))
            {
                Sounds = reader.ReadFromPath<Sound[]>("RandomSounds");
            }
            else
            {
                Sounds = new[] { reader.ReadFromPath<Sound>("Sound") };
            }

            // Runs after Sounds is set, filling the attributed fields from the same reader.
            reader.ReflectiveRead(this);
        }

        public override MediaEffect CreateEffect(MultiMediaEffectNode node, MediaEffectParams parameters)
        {
            // Every call creates a new effect bound to the given node that shares this rules
            // object.
            return new AudioEffect(this, parameters) { Node = node };
        }
    }

    [ReflectiveSerialization(Explicit = true)]
    internal class DynamicVolumeRules
    {
        [Serialize(Optional = true)] public bool UseCustomShapeForDistance = false;
        [Serialize(Optional = true)] public bool PlayAtZeroVolume = false; // Prevent logic that skips sounds at 0 volume

        [Serialize(Optional = true)] public float MaxDistance = float.MaxValue;
        [Serialize(Optional = true)] public float MinDistance = float.MaxValue;
        [Serialize(Optional = true)] public float DistanceFalloff = 1;
        /// <summary>
        /// Built by the constructor from MinDistance, MaxDistance and DistanceFalloff rather than
        /// read from data.
        /// </summary>
        public readonly FloatLookupTable DistanceLookupTable;
        
        [Serialize(Optional = true)] public float MaxZoom = float.MaxValue;
        [Serialize(Optional = true)] public float MinZoom = float.MaxValue;
        [Serialize(Optional = true)] public float ZoomFalloff = 2;
        public readonly FloatLookupTable ZoomLookupTable;

        [Serialize(Optional = true)] public BuffableFloat ExteriorVolume = 1;

        [GenericConstructor]
        protected DynamicVolumeRules(GenericSerialReader reader, ProgressTracker pt)
        {
            reader.ReflectiveRead(this, progress: pt);

            // Built after ReflectiveRead so the loaded limits and falloffs are used. Each table
            // samples (1 - t)^falloff at 100 points, so t 0.25 gives 0.75 with falloff 1 and
            // 0.5625 with falloff 2.
            DistanceLookupTable = new FloatLookupTable(minIn: MinDistance, maxIn: MaxDistance, tableLength: 100, t => Mathx.Pow(1f - t, DistanceFalloff));
            ZoomLookupTable = new FloatLookupTable(minIn: MinZoom, maxIn: MaxZoom, tableLength: 100, t => Mathx.Pow(1f - t, ZoomFalloff));
        }
    }

    [ReflectiveSerialization(Explicit = true)]
    internal class DynamicFilterRules
    {
        [Serialize(Optional = true)] public bool UseCustomShapeForDistance = false;
        /// <summary>
        /// When null, CalculateFilterFactor returns 0 and Update does not touch the filter.
        /// </summary>
        [Serialize(Optional = true)] public DynamicFilterParams? Filter;

        [Serialize(Optional = true)] public float MaxDistance = float.MaxValue;
        [Serialize(Optional = true)] public float MinDistance = float.MaxValue;
        [Serialize(Optional = true)] public float DistanceFalloff = 1;
        public readonly FloatLookupTable DistanceLookupTable;
        
        [Serialize(Optional = true)] public float MaxZoom = float.MaxValue;
        [Serialize(Optional = true)] public float MinZoom = float.MaxValue;
        [Serialize(Optional = true)] public float ZoomFalloff = 2;
        public readonly FloatLookupTable ZoomLookupTable;

        [GenericConstructor]
        protected DynamicFilterRules(GenericSerialReader reader, ProgressTracker pt)
        {
            reader.ReflectiveRead(this, progress: pt);

            // As in DynamicVolumeRules, the tables are built from the values just read.
            DistanceLookupTable = new FloatLookupTable(minIn: MinDistance, maxIn: MaxDistance, tableLength: 100, t => Mathx.Pow(1f - t, DistanceFalloff));
            ZoomLookupTable = new FloatLookupTable(minIn: MinZoom, maxIn: MaxZoom, tableLength: 100, t => Mathx.Pow(1f - t, ZoomFalloff));
        }
    }

    [ReflectiveSerialization(Explicit = true)]
    internal class DynamicFilterParams
    {
        [Serialize] public FilterType FilterType;
        [Serialize] public int FromFrequency;
        [Serialize] public int ToFrequency;
        [Serialize(Optional = true)] public float FrequencyFactorExponent;
        [Serialize(Optional = true)] public float QFactor;

        /// <summary>
        /// Frequency moves from FromFrequency toward ToFrequency by factor^FrequencyFactorExponent,
        /// truncated to int. For example, 200 to 2000 with factor 0.5 and exponent 2 gives 200 +
        /// 450 = 650. QFactor scales linearly with factor.
        /// </summary>
        public FilterParams ToFilterParams(float factor) => new FilterParams()
        {
            FilterType = FilterType,
            Frequency = FromFrequency + (int)((ToFrequency - FromFrequency) * Mathx.Pow(factor, FrequencyFactorExponent)),
            QFactor = QFactor * factor,
        };
    }
}
