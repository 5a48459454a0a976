/*
 * Lets several callers share one playing sound. One actual SoundInstance plays, and each caller
 * gets a pooled virtual instance whose volume and filter factor feed into it. The actual volume is
 * the sum of the virtual volumes, capped at the maximum concurrent volume, and the filter uses the
 * smallest factor among them. Stopping a virtual instance removes it and recomputes both values,
 * and removing the last one stops the actual sound. When the actual sound stops, each virtual
 * instance is stopped with it.
 */
using System;
using System.Collections.Generic;
using Halfling;
using Halfling.Timing;
using Halfling.Pooling;
using Halfling.Audio;
using Halfling.Logging;

namespace Garvetix.Simulation.MediaEffects
{
	/// <summary>
	/// Used internally by the media effect system.
	/// </summary>
	internal class SharedSoundEffect
	{
		public interface IHasFilterFactor
		{
			float FilterFactor { set; get; }
		}

		/// <summary>
		/// Caller-facing handle. It reports the shared sound's state and refuses pausing, looping,
		/// seeking and filter changes, and it ignores speed.
		/// </summary>
		private class VirtualSoundInstance : BaseSoundInstance, IHasFilterFactor
		{
			private SharedSoundEffect? _sse;
			private float _volume;
			private float _filterFactor;

			public override Sound Sound => _sse!._actualInstance.Sound;

			public override AudioGroup AudioGroup => _sse!._actualInstance.AudioGroup;

			/// <summary>
			/// A virtual instance counts as stopped once StopImpl has cleared its link to the
			/// shared effect.
			/// </summary>
			public override bool IsStopped => _sse == null;

			public override bool Paused
			{
				get => false;
				set => throw new InvalidOperationException("Cannot pause a shared sound effect.");
			}

			public override bool Loop
			{
				get => _sse!._actualInstance.Loop;
				set => throw new InvalidOperationException("Cannot modify the looping of a shared sound effect.");
			}
			
			public override float Volume
			{
				get => _volume;
				set
				{
					if (value < 0f || value > 1f ) throw new ArgumentOutOfRangeException(nameof(value));
					// NaN fails both comparisons above and passes the range check, so it is caught
					// separately here.
					if (float.IsNaN(value)) throw new ArgumentOutOfRangeException(nameof(value), "Is NaN.");
					
					if (!value.Equals(_volume))
					{
						_volume = value;
						// Only a real change triggers the recount of the shared volume, which runs
						// under a lock on the shared effect.
						lock (_sse!) _sse.UpdateVolume();
					}
				}
			}

			public override float Speed
			{
				get => _sse!._actualInstance.Speed;
				set
				{
					// Ignore speed modification.
				}
			}
			
			public override Time Position
			{
				get => _sse!._actualInstance.Position;
				set => throw new InvalidOperationException("Cannot change the position of a shared sound effect.");
			}

			public override FilterParams? Filter
			{
				get => _sse!._actualInstance.Filter;
				set
				{
					// Setting the filter is accepted only when it matches the current shared
					// filter. Any other value throws.
					if (!value.Equals(Filter))
					{
						throw new InvalidOperationException("Cannot change the filter of a shared sound effect.");
					}
				}
			}

			public float FilterFactor
			{
				get => _filterFactor;
				set
				{
					if (value < 0f || value > 1f ) throw new ArgumentOutOfRangeException(nameof(value));
					if (float.IsNaN(value)) throw new ArgumentOutOfRangeException(nameof(value), "Is NaN.");
					
					if (!value.Equals(_filterFactor))
					{
						_filterFactor = value;
						// A change here makes the shared filter recompute from the lowest factor
						// among all instances.
						lock (_sse!) _sse.UpdateFilter();
					}
				}
			}

			static VirtualSoundInstance()
			{
				ObjectPool<VirtualSoundInstance>.Allocator = () => new VirtualSoundInstance();
			}

			public static VirtualSoundInstance Alloc() => ObjectPool<VirtualSoundInstance>.Alloc();

			private VirtualSoundInstance() { }

			/// <summary>
			/// Binds a pooled instance to a shared effect and subscribes to its actual sound
			/// stopping. The caller must still add it to the effect's list.
			/// </summary>
			public void Init(SharedSoundEffect sse, float volume, float speed, float filterFactor)
			{
				if (sse == null) throw new ArgumentNullException(nameof(sse));
				if (float.IsNaN(volume)) throw new ArgumentOutOfRangeException(nameof(volume), "Is NaN.");
				
				_sse = sse;
				_volume = volume;
				_filterFactor = filterFactor;
				_sse._actualInstance.Stopped += OnActualInstanceStopped;
			}

