using System;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Quick;

namespace Garvetix.Music;


/// <summary>
/// Developer window that shows the music parameters the scripts see and the state of every
/// playing track of the music tree.
/// </summary>
internal class MusicDebugger : QuickWindowBox
{
   readonly MusicStream _music;


   public MusicDebugger (MusicStream music)
      : base ((QuickGuiCallback) null)
   {
      if (music == null)
         throw new ArgumentNullException (nameof (music));

      _music = music;

      Size = new (400, 500);
      TitleTextProvider = new SimpleTextProvider ("Music Debugger");

      QuickWidgetManager.Callback += OnDebuggerGui;
   }


   void OnDebuggerGui (QuickGui gui)
   {
      gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

      _music.Parameters.DoDebuggerGui (gui);
      gui.MenuSeparator ();
      _music.DoDebuggerGui (gui);
   }
}
