using System;
using System.Collections.Generic;
using Halfling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Float = Halfling.Random.WeightedObject<Garvetix.Simulation.MediaEffects.MediaEffect[], float>;

namespace Garvetix.Simulation.MediaEffects
{
	/// <summary>
	/// Represents a media effect that plays one of a number of possible media effects chosen at random.
	/// </summary>
	/// <seealso cref="Garvetix.Simulation.MediaEffects.MediaEffect" />
	/// <seealso cref="System.IDisposable" />
	internal class RandomMediaEffect : MediaEffect, IDisposable
	{
		public RandomMediaEffectRules Rules { get; }
		/// <summary>
		/// Each entry is the complete array of effects for one option, weighted by its
		/// RandomWeight; one pick plays the whole array.
		/// </summary>
		private readonly FloatRouletteWheel<MediaEffect[]> _effectSets = new FloatRouletteWheel<MediaEffect[]>();
		/// <summary>
		/// Holds the effects started by the last play; this class raises Finished only when the
		/// list drains to empty.
		/// </summary>
		private readonly List<MediaEffect> _playingEffects = new();

		/// <summary>
		/// Initializes a new instance of the <see cref="RandomMediaEffect"/> class.
		/// </summary>
		/// <param name="rules">The media effect rules.</param>
		/// <param name="node">The media effect node.</param>
		/// <param name="parameters">The parameters for media effect.</param>
		/// <exception cref="System.ArgumentNullException">rules</exception>
		public RandomMediaEffect(RandomMediaEffectRules rules, MultiMediaEffectNode node, MediaEffectParams parameters) :
			base(parameters)
		{
			Rules = rules ?? throw new ArgumentNullException(nameof(rules));

			// Every effect of every option is created up front, so options that are never picked
			// still exist and must be disposed.
			foreach (var mediaEffects in rules.RandomOptions)
			{
				var effects = new MediaEffect[mediaEffects.MediaEffects.Effects.Length];
				for (int i = 0; i < effects.Length; i++)
				{
					var effect = mediaEffects.MediaEffects.Effects[i].CreateEffect(node, parameters);
					// All effects share one handler, which removes the sender from the playing
					// list.
					effect.Finished += OnEffectFinished;
					effects[i] = effect;
				}
				_effectSets.Add(effects, mediaEffects.RandomWeight);
			}
		}

		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		public void Dispose()
		{
			// Disposes effects from every option, not only the ones that were played.
			foreach (Float effectSet in _effectSets)
			{
				foreach (var effect in effectSet.Object)
				{
					(effect as IDisposable)?.Dispose();
				}
			}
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
			// A true result means the play has been deferred by the delay and will come back
			// through here later, so nothing is picked yet.
			if (ConfigureOneShotDelay(Rules.Delay.GetValue(Parameters), suppressDelay)) return true;

			var effectSet = PickEffectSet();
			foreach (var effect in effectSet)
			{
				// Only effects that actually start are tracked; if none start, this returns false
				// and Finished is never raised for this play.
				if (effect.PlayOneShot(suppressDelay))
				{
					_playingEffects.Add(effect);
				}
			}

			return _playingEffects.Count > 0;
		}

		/// <summary>
		/// Implementation of the play continuous functionality.
		/// </summary>
		/// <param name="immediate">
		/// Whether any fade-in time should be suppressed.
		/// </param>
		public override void PlayContinuous(bool immediate)
		{
			var effectSet = PickEffectSet();

			// Tracked before starting, so an effect that finishes during PlayContinuous is still
			// found and removed.
			_playingEffects.AddRange(effectSet);

			foreach (var effect in effectSet)
			{
				effect.PlayContinuous(immediate);
			}
		}

		/// <summary>
		/// Implementation of the end continuous functionality.
		/// </summary>
		/// <param name="immediate">
		/// Whether any fade-out time should be suppressed.
		/// </param>
		public override void EndContinuous(bool immediate)
		{
			// Ending an effect may raise Finished synchronously and shrink the list, so the index
			// is moved back by however many entries were removed.
			for (int i = 0; i < _playingEffects.Count; i++)
			{
				int oldCount = _playingEffects.Count;

				_playingEffects[i].EndContinuous(immediate);

				int newCount = _playingEffects.Count;

				i -= oldCount - newCount;
			}
		}

		private MediaEffect[] PickEffectSet()
		{
			// The pick uses the simulation generator but restores its state afterwards, so the
			// outcome is repeatable without shifting later simulation draws.
			if (Rules.Deterministic)
			{
				Sim.Rand.GetState(out ulong s0, out ulong s1);
				
				var pickedEffectSet = _effectSets.PickRandom(Sim.Rand).Object;
				
				Sim.Rand.SetState(s0, s1);
				
				return pickedEffectSet;
			}
			
			// Non-deterministic picks use the app generator and leave simulation random state
			// untouched.
			return _effectSets.PickRandom(App.Rand).Object;
		}

		private void OnEffectFinished(object? sender, EventArgs e)
		{
			var mediaEffect = (MediaEffect)sender!;
			_playingEffects.Remove(mediaEffect);
			// Finished is raised once the last tracked effect ends.
			if (_playingEffects.Count == 0)
			{
				OnFinished();
			}
		}
	}

	/// <summary>
	/// Represents a media effect that plays one of a number of possible media effects chosen at random.
	/// </summary>
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Random")]
	internal class RandomMediaEffectRules : MediaEffectRules
	{
		#region Rules
		[ReflectiveSerialization(Explicit = true)]
		public class EffectSet
		{
			[Serialize] public MultiMediaEffectRules MediaEffects;
			[Serialize(Optional = true)] public float RandomWeight = 1;
		}

		[Serialize]
		public EffectSet[] RandomOptions;
		[Serialize(Optional = true)]
		public bool Deterministic;

		#endregion

		public override MediaEffect CreateEffect(MultiMediaEffectNode node, MediaEffectParams parameters)
		{
			var result = new RandomMediaEffect(this, node, parameters);
			result.Node = node;
			return result;
		}
	}
}
