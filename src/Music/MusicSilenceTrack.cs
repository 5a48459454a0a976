/*
 * Produces zeros for the length set in its rules. The sample count is the Length's float value
 * times Frequency, truncated, times ChannelCount. The remaining count is that total minus
 * SamplesRead, so the track keeps no position of its own.
 */
using System;
using Halfling.Timing;
using Halfling.Serialization.Generic;
using Halfling.Serialization;

namespace Garvetix.Music;


[ReflectiveSerialization (Explicit = true), SerialDerivedType (TypeName = "Silence"), TrackMultipleReferences]
class MusicSilenceTrackRules : MusicTrackRules
{
   [Serialize] public Time Length;


   [GenericConstructor]
   public MusicSilenceTrackRules (GenericSerialReader reader, ProgressTracker pt)
      : base (reader, pt)
   { }

   public override MusicTrack CreateMusicTrack (MusicParameters parameters, int channelCount, int frequency)
      => new MusicSilenceTrack (this, channelCount, frequency);

   public override string GetDefaultDebugName () => "Silence";
}

class MusicSilenceTrack : MusicTrack
{
   public new MusicSilenceTrackRules Rules { get; }


   /// <summary>
   /// A Length whose float value is 0.5, at 44100 Hz with 2 channels, gives 22050 × 2 = 44100
   /// samples.
   /// </summary>
   public override long? SampleLength => (long) ((float) Rules.Length * Frequency) * ChannelCount;
   public override bool IsFiniteLength => true;



   public MusicSilenceTrack (MusicSilenceTrackRules rules, int channelCount, int frequency)
      : base (rules, channelCount, frequency)
   {
      if (rules == null)
         throw new ArgumentNullException (nameof (rules));

      Rules = rules;
   }
   public override void Dispose ()
   { }


   protected override int ReadSamplesImpl (Span<float> buf, MusicParameters parameters)
   {
      int samples = buf.Length;
      // Limits the read to what remains of the silence. Only that part of buf is cleared, and the
      // rest is left as it was.
      int readSamples = int.Min (samples, (int) (SampleLength - SamplesRead)!.Value);
      buf = buf[..readSamples];
      buf.Clear ();

      return readSamples;
   }
   protected override int AdvanceImpl (int samples, MusicParameters parameters)
      => int.Min (samples, (int) (SampleLength - SamplesRead)!.Value);

   protected override void ResetImpl (MusicParameters parameters)
   { }
}
