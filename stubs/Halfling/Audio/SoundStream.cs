// Stands in for the missing Halfling engine: sound streams (the sample data a sound plays), with the WAV and Ogg Vorbis file readers.
using Halfling.Timing;

namespace Halfling.Audio;

public enum SoundStreamEncoding
{
	/// <summary>Unsigned 8-bit samples.</summary>
	Pcm8,
	/// <summary>Signed 16-bit little-endian samples.</summary>
	Pcm16,
	/// <summary>32-bit float samples.</summary>
	Float,
}

/// <summary>
/// Interleaved sample data read in bytes. The game's own streams derive from it; sound files are
/// opened by extension (<see cref="Open"/>, <see cref="SetFactoryForExtension"/>).
/// </summary>
public abstract class SoundStream : IDisposable
{
	static readonly Dictionary<string, Func<string, SoundStream>> s_factories = new(StringComparer.OrdinalIgnoreCase)
	{
		["wav"] = path => new WaveSoundStream(path),
		["ogg"] = path => new OggVorbisSoundStream(path),
	};

	public abstract long Length { get; }
	public abstract long Position { get; set; }
	public abstract int ChannelCount { get; }
	/// <summary>Samples per second per channel.</summary>
	public abstract int Frequency { get; }
	public abstract int BytesPerSample { get; }
	public abstract SoundStreamEncoding Encoding { get; }

	/// <summary>The bytes of one sample frame (one sample per channel).</summary>
	public int BlockAlign => Math.Max(1, ChannelCount * BytesPerSample);
	public int BytesPerSecond => BlockAlign * Frequency;
	public Time Duration => BytesPerSecond > 0 ? (Time)((double)Length / BytesPerSecond) : Time.Zero;

	public abstract int Read(byte[] buffer, int offset, int count);
	public abstract int Read(Span<byte> buffer);

	/// <summary>Makes the files with the extension (without the dot) open through the factory.</summary>
	public static void SetFactoryForExtension(string extension, Func<string, SoundStream> factory)
	{
		if (extension == null)
			throw new ArgumentNullException(nameof(extension));
		lock (s_factories)
			s_factories[extension.TrimStart('.')] = factory ?? throw new ArgumentNullException(nameof(factory));
	}

	/// <summary>Opens a sound file with the factory of its extension.</summary>
	public static SoundStream Open(string path)
	{
		var ext = Path.GetExtension(path).TrimStart('.');
		Func<string, SoundStream>? factory;
		lock (s_factories)
			s_factories.TryGetValue(ext, out factory);
		if (factory == null)
			throw new NotSupportedException($"No sound stream reads '.{ext}' files ({path}).");
		return factory(path);
	}

	public virtual void Dispose()
	{
		GC.SuppressFinalize(this);
	}
}

/// <summary>A WAV file (PCM 8 or 16 bit, or 32-bit float), read as it is.</summary>
public sealed class WaveSoundStream : SoundStream
{
	readonly FileStream _file;
	readonly long _dataStart;
	readonly long _dataLength;
	readonly int _channels;
	readonly int _frequency;
	readonly int _bytesPerSample;
	readonly SoundStreamEncoding _encoding;
	long _position;

	public WaveSoundStream(string path)
	{
		_file = File.OpenRead(path);
		try
		{
			var reader = new BinaryReader(_file, System.Text.Encoding.ASCII, leaveOpen: true);
			if (ReadTag(reader) != "RIFF")
				throw new InvalidDataException($"'{path}' is not a WAV file.");
			reader.ReadUInt32();
			if (ReadTag(reader) != "WAVE")
				throw new InvalidDataException($"'{path}' is not a WAV file.");
			bool haveFormat = false;
			while (_file.Position + 8 <= _file.Length)
			{
				string tag = ReadTag(reader);
				long size = reader.ReadUInt32();
				long next = _file.Position + size + (size & 1);
				if (tag == "fmt ")
				{
					int format = reader.ReadUInt16();
					_channels = reader.ReadUInt16();
					_frequency = (int)reader.ReadUInt32();
					reader.ReadUInt32();
					reader.ReadUInt16();
					int bits = reader.ReadUInt16();
					if (format == 0xFFFE && size >= 40)
					{
						reader.ReadUInt16();
						reader.ReadUInt16();
						reader.ReadUInt32();
						format = reader.ReadUInt16();
					}
					(_encoding, _bytesPerSample) = (format, bits) switch
					{
						(1, 8) => (SoundStreamEncoding.Pcm8, 1),
						(1, 16) => (SoundStreamEncoding.Pcm16, 2),
						(3, 32) => (SoundStreamEncoding.Float, 4),
						_ => throw new InvalidDataException($"'{path}': WAV format {format} with {bits} bits is not supported."),
					};
					haveFormat = true;
				}
				else if (tag == "data")
				{
					if (!haveFormat)
						throw new InvalidDataException($"'{path}': the WAV data comes before its format.");
					_dataStart = _file.Position;
					_dataLength = Math.Min(size, _file.Length - _dataStart);
					return;
				}
				_file.Position = next;
			}
			throw new InvalidDataException($"'{path}' has no WAV data.");
		}
		catch
		{
			_file.Dispose();
			throw;
		}
	}

