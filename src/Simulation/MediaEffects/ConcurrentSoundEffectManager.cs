/*
 * Caps how many copies of a sound effect play at once, across the whole game or per ship depending
 * on the effect's concurrency mode. Play takes one of three paths. With MaxConcurrent at 0 there
 * is no cap. A looping sound that allows stacking uses shared looping instances. Any other sound
 * takes a counted slot. Looping instances sit in one list per key and leave it through their
 * Stopped event, which calls RemoveLoopingSharedSoundEffect. One-shot slots are counters per key,
 * each given back once per sound. Both dictionaries are only touched under locks.
 */
using Garvetix.Ships;
using Halfling;
using Halfling.Audio;
using Halfling.Timing;

namespace Garvetix.Simulation.MediaEffects;

internal class ConcurrentSoundEffectManager
{
    private readonly AudioGroup                                                                                  _audioGroup;
    /// <summary>
    /// Number of one-shot sounds holding a slot, per key; an entry that drops to 0 stays in the
    /// dictionary rather than being removed.
    /// </summary>
    private readonly Dictionary<(AudioEffectRules, Ship), int>                                             _oneShotEffects   = [];
    /// <summary>
    /// Live looping instances per key; a key is removed once its list empties.
    /// </summary>
    private readonly Dictionary<(AudioEffectRules, Ship), List<SharedSoundEffect>> _loopingEffects  = [];

    public ConcurrentSoundEffectManager(AudioGroup audioGroup)
    {
        ArgumentNullException.ThrowIfNull(audioGroup);
        _audioGroup = audioGroup;
    }

    /// <summary>
    /// Returns the sound that started, or for a full stacking loop the result of
    /// AddVirtualInstance, or null when a non-stacking sound's cap is full.
    /// </summary>
    public SoundInstance? Play(AudioEffectRules effect, float volume, float speed, Time start, bool loop, DynamicFilterParams filter, float filterFactor, Ship concurrencyParent)
    {
        (AudioEffectRules, Ship) Key()
        {
            // Global keys use a null ship, so every ship shares one cap; PerShip keys count each
            // ship apart. Any other mode throws.
            switch (effect.ConcurrencyMode)
            {
                case ConcurrencyMode.Global:
                    return (effect, null);
                case ConcurrencyMode.PerShip:
                    return (effect, concurrencyParent);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        // A MaxConcurrent of 0 means no cap, so the sound plays untracked.
        if (effect.MaxConcurrent == 0)
        {
            var sound = App.Rand.SelectElement(effect.Sounds);
            return App.Audio.Play(sound, _audioGroup, volume, speed, start, loop, filter?.ToFilterParams(filterFactor));
        }

        // Create a new looping instance if allowed, otherwise try incrementing a virtual sub-instance.
        if (loop && effect.AllowStacking)
        {
            var key = Key();
            List<SharedSoundEffect> effectList;
            // The outer lock guards finding or creating the list and taking the list's lock. The
            // list has its own lock so that different keys do not block each other while it is used.
            lock (_loopingEffects)
            {
                if (!_loopingEffects.TryGetValue(key, out effectList))
                {
                    _loopingEffects.Add(key, effectList = []);
                }

                // The list's lock is taken before the outer lock is released and freed in the
                // finally below; RemoveLoopingSharedSoundEffect takes the same two locks in the
                // same order.
                Monitor.Enter(effectList);
            }

            try
            {
                if (effectList.Count < effect.MaxConcurrent)
                {
                    var sse = new SharedSoundEffect(
                        App.Rand.SelectElement(effect.Sounds),
                        _audioGroup,
                        volume, speed, start, true,
                        effect.MaxConcurrentVolume,
                        filter, filterFactor, out var instance);
                    // The instance removes itself from its key's list when it stops, which frees a
                    // place for a new instance.
                    sse.Stopped += (_, _) => RemoveLoopingSharedSoundEffect(key, sse);
                    effectList.Add(sse);
                    return instance;
                }
                else
                {
                    // With the cap reached, the request joins the instance with the lowest
                    // TotalVolume: with totals of 0.8 and 0.5, it joins the 0.5 one.
                    var minVolume = float.MaxValue;
                    SharedSoundEffect? minSse = null;
                    for (var i = 0; i < effectList.Count; i++)
                    {
                        var sse = effectList[i];
                        var totalVolume = sse.TotalVolume;
                        if (totalVolume < minVolume)
                        {
                            minVolume = totalVolume;
                            minSse = sse;
                        }
                    }

                    return minSse!.AddVirtualInstance(volume, speed, filterFactor);
                }
            }
            finally
            {
                Monitor.Exit(effectList);
            }
        }
        else
        {
            var key = Key();
            int currentPlaying;
            lock (_oneShotEffects)
            {
                // A missing key reads as 0.
                _oneShotEffects.TryGetValue(key, out currentPlaying);
            }

            // Below the cap a slot is taken; at or above it nothing plays and null is returned.
            if (currentPlaying < effect.MaxConcurrent)
            {
                lock (_oneShotEffects)
                {
                    _oneShotEffects[key] = currentPlaying + 1;
                }

                var sound = App.Rand.SelectElement(effect.Sounds);
                var si = App.Audio.Play(sound, _audioGroup, volume, speed, start, loop, filter?.ToFilterParams(filterFactor));

                // Shared by both callbacks below, so the slot is given back only once, whichever
                // fires first. The ConcurrencyDuration position frees it before the sound ends,
                // and Stopped frees it otherwise.
                var decremented = false;
                if (effect.ConcurrencyDuration.HasValue)
                {
                    si.AddPositionCallback(effect.ConcurrencyDuration.Value, (_, _) =>
                    {
                        if (!decremented)
                        {
                            lock (_oneShotEffects)
                            {
                                _oneShotEffects[key]--;
                            }

                            decremented = true;
                        }
                    });
                }

                si.Stopped += (_, _) =>
                {
                    if (!decremented)
                    {
                        lock (_oneShotEffects)
                        {
                            _oneShotEffects[key]--;
                        }

                        decremented = true;
                    }
                };
                return si;
            }
            else
            {
                return null;
            }
        }
    }

    private void RemoveLoopingSharedSoundEffect((AudioEffectRules, Ship) key, SharedSoundEffect sse)
    {
        lock (_loopingEffects)
        {
            var effectList = _loopingEffects[key];
            lock (effectList)
            {
                effectList.Remove(sse);
                // Dropping the empty list lets the next Play for this key start a fresh one.
                if (effectList.Count == 0)
                {
                    _loopingEffects.Remove(key);
                }
            }
        }
    }
}
