// Stands in for the missing Halfling engine: sounds (from files or streams), sound effects and their settings.
using Halfling.IO;
using System.Reflection;
using Halfling.Logging;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Halfling.Audio;

/// <summary>What a sound was made from.</summary>
public sealed class SoundCreateParams
{
	public SoundCreateParams(FilePath? filePath, SoundStream? stream, bool loop, StreamingMode streamingMode, StreamingSoundConfig? streamingConfig)
	{
		FilePath = filePath;
		Stream = stream;
		Loop = loop;
		StreamingMode = streamingMode;
		StreamingConfig = streamingConfig;
	}

	/// <summary>The sound file, for a sound read from a file.</summary>
	public FilePath? FilePath { get; }
	/// <summary>The stream, for a streaming sound.</summary>
	public SoundStream? Stream { get; }
	/// <summary>True when every instance of the sound loops.</summary>
	public bool Loop { get; }
	public StreamingMode StreamingMode { get; }
	public StreamingSoundConfig? StreamingConfig { get; }
}

/// <summary>
/// A sound: a sound file (read in data as its path) or a stream. The file is opened when its
/// length is first needed; a file that can't be read is a silent sound of no length.
/// </summary>
public class Sound : IDisposable
{
	Time? _duration;

	public Sound(FilePath filePath)
		: this(new SoundCreateParams(filePath, null, false, StreamingMode.Finite, null))
	{ }

	/// <summary>Reads the sound's path (relative to the data file), or a group with File and an optional Loop.</summary>
	[GenericConstructor]
	public Sound(GenericSerialReader reader)
		: this(ReadCreateParams(reader))
	{ }

	static SoundCreateParams ReadCreateParams(GenericSerialReader reader)
	{
		if (!reader.HasValueAt("File"))
			return new SoundCreateParams(reader.Read<AbsolutePath>(), null, false, StreamingMode.Finite, null);
		bool loop = reader.HasValueAt("Loop") && reader.ReadFromPath<bool>("Loop");
		return new SoundCreateParams(reader.ReadFromPath<AbsolutePath>("File"), null, loop, StreamingMode.Finite, null);
	}

	internal Sound(SoundCreateParams createParams)
	{
		CreateParams = createParams;
	}

	public SoundCreateParams CreateParams { get; }
	public bool IsDisposed { get; private set; }
	public bool IsStreaming => CreateParams.Stream != null;

	/// <summary>The length of the sound; infinite for an infinite stream.</summary>
	public Time Duration
	{
		get
		{
			if (_duration is Time known)
				return known;
			Time duration;
			if (CreateParams.Stream != null)
			{
				duration = CreateParams.StreamingMode == StreamingMode.Infinite
					? Time.PositiveInfinity
					: CreateParams.Stream.Duration;
			}
			else
			{
				duration = ReadFileDuration();
			}
			_duration = duration;
			return duration;
		}
	}

	Time ReadFileDuration()
	{
		var path = CreateParams.FilePath;
		try
		{
			using var stream = SoundStream.Open((string)path!);
			return stream.Duration;
		}
		catch (Exception ex) when (ex is IOException or NotSupportedException or InvalidDataException or UnauthorizedAccessException)
		{
			Logger.Log($"Sound '{path}' can't be read, it plays as silence: {ex.Message}");
			return Time.Zero;
		}
	}

	public void Dispose()
	{
		if (IsDisposed)
			return;
		IsDisposed = true;
		CreateParams.Stream?.Dispose();
	}

	public override string ToString() => CreateParams.FilePath?.ToString() ?? CreateParams.Stream?.GetType().Name ?? "Sound";
}

/// <summary>Whether a streaming sound ends with its stream.</summary>
public enum StreamingMode
{
	/// <summary>The sound ends when the stream does (or starts over when it loops).</summary>
	Finite,
	/// <summary>The stream never ends.</summary>
	Infinite,
}

/// <summary>How much of a stream a streaming sound reads ahead.</summary>
public sealed class StreamingSoundConfig
{
	public static StreamingSoundConfig Default { get; } = new StreamingSoundConfig((Time)0.5f, 3);

	public StreamingSoundConfig(Time bufferTime, int bufferSegments)
	{
		if (bufferSegments < 1)
			throw new ArgumentOutOfRangeException(nameof(bufferSegments));
		BufferTime = bufferTime;
		BufferSegments = bufferSegments;
	}

	/// <summary>The time of sound held in the buffers.</summary>
	public Time BufferTime { get; }
	/// <summary>The number of buffers the time is split into; one is refilled at a time.</summary>
	public int BufferSegments { get; }
}

/// <summary>A sound effect: sounds to pick from, and the volume and speed ranges to play them at.</summary>
public interface ISoundEffect
{
	Sound[] Sounds { get; }
	Range<float> VolumeRange { get; }
	Range<float> SpeedRange { get; }
}

/// <summary>
/// The sound effect read from data: either a sound's path, or a group with Sound (a path) or
/// Sounds (a list of paths), and optional VolumeRange and SpeedRange.
/// </summary>
public class SoundEffect : ISoundEffect
{
	public SoundEffect(Sound[] sounds, Range<float> volumeRange, Range<float> speedRange)
	{
		Sounds = sounds ?? throw new ArgumentNullException(nameof(sounds));
		VolumeRange = volumeRange;
		SpeedRange = speedRange;
	}

	[GenericConstructor]
	public SoundEffect(GenericSerialReader reader)
	{
		VolumeRange = new Range<float>(1f, 1f);
		SpeedRange = new Range<float>(1f, 1f);
		if (reader.HasValueAt("Sounds"))
			Sounds = reader.ReadFromPath<Sound[]>("Sounds");
		else if (reader.HasValueAt("Sound"))
			Sounds = new[] { reader.ReadFromPath<Sound>("Sound") };
		else
		{
			Sounds = new[] { reader.Read<Sound>() };
			return;
		}
		if (reader.HasValueAt("VolumeRange"))
			VolumeRange = reader.ReadFromPath<Range<float>>("VolumeRange");
		if (reader.HasValueAt("SpeedRange"))
			SpeedRange = reader.ReadFromPath<Range<float>>("SpeedRange");
	}

	public Sound[] Sounds { get; }
	public Range<float> VolumeRange { get; }
	public Range<float> SpeedRange { get; }

	public override string ToString() => Sounds.Length == 1 ? Sounds[0].ToString() : $"{Sounds.Length} sounds";
}

/// <summary>Reads the game's ISoundEffect members as <see cref="SoundEffect"/>s.</summary>
[DefaultSerializer]
public sealed class SoundEffectDeserializer : IGenericDeserializer
{
	public bool CanRead(Type type) => type == typeof(ISoundEffect);

	public object? Read(GenericSerialReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member) => new SoundEffect(reader);
}