	public override long Length => _dataLength;

	public override long Position
	{
		get => _position;
		set => _position = Math.Max(0, Math.Min(value, _dataLength));
	}

	public override int ChannelCount => _channels;
	public override int Frequency => _frequency;
	public override int BytesPerSample => _bytesPerSample;
	public override SoundStreamEncoding Encoding => _encoding;

	public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

	public override int Read(Span<byte> buffer)
	{
		int count = (int)Math.Min(buffer.Length, _dataLength - _position);
		if (count <= 0)
			return 0;
		_file.Position = _dataStart + _position;
		var temp = new byte[count];
		int read = _file.Read(temp, 0, count);
		temp.AsSpan(0, read).CopyTo(buffer);
		_position += read;
		return read;
	}

	public override void Dispose()
	{
		_file.Dispose();
		base.Dispose();
	}

	static string ReadTag(BinaryReader reader) => System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
}

/// <summary>
/// An Ogg Vorbis file. The stand-in reads the file's real channel count, rate and length from its
/// Ogg pages and Vorbis header, and reads silence of that length: no decoder is bundled, and
/// nothing is heard anyway.
/// </summary>
public sealed class OggVorbisSoundStream : SoundStream
{
	readonly int _channels;
	readonly int _frequency;
	readonly long _length;
	long _position;

	public OggVorbisSoundStream(string path)
	{
		FilePath = path ?? throw new ArgumentNullException(nameof(path));
		using var file = File.OpenRead(path);
		long lastGranule = 0;
		bool haveHeader = false;
		var header = new byte[27];
		while (ReadFully(file, header, 27) == 27)
		{
			if (header[0] != 'O' || header[1] != 'g' || header[2] != 'g' || header[3] != 'S')
				throw new InvalidDataException($"'{path}' is not an Ogg file.");
			long granule = BitConverter.ToInt64(header, 6);
			int segments = header[26];
			var table = new byte[segments];
			if (ReadFully(file, table, segments) != segments)
				break;
			int bodySize = table.Sum(b => (int)b);
			if (!haveHeader)
			{
				var body = new byte[bodySize];
				if (ReadFully(file, body, bodySize) != bodySize)
					break;
				// The identification header: 1, "vorbis", version, channels, rate.
				if (bodySize < 16 || body[0] != 1 || System.Text.Encoding.ASCII.GetString(body, 1, 6) != "vorbis")
					throw new InvalidDataException($"'{path}' is not an Ogg Vorbis file.");
				_channels = body[11];
				_frequency = BitConverter.ToInt32(body, 12);
				haveHeader = true;
			}
			else
			{
				file.Seek(bodySize, SeekOrigin.Current);
			}
			if (granule > 0)
				lastGranule = granule;
		}
		if (!haveHeader || _channels <= 0 || _frequency <= 0)
			throw new InvalidDataException($"'{path}' has no Vorbis header.");
		_length = lastGranule * _channels * sizeof(float);
	}

	public string FilePath { get; }

	public override long Length => _length;

	public override long Position
	{
		get => _position;
		set => _position = Math.Max(0, Math.Min(value, _length));
	}

	public override int ChannelCount => _channels;
	public override int Frequency => _frequency;
	public override int BytesPerSample => sizeof(float);
	public override SoundStreamEncoding Encoding => SoundStreamEncoding.Float;

	public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

	public override int Read(Span<byte> buffer)
	{
		int count = (int)Math.Min(buffer.Length, _length - _position);
		if (count <= 0)
			return 0;
		buffer.Slice(0, count).Clear();
		_position += count;
		return count;
	}

	static int ReadFully(Stream stream, byte[] buffer, int count)
	{
		int total = 0;
		while (total < count)
		{
			int read = stream.Read(buffer, total, count - total);
			if (read <= 0)
				break;
			total += read;
		}
		return total;
	}
}
