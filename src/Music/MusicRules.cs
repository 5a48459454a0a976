/*
 * Loads the music configuration from object text: the root track rules, buffer time, menu zoom,
 * channel count and frequency. Reading runs inside a serial state that carries a one-thread task
 * queue, which deserialization can reach as a custom object. Afterwards the queue is told to
 * dispose itself, and the root track gets default condition and volume scripts if none were set.
 */
using Halfling;
using static Halfling.App;
using Halfling.Application;
using Halfling.Audio;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Pooling;
using Halfling.ObjectText;
using Halfling.Serialization.ObjectText;
using Halfling.Serialization;
using Halfling.Performance;
using Halfling.Timing;
using Garvetix.Game;

namespace Garvetix.Music;


[ReflectiveSerialization (Explicit = true)]
public class MusicRules
{
   [Serialize] public MusicTrackRules RootTrack = null!;
   [Serialize] public Time BufferTime;
   [Serialize] public float MenuZoom;
   [Serialize] public int ChannelCount;
   [Serialize] public int Frequency;

   public readonly string DeserializePath;


   [ObjectTextConstructor]
   public MusicRules (ObjectTextSerializer s, IOTNode node, ProgressTracker pt)
   {
      DeserializePath = node.PathWithFile;

      // Registers a factory so that paths with the "music" extension open as Ogg Vorbis streams.
      SoundStream.SetFactoryForExtension ("music", path => new OggVorbisSoundStream (path));

      var threadPool = new ThreadedTaskQueue (1);

      using (var state = SerialState.BeginOperation (null)) {
         state.SetCustomObject (threadPool);
         s.ReflectiveRead (node, this, false, pt);
      }

      // The queue disposes itself by posting a task, so the disposal runs after work already
      // queued on it.
      threadPool.Post (tq => tq.Dispose (), 0);

      // Only the root track gets these defaults: an always-true condition and a volume of 1.
      RootTrack.DynamicCondition ??= Scripts.CreateScriptFromString ("True", Microsoft.Scripting.SourceCodeKind.Expression);
      RootTrack.DynamicVolume ??= Scripts.CreateScriptFromString ("1", Microsoft.Scripting.SourceCodeKind.Expression);
   }
}
