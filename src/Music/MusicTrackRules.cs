using Microsoft.Scripting.Hosting;
using Halfling.Serialization.Generic;
using Halfling.Serialization;

namespace Garvetix.Music;


/// <summary>
/// Rules of one node of the music tree; each kind of track derives from it. A track plays while
/// its DynamicCondition script is true, at the volume its DynamicVolume script gives; both run
/// in the music parameters' script scope, and a track without them always plays at full volume.
/// </summary>
[ReflectiveSerialization (Explicit = true), SerialBaseType (Explicit = true, ValueFieldName = "")]
public abstract class MusicTrackRules
{
   [Serialize (Optional = true)] public CompiledCode? DynamicCondition;
   [Serialize (Optional = true)] public CompiledCode? DynamicVolume;


   /// <summary>
   /// Reads the members of the derived rules too, since this is the derived object.
   /// </summary>
   protected MusicTrackRules (GenericSerialReader reader, ProgressTracker pt)
   {
      reader.ReflectiveRead (this, progress: pt);
   }

   public abstract MusicTrack CreateMusicTrack (MusicParameters parameters, int channelCount, int frequency);

   /// <summary>
   /// The name the music debugger shows for tracks of these rules.
   /// </summary>
   public abstract string GetDefaultDebugName ();
}
