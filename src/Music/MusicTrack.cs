using System;
using Halfling.Gui.Quick;

namespace Garvetix.Music;


/// <summary>
/// A playing node of the music tree, made by its rules. Samples are interleaved floats over
/// ChannelCount channels at Frequency. ReadSamples and Advance keep SamplesRead and apply the
/// rules' condition and volume; the derived track only produces its samples.
/// </summary>
public abstract class MusicTrack : IDisposable
{
   float _lastVolume = 1;


   public MusicTrackRules Rules { get; }
   public int ChannelCount { get; }
   public int Frequency { get; }

   /// <summary>
   /// Interleaved samples read or advanced since the start or the last Reset.
   /// </summary>
   public long SamplesRead { get; private set; }

   /// <summary>
   /// Interleaved samples in the whole track, or null when not known ahead.
   /// </summary>
   public abstract long? SampleLength { get; }
   public abstract bool IsFiniteLength { get; }



   protected MusicTrack (MusicTrackRules rules, int channelCount, int frequency)
   {
      if (rules == null)
         throw new ArgumentNullException (nameof (rules));

      Rules = rules;
      ChannelCount = channelCount;
      Frequency = frequency;
   }
   public abstract void Dispose ();

   public virtual void DoDebuggerGui (QuickGui gui, int indent)
   {
      string length = SampleLength is long l ? $"{(double) l / (Frequency * ChannelCount):0.0}s" : "?";
      gui.Label ($"{new string (' ', indent * 3)}{Rules.GetDefaultDebugName ()}: <good>{(double) SamplesRead / (Frequency * ChannelCount):0.0}s / {length}</good> volume <good>{_lastVolume:0.00}</good>",
         QuickWidgetModifiers.TextAlignLeft,
         QuickWidgetModifiers.XmlFormatting);
   }

   /// <summary>
   /// Fills up to buf.Length samples and returns how many it filled; fewer means the track
   /// ended. While the track is silent (condition false or volume 0) it only advances, buf is
   /// cleared and handled is true, so a caller mixing tracks may skip it.
   /// </summary>
   public int ReadSamples (Span<float> buf, MusicParameters parameters, out bool handled)
   {
      float volume = GetVolume (parameters);
      int samples;
      if (volume <= 0) {
         samples = AdvanceImpl (buf.Length, parameters);
         buf[..samples].Clear ();
         handled = true;
      } else {
         samples = ReadSamplesImpl (buf, parameters);
         if (volume != 1) {
            for (int i = 0; i < samples; i++)
               buf[i] *= volume;
         }
         handled = false;
      }
      SamplesRead += samples;
      return samples;
   }

   /// <summary>
   /// Skips up to samples samples and returns how many it skipped.
   /// </summary>
   public int Advance (int samples, MusicParameters parameters)
   {
      int advanced = AdvanceImpl (samples, parameters);
      SamplesRead += advanced;
      return advanced;
   }

   public void Reset (MusicParameters parameters)
   {
      SamplesRead = 0;
      ResetImpl (parameters);
   }

   protected abstract int ReadSamplesImpl (Span<float> buf, MusicParameters parameters);
   protected abstract int AdvanceImpl (int samples, MusicParameters parameters);
   protected abstract void ResetImpl (MusicParameters parameters);


   float GetVolume (MusicParameters parameters)
   {
      var scope = parameters.ScriptScope;
      if (Rules.DynamicCondition is { } condition && !condition.Execute<bool> (scope))
         _lastVolume = 0;
      else
         _lastVolume = Rules.DynamicVolume?.Execute<float> (scope) ?? 1;
      return _lastVolume;
   }
}
