// Stands in for the missing Halfling engine: the audio manager and audio groups (nothing is heard; instances keep their state and advance in time).
using Halfling.Timing;

namespace Halfling.Audio;

/// <summary>
/// Plays sounds without an audio device: each instance keeps its volume, speed, filter and
/// position, advances with the frames (<see cref="Update"/>), stops at its end unless it loops,
/// and a streaming sound reads its stream as fast as it would be heard.
/// </summary>
public class AudioManager
{
	readonly List<PlayingSoundInstance> _playing = new();
	readonly List<AudioGroup> _groups = new();
	readonly System.Random _random = new();

	public AudioManager()
	{
		Sounds = new SoundCollection(this);
	}

	/// <summary>Creates the sounds that stream from the game's own streams.</summary>
	public SoundCollection Sounds { get; }

	/// <summary>The instances playing now (not stopped).</summary>
	public IReadOnlyList<SoundInstance> Playing
	{
		get
		{
			lock (_playing)
				return _playing.ToArray();
		}
	}

	public IReadOnlyList<AudioGroup> Groups
	{
		get
		{
			lock (_groups)
				return _groups.ToArray();
		}
	}

	public AudioGroup CreateAudioGroup(string name, AudioGroup? parent = null)
	{
		var group = new AudioGroup(this, name, parent);
		lock (_groups)
			_groups.Add(group);
		return group;
	}

	/// <summary>Plays the sound; null when there is no sound.</summary>
	public SoundInstance? Play(Sound? sound, AudioGroup? group = null, float volume = 1f, float speed = 1f,
		Time start = default, bool loop = false, FilterParams? filter = null)
	{
		if (sound == null)
			return null;
		if (sound.IsDisposed)
			throw new ObjectDisposedException(nameof(Sound));
		var instance = new PlayingSoundInstance(this, sound, group, volume, speed, start, loop || sound.CreateParams.Loop, filter);
		lock (_playing)
			_playing.Add(instance);
		return instance;
	}

	/// <summary>Plays one of the effect's sounds at a volume and speed picked in its ranges; null when there is no effect.</summary>
	public SoundInstance? Play(ISoundEffect? effect, AudioGroup? group = null, bool loop = false)
	{
		if (effect?.Sounds == null || effect.Sounds.Length == 0)
			return null;
		float pick;
		Sound sound;
		lock (_random)
		{
			sound = effect.Sounds[_random.Next(effect.Sounds.Length)];
			pick = (float)_random.NextDouble();
		}
		float volume = effect.VolumeRange.Min + (effect.VolumeRange.Max - effect.VolumeRange.Min) * pick;
		float speed;
		lock (_random)
			pick = (float)_random.NextDouble();
		speed = effect.SpeedRange.Min + (effect.SpeedRange.Max - effect.SpeedRange.Min) * pick;
		return Play(sound, group, volume, speed, default, loop);
	}

	/// <summary>Advances every playing instance by the frame's time.</summary>
	public void Update(float elapsedSeconds)
	{
		PlayingSoundInstance[] playing;
		lock (_playing)
			playing = _playing.ToArray();
		foreach (var instance in playing)
		{
			if (!instance.IsStopped && !instance.Paused && !(instance.AudioGroup?.IsPaused ?? false))
				Advance(instance, elapsedSeconds * instance.Speed * (instance.AudioGroup?.EffectiveSpeed ?? 1f));
		}
	}

	/// <summary>Moves an instance on by the given seconds of its sound, pulling its stream if it streams.</summary>
	protected virtual void Advance(PlayingSoundInstance instance, float seconds) => instance.Advance(seconds, pullStream: true);

	internal void OnStopped(PlayingSoundInstance instance)
	{
		lock (_playing)
			_playing.Remove(instance);
	}

	internal void OnGroupDisposed(AudioGroup group)
	{
		lock (_groups)
			_groups.Remove(group);
		foreach (var instance in Playing)
		{
			if (instance.AudioGroup != null && instance.AudioGroup.IsWithin(group))
				instance.Stop();
		}
	}
}

/// <summary>
/// The audio manager used without audio (--no-audio): sounds are silent and take no time, so a
/// sound that does not loop stops at the next frame, and streams are not read.
/// </summary>
public class NullAudioManager : AudioManager
{
	protected override void Advance(PlayingSoundInstance instance, float seconds)
	{
		if (!instance.Loop)
			instance.Stop();
	}
}

/// <summary>The sounds the manager made from the game's streams.</summary>
public sealed class SoundCollection
{
	readonly AudioManager _manager;
	readonly List<Sound> _created = new();

	internal SoundCollection(AudioManager manager)
	{
		_manager = manager;
	}

	public AudioManager Manager => _manager;

	/// <summary>The sounds created and not disposed.</summary>
	public IReadOnlyList<Sound> Created
	{
		get
		{
			lock (_created)
			{
				_created.RemoveAll(s => s.IsDisposed);
				return _created.ToArray();
			}
		}
	}

	/// <summary>A sound that plays from the stream as it is read.</summary>
	public Sound Create(SoundStream stream, bool loop, StreamingMode streamingMode, StreamingSoundConfig config)
	{
		var sound = new Sound(new SoundCreateParams(null, stream, loop, streamingMode, config));
		lock (_created)
			_created.Add(sound);
		return sound;
	}
}

/// <summary>A group of sounds whose volume, speed and pause apply to every sound played in it and in its subgroups.</summary>
public class AudioGroup : IDisposable
{
	readonly AudioManager _manager;
	float _volume = 1f;
	float _speed = 1f;

	internal AudioGroup(AudioManager manager, string name, AudioGroup? parent)
	{
		_manager = manager;
		Name = name ?? throw new ArgumentNullException(nameof(name));
		Parent = parent;
	}

	public string Name { get; }
	public AudioGroup? Parent { get; }
	public bool IsDisposed { get; private set; }

	public float Volume
	{
		get => _volume;
		set
		{
			if (float.IsNaN(value) || value < 0f)
				throw new ArgumentOutOfRangeException(nameof(value));
			_volume = value;
		}
	}

	public float Speed
	{
		get => _speed;
		set
		{
			if (float.IsNaN(value) || value < 0f)
				throw new ArgumentOutOfRangeException(nameof(value));
			_speed = value;
		}
	}

	/// <summary>True after PauseAll until ResumeAll.</summary>
	public bool Paused { get; private set; }

	/// <summary>Paused here or in a parent group.</summary>
	public bool IsPaused => Paused || (Parent?.IsPaused ?? false);

	/// <summary>The volume with the parents' volumes applied.</summary>
	public float EffectiveVolume => _volume * (Parent?.EffectiveVolume ?? 1f);

	/// <summary>The speed with the parents' speeds applied.</summary>
	public float EffectiveSpeed => _speed * (Parent?.EffectiveSpeed ?? 1f);

	public void PauseAll() => Paused = true;
	public void ResumeAll() => Paused = false;

	/// <summary>True when this group is the given one or lies under it.</summary>
	public bool IsWithin(AudioGroup group) => ReferenceEquals(this, group) || (Parent?.IsWithin(group) ?? false);

	/// <summary>Stops the sounds playing in the group and its subgroups, and removes it.</summary>
	public void Dispose()
	{
		if (IsDisposed)
			return;
		IsDisposed = true;
		_manager.OnGroupDisposed(this);
	}

	public override string ToString() => Parent == null ? Name : $"{Parent}/{Name}";
}
