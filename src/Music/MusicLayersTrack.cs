/*
 * Mixes several child tracks so that they play at the same time. The rules hold one child rules
 * entry per layer, and the track builds one child track from each, in order. Every read, advance,
 * reset, dispose and debugger call is passed to each child in turn. Length and finiteness are
 * combined from the children, and the sample counts that come back are the largest any child
 * reported.
 */
using System;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.Pooling;
using Halfling.Serialization.Generic;
using Halfling.Serialization;

namespace Garvetix.Music;


[ReflectiveSerialization (Explicit = true), SerialDerivedType (TypeName = "Layers"), TrackMultipleReferences]
class MusicLayersTrackRules : MusicTrackRules
{
   [Serialize, ParallelDeserialize]
   public MusicTrackRules[] Layers;


   [GenericConstructor]
   public MusicLayersTrackRules (GenericSerialReader reader, ProgressTracker pt)
      : base (reader, pt)
   { }
   public override MusicTrack CreateMusicTrack (MusicParameters parameters, int channelCount, int frequency)
      => new MusicLayersTrack (this, parameters, channelCount, frequency);

   public override string GetDefaultDebugName () => "Layers";
}

class MusicLayersTrack : MusicTrack
{
   /// <summary>
   /// One child track per entry in the rules' Layers array, in the same order.
   /// </summary>
   readonly MusicTrack[] _layers;


   /// <summary>
   /// The longest child's length, or null as soon as any child has no known length. For example,
   /// children of 300 and 500 samples give 500, and no children at all gives 0.
   /// </summary>
   public override long? SampleLength {
      get {
         long length = 0;
         foreach (var layer in _layers) {
            var curLength = layer.SampleLength;
            if (curLength is long l)
               length = length.Max (l);
            else
               return null;
         }
         return length;
      }
   }
   /// <summary>
   /// True only when no child is infinite, so an empty layer list counts as finite.
   /// </summary>
   public override bool IsFiniteLength {
      get {
         foreach (var layer in _layers)
            if (!layer.IsFiniteLength)
               return false;

         return true;
      }
   }



   public MusicLayersTrack (MusicLayersTrackRules rules, MusicParameters parameters, int channelCount, int frequency)
      : base (rules, channelCount, frequency)
   {
      if (rules == null)
         throw new ArgumentNullException (nameof (rules));

      _layers = new MusicTrack[rules.Layers.Length];
      for (int i = 0; i < _layers.Length; i++) {
         var track = rules.Layers[i].CreateMusicTrack (parameters, channelCount, frequency);
         _layers[i] = track;
      }
   }
   public override void Dispose ()
   {
      foreach (var layer in _layers)
         layer.Dispose ();
   }
   public override void DoDebuggerGui (QuickGui gui, int indent)
   {
      base.DoDebuggerGui (gui, indent);

      foreach (var layer in _layers)
         layer.DoDebuggerGui (gui, indent + 1);
   }

   protected override int ReadSamplesImpl (Span<float> buf, MusicParameters parameters)
   {
      // Scratch buffer of at least buf.Length floats, reused by every layer; only its first
      // `samples` entries are read after each call.
      using var _ = TempArray<float>.AllocMin (buf.Length, out var tempBuf);

      int samplesRead = 0;
      foreach (var layer in _layers) {
         // Unfortunately because of how layers works we actually need to read the whole buffer and then mix it.
         var samples = layer.ReadSamples (tempBuf.AsSpan (0, buf.Length), parameters, out var handled);
         // A layer that reports handled adds nothing to buf; the others are summed into buf sample
         // by sample.
         if (!handled) {
            for (int i = 0; i < samples; i++)
               buf[i] += tempBuf![i];
         }
         // The result is the longest read. Layers of 100 and 60 samples both mix into buf, and 100
         // is returned.
         samplesRead = samplesRead.Max (samples);
      }
      return samplesRead;
   }
   protected override int AdvanceImpl (int samples, MusicParameters parameters)
   {
      int samplesAdvanced = 0;
      foreach (var layer in _layers) {
         // Every layer is advanced by the same requested count. The result is the largest count
         // any layer actually advanced.
         int curSamples = layer.Advance (samples, parameters);
         samplesAdvanced = samplesAdvanced.Max (curSamples);
      }
      return samplesAdvanced;
   }
   protected override void ResetImpl (MusicParameters parameters)
   {
      foreach (var track in _layers)
         track.Reset (parameters);
   }
}
