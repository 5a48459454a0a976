using System;
using System.IO;
using System.Runtime.InteropServices;
using Halfling.Audio;
using Halfling.IO;
using Halfling.Serialization.Generic;
using Halfling.Serialization;

namespace Garvetix.Music;


[ReflectiveSerialization (Explicit = true), SerialDerivedType (TypeName = "File"), TrackMultipleReferences]
class MusicFileTrackRules : MusicTrackRules
{
   /// <summary>
   /// A sound file in the music's channel count and frequency; ".music" files are Ogg Vorbis (see
   /// MusicRules).
   /// </summary>
   [Serialize] public FilePath File;


   [GenericConstructor]
   public MusicFileTrackRules (GenericSerialReader reader, ProgressTracker pt)
      : base (reader, pt)
   { }

   public override MusicTrack CreateMusicTrack (MusicParameters parameters, int channelCount, int frequency)
      => new MusicFileTrack (this, channelCount, frequency);

   public override string GetDefaultDebugName () => Path.GetFileNameWithoutExtension ((string) File);
}

/// <summary>
/// Plays a sound file once through. The file stays open while the track lives.
/// </summary>
class MusicFileTrack : MusicTrack
{
   /// <summary>
   /// The last read of any file track, logged by the developer menu to find where music gets
   /// stuck.
   /// </summary>
   public static string? DebugReadingPath { get; private set; }
   public static long DebugReadingStartSample { get; private set; }
   public static int DebugReadingSampleCount { get; private set; }

   readonly SoundStream _stream;
   readonly string _path;
   byte[] _readBuffer = Array.Empty<byte> ();


   public new MusicFileTrackRules Rules { get; }

   public override long? SampleLength => _stream.Length / _stream.BytesPerSample;
   public override bool IsFiniteLength => true;



   public MusicFileTrack (MusicFileTrackRules rules, int channelCount, int frequency)
      : base (rules, channelCount, frequency)
   {
      if (rules == null)
         throw new ArgumentNullException (nameof (rules));

      Rules = rules;
      _path = rules.File;
      _stream = SoundStream.Open (_path);
   }
   public override void Dispose ()
   {
      _stream.Dispose ();
   }


   protected override int ReadSamplesImpl (Span<float> buf, MusicParameters parameters)
   {
      DebugReadingPath = _path;
      DebugReadingStartSample = SamplesRead;
      DebugReadingSampleCount = buf.Length;

      if (_stream.Encoding == SoundStreamEncoding.Float)
         return ReadFully (MemoryMarshal.AsBytes (buf)) / sizeof (float);

      // Integer samples are read as they are and scaled to -1..1.
      int bytesPerSample = _stream.BytesPerSample;
      if (_readBuffer.Length < buf.Length * bytesPerSample)
         _readBuffer = new byte[buf.Length * bytesPerSample];
      int samples = ReadFully (_readBuffer.AsSpan (0, buf.Length * bytesPerSample)) / bytesPerSample;
      if (_stream.Encoding == SoundStreamEncoding.Pcm16) {
         var shorts = MemoryMarshal.Cast<byte, short> (_readBuffer.AsSpan (0, samples * 2));
         for (int i = 0; i < samples; i++)
            buf[i] = shorts[i] / 32768f;
      } else {
         for (int i = 0; i < samples; i++)
            buf[i] = (_readBuffer[i] - 128) / 128f;
      }
      return samples;
   }
   protected override int AdvanceImpl (int samples, MusicParameters parameters)
   {
      long start = _stream.Position;
      _stream.Position = start + (long) samples * _stream.BytesPerSample;
      return (int) ((_stream.Position - start) / _stream.BytesPerSample);
   }
   protected override void ResetImpl (MusicParameters parameters)
   {
      _stream.Position = 0;
   }

   /// <summary>
   /// A stream may return less than asked before its end, so reading goes on until the span is
   /// full or the stream ends.
   /// </summary>
   int ReadFully (Span<byte> bytes)
   {
      int total = 0;
      while (total < bytes.Length) {
         int read = _stream.Read (bytes[total..]);
         if (read <= 0)
            break;
         total += read;
      }
      return total;
   }
}
