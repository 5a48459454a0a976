// Stands in for the missing Halfling engine: sound instances (one playing of a sound) and their filter settings.
using Halfling.Timing;

namespace Halfling.Audio;

/// <summary>
/// One playing of a sound. Stopping raises Stopped once and releases the player's hold on the
/// instance; a caller that keeps the instance after it stops holds it with Retain and lets it go
/// with Release.
/// </summary>
public abstract class SoundInstance
{
	int _refCount = 1;
	TaskCompletionSource<bool> _stoppedTcs = new();
	List<(Time Position, EventHandler Callback)>? _positionCallbacks;

	public abstract Sound Sound { get; }
	public abstract AudioGroup AudioGroup { get; }
	public abstract bool IsStopped { get; }
	public abstract bool Paused { get; set; }
	public abstract bool Loop { get; set; }
	public abstract float Volume { get; set; }
	public abstract float Speed { get; set; }
	public abstract Time Position { get; set; }
	public abstract FilterParams? Filter { get; set; }

	public event EventHandler<EventArgs>? Stopped;

	/// <summary>Stops the instance (once); raises Stopped.</summary>
	public void Stop()
	{
		if (IsStopped)
			return;
		StopImpl();
		var stopped = Stopped;
		var tcs = _stoppedTcs;
		stopped?.Invoke(this, EventArgs.Empty);
		tcs.TrySetResult(true);
		Release();
	}

	/// <summary>Completes when the instance stops.</summary>
	public Task UntilStopped() => IsStopped ? Task.CompletedTask : _stoppedTcs.Task;

	/// <summary>Calls back once the instance has played for the given time (counting every pass of a loop).</summary>
	public void AddPositionCallback(Time position, EventHandler callback)
	{
		if (callback == null)
			throw new ArgumentNullException(nameof(callback));
		(_positionCallbacks ??= new()).Add((position, callback));
	}

	/// <summary>Runs the position callbacks that the time played so far has reached.</summary>
	protected void OnPlayedTo(Time played)
	{
		if (_positionCallbacks == null)
			return;
		for (int i = 0; i < _positionCallbacks.Count; i++)
		{
			var (position, callback) = _positionCallbacks[i];
			if (position <= played)
			{
				_positionCallbacks.RemoveAt(i--);
				callback(this, EventArgs.Empty);
			}
		}
	}

	/// <summary>Keeps the instance from going back to its manager when it stops.</summary>
	public void Retain()
	{
		if (_refCount <= 0)
			throw new InvalidOperationException("The sound instance was already released.");
		_refCount++;
	}

	/// <summary>Lets go of a hold; the last one gives the instance back to its manager.</summary>
	public void Release()
	{
		if (_refCount <= 0)
			throw new InvalidOperationException("The sound instance was already released.");
		if (--_refCount > 0)
			return;
		// Ready for reuse by a pooling manager.
		_refCount = 1;
		Stopped = null;
		_positionCallbacks = null;
		_stoppedTcs = new TaskCompletionSource<bool>();
		ReleaseToManagerImpl();
	}

	protected abstract void StopImpl();
	protected abstract void ReleaseToManagerImpl();

	public override string ToString() => $"{GetType().Name} of {Sound}";
}

/// <summary>The base for sound instances made outside the audio manager.</summary>
public abstract class BaseSoundInstance : SoundInstance
{
}

/// <summary>An instance that the audio manager plays.</summary>
public sealed class PlayingSoundInstance : SoundInstance
{
	readonly AudioManager _manager;
	readonly Sound _sound;
	readonly AudioGroup _group;
	byte[]? _streamBuffer;
	bool _stopped;
	bool _released;
	float _volume;
	float _speed;
	double _position;
	double _played;

	internal PlayingSoundInstance(AudioManager manager, Sound sound, AudioGroup? group, float volume, float speed, Time start, bool loop, FilterParams? filter)
	{
		_manager = manager;
		_sound = sound;
		_group = group!;
		Volume = volume;
		Speed = speed;
		Loop = loop;
		Filter = filter;
		_position = (float)start;
		if (_position > 0 && sound.CreateParams.Stream is { } stream)
			stream.Position = Math.Min(stream.Length, (long)(_position * stream.BytesPerSecond) / stream.BlockAlign * stream.BlockAlign);
	}

