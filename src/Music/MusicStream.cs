/*
 * Exposes the root music track as an endless stream of float PCM. Read reinterprets the byte
 * buffer as floats, zeroes it, and fills it from the root track. Whenever the track returns fewer
 * samples than were asked for, the track is reset, so the music loops. A lock makes Read and
 * Reload exclusive, so the root track cannot be swapped while it is being read.
 */
using System;
using System.Runtime.InteropServices;
using Halfling.Audio;
using Halfling.Gui.Quick;

namespace Garvetix.Music;


public sealed class MusicStream : SoundStream
{
   MusicTrack _rootTrack;
   long _position;
   readonly object _lock = new object ();


   // Theoretically the stream is infinite
   public override long Length => unchecked (long.MaxValue & ~3);
   /// <summary>
   /// Position only counts bytes read; assigning it does nothing.
   /// </summary>
   public override long Position { get => _position; set { } }

   public override int ChannelCount => _rootTrack.ChannelCount;
   public override int Frequency => _rootTrack.Frequency;

   public override int BytesPerSample => sizeof (float);
   public override SoundStreamEncoding Encoding => SoundStreamEncoding.Float;

   public MusicParameters Parameters { get; }


   public MusicStream (MusicTrackRules rootTrack, MusicParameters parameters, int channelCount, int frequency)
   {
      if (rootTrack == null)
         throw new ArgumentNullException (nameof (rootTrack));
      if (parameters == null)
         throw new ArgumentNullException (nameof (parameters));

      Parameters = parameters;

      _rootTrack = rootTrack.CreateMusicTrack (parameters, channelCount, frequency);
   }


   public override int Read (byte[] buffer, int offset, int count)
      => Read (buffer.AsSpan (offset, count));
   public override int Read (Span<byte> buffer)
   {
      int bytesRead;
      lock (_lock) {
         // Any trailing bytes that do not fill a whole float are left out of the cast and are
         // never written.
         var floats = MemoryMarshal.Cast<byte, float> (buffer);
         // Zeroing first matters because layer tracks add their samples into the buffer rather
         // than overwriting it.
         floats.Clear ();
         int samplesRead = 0;
         while (!floats.IsEmpty) {
            var count = _rootTrack.ReadSamples (floats, Parameters, out _);
            samplesRead += count;
            floats = floats[count..];
            // The root track ran short, so it is restarted and reading continues into the rest of
            // the buffer.
            if (!floats.IsEmpty)
               _rootTrack.Reset (Parameters);
         }

         bytesRead = samplesRead * BytesPerSample;
         _position += bytesRead;
      }

      return bytesRead;
   }

   public void DoDebuggerGui (QuickGui gui)
   {
      _rootTrack.DoDebuggerGui (gui, 0);
   }

   public void Reload (MusicTrackRules rootTrack)
   {
      if (rootTrack == null)
         throw new ArgumentNullException (nameof (rootTrack));

      lock (_lock) {
         _rootTrack.Dispose ();
         // The new track keeps the old track's channel count and frequency.
         _rootTrack = rootTrack.CreateMusicTrack (Parameters, _rootTrack.ChannelCount, _rootTrack.Frequency);
      }
   }
}