			protected override void StopImpl()
			{
				if (_sse == null) return;
				lock (_sse)
				{
					// Unsubscribes before anything else so the handler does not run again for this
					// instance.
					_sse._actualInstance.Stopped -= OnActualInstanceStopped;
					_sse._virtualInstances.Remove(this);
					if (_sse._virtualInstances.Count == 0)
					{
						// The last listener leaving stops the real sound. Otherwise, the remaining
						// instances set the volume and filter again.
						_sse._actualInstance.Stop();
					}
					else if (!_sse._actualInstance.IsStopped)
					{
						_sse.UpdateVolume();
						_sse.UpdateFilter();
					}
				}
				_sse = null;
			}
			
			protected override void ReleaseToManagerImpl() => ObjectPool<VirtualSoundInstance>.Recycle(this);
			
			private void OnActualInstanceStopped(object? sender, EventArgs e) => Stop();
		}

		private readonly SoundInstance _actualInstance;
		private readonly List<VirtualSoundInstance> _virtualInstances = new List<VirtualSoundInstance>();
		private readonly float _maxConcurrentVolume;
		private readonly DynamicFilterParams? _baseFilter;
		
		public event EventHandler<EventArgs>? Stopped
		{
			add => _actualInstance.Stopped += value;
			remove => _actualInstance.Stopped -= value;
		}
		public float TotalVolume { get; private set; }

		/// <summary>
		/// Starts the real sound at the requested volume capped by maxConcurrentVolume, with the
		/// base filter at the given factor. It returns the first virtual instance through the out
		/// parameter.
		/// </summary>
		public SharedSoundEffect(Sound sound, AudioGroup audioGroup, float volume, float speed, Time start, bool loop,
			float maxConcurrentVolume, DynamicFilterParams? filter, float filterFactor,
			out SoundInstance virtualInstance)
		{
			_maxConcurrentVolume = maxConcurrentVolume;
			_baseFilter = filter;
			_actualInstance = App.Audio!.Play(sound, audioGroup, Mathx.Min(volume, _maxConcurrentVolume), speed, start,
				loop, filter?.ToFilterParams(filterFactor));
			virtualInstance = VirtualSoundInstance.Alloc();
			var vsi = (VirtualSoundInstance)virtualInstance;
			vsi.Init(this, volume, speed, filterFactor);
			_virtualInstances.Add(vsi);
		}
		
		public SoundInstance AddVirtualInstance(float volume, float speed, float filterFactor)
		{
			var vsi = VirtualSoundInstance.Alloc();
			vsi.Init(this, volume, speed, filterFactor);
			_virtualInstances.Add(vsi);
			// Adding an instance can only raise the sum or lower the minimum factor, so both are
			// pushed again at once.
			UpdateVolume();
			UpdateFilter();
			return vsi;
		}

		private void UpdateVolume()
		{
			float volume = 0;
			for (int i = 0; i < _virtualInstances.Count; i++)
			{
				volume += _virtualInstances[i].Volume;
			}
			// TotalVolume keeps the uncapped sum. With volumes 0.6 and 0.7 and a cap of 1,
			// TotalVolume is 1.3 while the sound plays at 1.
			TotalVolume = volume;
			volume = Mathx.Min(volume, _maxConcurrentVolume);
			try {
				_actualInstance.Volume = volume;
			} catch {
				Logger.Log($"Failed setting volume to: {volume}");
				throw;
			}
		}

		private void UpdateFilter()
		{
			if (_baseFilter == null) return;
			
			// Starts from 1 and keeps the minimum, so factors 0.4 and 0.8 give 0.4. With no
			// instances, the factor stays 1.
			float filterFactor = 1;
			for (int i = 0; i < _virtualInstances.Count; i++)
			{
				var vsi = _virtualInstances[i];
				filterFactor = Mathx.Min(filterFactor, vsi.FilterFactor);
			}
			try
			{
				_actualInstance.Filter = _baseFilter!.ToFilterParams(filterFactor);
			}
			catch
			{
				Logger.Log($"Failed setting filter factor to: {filterFactor}");
				throw;
			}
		}
	}
}