	public override Sound Sound => _sound;
	public override AudioGroup AudioGroup => _group;
	public override bool IsStopped => _stopped;
	public override bool Paused { get; set; }
	public override bool Loop { get; set; }

	public override float Volume
	{
		get => _volume;
		set
		{
			if (float.IsNaN(value) || value < 0f)
				throw new ArgumentOutOfRangeException(nameof(value));
			_volume = value;
		}
	}

	public override float Speed
	{
		get => _speed;
		set
		{
			if (float.IsNaN(value) || value < 0f)
				throw new ArgumentOutOfRangeException(nameof(value));
			_speed = value;
		}
	}

	public override Time Position
	{
		get => (Time)_position;
		set => _position = Math.Max(0.0, (double)(float)value);
	}

	public override FilterParams? Filter { get; set; }

	/// <summary>The volume heard: the instance's with its groups' volumes applied.</summary>
	public float EffectiveVolume => _volume * (_group?.EffectiveVolume ?? 1f);

	/// <summary>The bytes this instance has read from its stream.</summary>
	public long StreamBytesRead { get; private set; }

	/// <summary>The time this instance has played, counting every pass of a loop.</summary>
	public Time PlayedTime => (Time)_played;

	internal void Advance(float seconds, bool pullStream)
	{
		if (_stopped || seconds <= 0)
			return;
		_played += seconds;
		OnPlayedTo((Time)_played);
		if (_stopped)
			return;
		var stream = _sound.CreateParams.Stream;
		if (stream != null && pullStream)
		{
			PullStream(stream, seconds);
			return;
		}
		_position += seconds;
		double duration = (double)(float)_sound.Duration;
		if (double.IsInfinity(duration) || _position < duration)
			return;
		if (Loop && duration > 0)
			_position %= duration;
		else
			Stop();
	}

	// Reads from the stream what the frame's time would have played.
	void PullStream(SoundStream stream, float seconds)
	{
		int block = stream.BlockAlign;
		long wanted = (long)(seconds * stream.BytesPerSecond) / block * block;
		if (wanted <= 0)
			return;
		long got = ReadStream(stream, wanted);
		if (got < wanted && _sound.CreateParams.StreamingMode == StreamingMode.Finite)
		{
			if (Loop && stream.Length > 0)
			{
				stream.Position = 0;
				got += ReadStream(stream, wanted - got);
			}
			else
			{
				_position += (double)got / stream.BytesPerSecond;
				Stop();
				return;
			}
		}
		_position += (double)got / stream.BytesPerSecond;
	}

	long ReadStream(SoundStream stream, long count)
	{
		_streamBuffer ??= new byte[Math.Max(stream.BlockAlign, 16384 / stream.BlockAlign * stream.BlockAlign)];
		long total = 0;
		while (total < count)
		{
			int n = (int)Math.Min(_streamBuffer.Length, count - total);
			int read = stream.Read(_streamBuffer.AsSpan(0, n));
			if (read <= 0)
				break;
			total += read;
			StreamBytesRead += read;
		}
		return total;
	}

	protected override void StopImpl()
	{
		_stopped = true;
		_manager.OnStopped(this);
	}

	protected override void ReleaseToManagerImpl()
	{
		_released = true;
		_streamBuffer = null;
	}

	/// <summary>True once every hold on the instance was let go after it stopped.</summary>
	public bool IsReleased => _released;
}

public enum FilterType
{
	LowPass,
	HighPass,
	BandPass,
}

/// <summary>A filter on a playing sound.</summary>
public struct FilterParams : IEquatable<FilterParams>
{
	public FilterType FilterType { get; set; }
	/// <summary>The cutoff (or center) frequency in Hz.</summary>
	public int Frequency { get; set; }
	public float QFactor { get; set; }

	public bool Equals(FilterParams other) => FilterType == other.FilterType && Frequency == other.Frequency && QFactor.Equals(other.QFactor);
	public override bool Equals(object? obj) => obj is FilterParams other && Equals(other);
	public override int GetHashCode() => ((int)FilterType * 397 ^ Frequency) * 397 ^ QFactor.GetHashCode();
	public static bool operator ==(FilterParams a, FilterParams b) => a.Equals(b);
	public static bool operator !=(FilterParams a, FilterParams b) => !a.Equals(b);
	public override string ToString() => $"{FilterType} {Frequency}Hz Q{QFactor}";
}
