/*
 * Plays child tracks one after another and keeps only the current child alive. Each next child is
 * created from its rules when the previous one runs short, and the old one is disposed first. Once
 * the last child is used up, the current track becomes null, and reads and advances return
 * whatever count they managed. Length is reported as unknown and infinite.
 */
using System;
using Halfling.Gui.Quick;
using Halfling.Serialization.Generic;
using Halfling.Serialization;

namespace Garvetix.Music;


[ReflectiveSerialization (Explicit = true), SerialDerivedType (TypeName = "Sequence"), TrackMultipleReferences]
class MusicSequenceTrackRules : MusicTrackRules
{
   [Serialize, ParallelDeserialize]
   public MusicTrackRules[] Tracks;


   [GenericConstructor]
   public MusicSequenceTrackRules (GenericSerialReader reader, ProgressTracker pt)
      : base (reader, pt)
   { }
   public override MusicTrack CreateMusicTrack (MusicParameters parameters, int channelCount, int frequency)
      => new MusicSequenceTrack (this, parameters, channelCount, frequency);

   public override string GetDefaultDebugName () => "Sequence";
}

class MusicSequenceTrack : MusicTrack
{
   MusicTrack? _curTrack;
   /// <summary>
   /// Index into Rules.Tracks of _curTrack. When it equals the array length, the sequence is
   /// finished and _curTrack is null.
   /// </summary>
   int _curTrackIndex;


   public new MusicSequenceTrackRules Rules { get; }


   public override long? SampleLength => null;
   public override bool IsFiniteLength => false;



   public MusicSequenceTrack (MusicSequenceTrackRules rules, MusicParameters parameters, int channelCount, int frequency)
      : base (rules, channelCount, frequency)
   {
      if (rules == null)
         throw new ArgumentNullException (nameof (rules));
      // At least one sub-track is required, because the constructor and ResetImpl both build the
      // first child from Tracks[0].
      if (rules.Tracks.Length == 0)
         throw new InvalidOperationException ("A Sequence track must have at least one sub-track.");

      Rules = rules;

      _curTrack = rules.Tracks[0].CreateMusicTrack (parameters, channelCount, frequency);
   }
   public override void Dispose ()
   {
      _curTrack?.Dispose ();
   }
   public override void DoDebuggerGui (QuickGui gui, int indent)
   {
      base.DoDebuggerGui (gui, indent);
      _curTrack?.DoDebuggerGui (gui, indent + 1);
   }

   protected override int ReadSamplesImpl (Span<float> buf, MusicParameters parameters)
   {
      int samplesRead = 0;
      while (!buf.IsEmpty && _curTrackIndex < Rules.Tracks.Length) {
         var samples = _curTrack!.ReadSamples (buf, parameters, out _);
         samplesRead += samples;
         // A short read, including a zero read, moves on to the next child, so the loop always
         // makes progress. With a buffer of 1000, a child giving 400 is replaced and the next
         // child fills the remaining 600.
         buf = buf.Slice (samples, buf.Length - samples);
         if (!buf.IsEmpty)
            NextTrack (parameters);
      }
      return samplesRead;
   }
   protected override int AdvanceImpl (int samples, MusicParameters parameters)
   {
      int samplesAdvanced = 0;
      // Follows the same pattern as reading: leftover samples spill into the next child until the
      // count is used up or the children run out.
      while (samples > 0 && _curTrackIndex < Rules.Tracks.Length) {
         var curSamples = _curTrack!.Advance (samples, parameters);
         samplesAdvanced += curSamples;
         samples -= curSamples;
         if (samples > 0)
            NextTrack (parameters);
      }
      return samplesAdvanced;
   }

   void NextTrack (MusicParameters parameters)
   {
      // The old child is disposed before its replacement is created.
      _curTrack!.Dispose ();
      _curTrackIndex++;

      if (_curTrackIndex < Rules.Tracks.Length)
         _curTrack = Rules.Tracks[_curTrackIndex].CreateMusicTrack (parameters, ChannelCount, Frequency);
      else
         _curTrack = null;
   }
   protected override void ResetImpl (MusicParameters parameters)
   {
      // While still on the first child, it is reset in place. Otherwise the current child is
      // dropped and the first one is rebuilt.
      if (_curTrackIndex == 0 && _curTrack is not null)
         _curTrack.Reset (parameters);

      else {
         _curTrack?.Dispose ();
         _curTrackIndex = 0;
         _curTrack = Rules.Tracks[0].CreateMusicTrack (parameters, ChannelCount, frequency: Frequency);
      }
   }
}
