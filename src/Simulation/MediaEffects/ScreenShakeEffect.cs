using System;
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using IScreenShaker = Garvetix.Simulation.Cameras.IScreenShaker;

namespace Garvetix.Simulation.MediaEffects
{
	/// <summary>
	/// Represents a media effect that shakes the screen.
	/// </summary>
	/// <seealso cref="Garvetix.Simulation.MediaEffects.MediaEffect" />
	internal class ScreenShakeEffect : MediaEffect, IScreenShaker
	{
		public ScreenShakeEffectRules Rules { get; }
		
		private float _shakeAmount;
		float IScreenShaker.ScreenShakeAmount => _shakeAmount;
		
		/// <summary>
		/// Null means idle; Time.MaxValue marks continuous play; any other value is the start time
		/// of a fading shake.
		/// </summary>
		private Time? _shakingSince;

		/// <summary>
		/// Initializes a new instance of the <see cref="ScreenShakeEffect"/> class.
		/// </summary>
		/// <param name="rules">The media effect rules.</param>
		/// <param name="parameters">The parameters for media effect.</param>
		/// <exception cref="System.ArgumentNullException">rules</exception>
		public ScreenShakeEffect(ScreenShakeEffectRules rules, MediaEffectParams parameters) :
			base(parameters)
		{
			Rules = rules ?? throw new ArgumentNullException(nameof(rules));
			// Updating stays off until a play call turns it on, so an idle shaker costs nothing
			// per tick.
			UpdateBucket = 12;
			UpdatingEnabled = false;
		}

		/// <summary>
		/// Implementation of the play one-shot functionality.
		/// </summary>
		/// <param name="suppressDelay">
		/// Whether the <see cref="MediaEffectParams.Delay">delay</see> should be suppressed.
		/// </param>
		/// <returns>
		/// Whether the media effect started playing (if it was allowed to).
		/// </returns>
		public override bool PlayOneShot(bool suppressDelay = false)
		{
			if (!Rules.Filter.ValidateMediaEffect(Parameters)) return false;

			// Delay is applied by moving the start time forward; until then Update keeps the
			// amount at zero.
			_shakingSince = RootNode!.Clock.Time + (suppressDelay ? 0 : Rules.Delay.GetValue(Parameters));
			
			Sim!.Camera!.ScreenShakeController!.AddScreenShaker(this);
			
			UpdatingEnabled = true;

			return true;
		}

		/// <summary>
		/// Implementation of the play continuous functionality.
		/// </summary>
		/// <param name="immediate">
		/// Whether any fade-in time should be suppressed.
		/// </param>
		public override void PlayContinuous(bool immediate)
		{
			// Time.MaxValue keeps the end time unreachable and holds the duration factor at 1.
			_shakingSince = Time.MaxValue;
			
			Sim!.Camera!.ScreenShakeController!.AddScreenShaker(this);
			
			UpdatingEnabled = true;
		}

		/// <summary>
		/// Implementation of the end continuous functionality.
		/// </summary>
		/// <param name="immediate">
		/// Whether any fade-out time should be suppressed.
		/// </param>
		public override void EndContinuous(bool immediate) =>
			_shakingSince = immediate ? Time.MinValue : RootNode!.Clock.Time;

		/// <summary>
		/// Called each simulation tick to update the component's
		/// existence (i.e. animations, movement, other time-dependant logic).
		/// </summary>
		/// <param name="root"><see cref="Halfling.Scene2D.SceneRoot" />.</param>
		/// <remarks>
		/// For nodes: this does not automatically recurse to child nodes. Hence, never execute this method manually.
		/// </remarks>
		protected override void Update(SceneRoot root)
		{
			if (!_shakingSince.HasValue) return;
			
			Time end = _shakingSince.Value + Rules.Duration.GetValue(Parameters);
			if (root.Clock.Time >= end)
			{
				_shakeAmount = 0;
				_shakingSince = default;

				Sim!.Camera!.ScreenShakeController!.RemoveScreenShaker(this);
				
				UpdatingEnabled = false;
				
				OnFinished();

				return;
			}
			
			// A shake that fails the filter stays registered with zero amount instead of ending.
			if (!Rules.Filter.ValidateMediaEffect(Parameters))
			{
				_shakeAmount = 0;
				
				return;
			}

			if (_shakingSince != Time.MaxValue && root.Clock.Time < _shakingSince.Value)
			{
				_shakeAmount = 0;
				
				return;
			}

			float distanceFactor = GetViewScaledDistanceFactor(Rules.DistanceLookupTable);

			float durationFactor;
			if (_shakingSince == Time.MaxValue)
			{
				durationFactor = 1;
			}
			else
			{
				// Goes from 1 at the start to 0 at the end; with falloff 2, the halfway point
				// gives 0.5² = 0.25.
				float durationU = Mathx.InverseLerp((float)end, (float)_shakingSince.Value, (float)root.Clock.Time);

				durationFactor = Mathx.Pow(durationU, Rules.DurationFalloff.GetValue(Parameters));
			}

			_shakeAmount = distanceFactor * durationFactor * Parameters.Intensity *
				Rules.ShakeAmount.GetValue(Parameters);
		}
	}

	/// <summary>
	/// Represents a media effect that shakes the screen.
	/// </summary>
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "ScreenShake")]
	internal class ScreenShakeEffectRules : MediaEffectRules
	{
		#region Rules
		[Serialize(Optional = true, ReadContentOnly = true)] public readonly EffectFilter Filter = new(EffectFilter.Defaults.All);
		
		[Serialize(Optional = true)] public BuffableFloat ShakeAmount = 1;
		[Serialize(Optional = true)] public BuffableTime Duration = 1;
		[Serialize(Optional = true)] public BuffableFloat DurationFalloff = 1;
		
		[Serialize(Optional = true)] public float MaxDistance = float.MaxValue;
		/// <summary>
		/// Both distance bounds default to float.MaxValue, which leaves the lookup table with an
		/// empty range unless data sets them.
		/// </summary>
		[Serialize(Optional = true)] public float MinDistance = float.MaxValue;
		[Serialize(Optional = true)] public float DistanceFalloff = 1;
		public readonly FloatLookupTable DistanceLookupTable;

		#endregion

		[GenericConstructor]
		private ScreenShakeEffectRules(GenericSerialReader reader, ProgressTracker pt)
		{
			reader.ReflectiveRead(this, false, pt);
			
			// Built once after reading, so later changes to the distance fields do not reach the
			// table; for example falloff 1 gives 1 at MinDistance and 0 at MaxDistance.
			DistanceLookupTable = new FloatLookupTable(MinDistance, MaxDistance, 100,
				t => Mathx.Pow(1 - t, DistanceFalloff));
		}

		public override MediaEffect CreateEffect(MultiMediaEffectNode node, MediaEffectParams parameters)
		{
			var result = new ScreenShakeEffect(this, parameters);
			result.Node = node;
			return result;
		}

	}
}
