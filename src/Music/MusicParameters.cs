/*
 * Holds the game state that music scripts react to: zoom, interior view, pause, battle, wanted and
 * menu flags, and a key for the current simulation. Update derives these values from the current
 * app state, and any state other than a game root counts as the menu. The values are then copied
 * into a script scope as variables. Scripts therefore see new values only after Update or
 * UpdateScriptScope has run. The scope also exposes CalculateZoomVolume so scripts can fade volume
 * across zoom levels.
 */
using System;
using Halfling;
using static Halfling.App;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Microsoft.Scripting.Hosting;
using Garvetix.Game;
using Garvetix.Ships.Commands;
using Garvetix.Modes.Career;
using Halfling.Geometry;

namespace Garvetix.Music;


public class MusicParameters
{
   public bool Interior { get; set; }
   public bool Paused { get; set; }
   public bool Battle { get; set; }
   public bool Wanted { get; set; }
   public bool Menu { get; set; }

   public object? CurSimRoot { get; set; }

   public float Zoom { get; set; } = 1;

   public ScriptScope ScriptScope { get; } = Scripts.CreateScope ();

   public MusicParameters ()
   {
      // Fills the scope once at construction, so the variables exist before the first Update.
      UpdateScriptScope ();

      ScriptScope.SetVariable ("CalculateZoomVolume", new Func<float, float, float, float, float> (CalculateZoomVolume));
   }


   public void Update (IAppState state)
   {
      if (state == null)
         throw new ArgumentNullException (nameof (state));

      if (state is GameRoot game) {
         // When the local player's sight circles overlap the visible world rectangle, zoom moves
         // from the camera scale toward the maximum scale by the map display factor. Otherwise it
         // is pinned at the maximum scale.
         if (game.Sim.Ships.LocalPlayerSightCirclesIntersectWith (game.Sim.Viewport.GetWorldViewRect ()))
            Zoom = Mathx.Lerp (game.Sim.Camera.WorldUniformScale, game.Sim.Rules.Camera.MaxScale, game.MapDisplayFactor);
         else
            Zoom = game.Sim.Rules.Camera.MaxScale;
         Interior = IsShowingInteriors (game);
         Paused = game.Sim.IsPaused.Displayed;
         Battle = IsInBattle (game);
         Wanted = IsWanted (game);
         Menu = false;
         CurSimRoot = game.Sim.MusicParamsKey;
      } else {
         Zoom = GameApp.Rules.Music.MenuZoom;
         Interior = false;
         Paused = false;
         Battle = false;
         Wanted = false;
         Menu = true;
         CurSimRoot = null;
      }

      UpdateScriptScope ();
   }
   public void UpdateScriptScope ()
   {
      ScriptScope.SetVariable ("zoom", Zoom);
      ScriptScope.SetVariable ("interior", Interior);
      ScriptScope.SetVariable ("paused", Paused);
      ScriptScope.SetVariable ("battle", Battle);
      ScriptScope.SetVariable ("wanted", Wanted);
      ScriptScope.SetVariable ("menu", Menu);
      // Read from settings each time rather than kept as a property of this class.
      ScriptScope.SetVariable ("first_boot", Settings.IsFirstBoot);
   }

   public void DoDebuggerGui (QuickGui gui)
   {
      foreach (var variableName in ScriptScope.GetVariableNames ()) {
         // Skips the builtins entry and delegates such as CalculateZoomVolume, so that only plain
         // values are listed.
         if (variableName is "__builtins__")
            continue;

         var value = ScriptScope.GetVariable (variableName);
         if (value is Delegate)
            continue;

         gui.Label ($"{variableName}: <good>{value}</good>",
            QuickWidgetModifiers.TextAlignLeft,
            QuickWidgetModifiers.XmlFormatting);
      }
   }


   static bool IsShowingInteriors (GameRoot game)
   {
      return game.Sim.Ships.HasOnScreen (s => s.Renderer.RoofOpacity < 1);
   }
   static bool IsInBattle (GameRoot game)
   {
      foreach (var ship in game.Sim.Ships) {
         // Ships that are not significant never start battle music.
         if (!ship.IsSignificant)
            continue;

         // The player's own ship counts when its displayed command is an attack or its weapons
         // have explicit targets. Any other ship counts when it is hostile to the player and
         // within the player's sight.
         if (ship.IsLocalPlayerShip) {
            if (ship.Commands.CurDisplayedCommand is AttackCommand)
               return true;

            if (ship.Weapons.HasExplicitTargetsDisplayed)
               return true;
         } else {
            if (ship.IsEnemiesWithLocalPlayer && ship.IsWithinSightOfLocalPlayer)
               return true;
         }
      }
      return false;
   }
   static bool IsWanted (GameRoot game)
      => game.Sim.Mode is CareerSimModeManager mode && mode.Wanted.IsLocalPlayerWanted;

   /// <summary>
   /// Interpolates volume on a log2 scale of zoom. For zoom1=1 with volume1=0, zoom2=4 with
   /// volume2=1 and a current Zoom of 2, the logs are 0, 2 and 1, so the factor is 0.5 and the
   /// volume is 0.5.
   /// </summary>
   float CalculateZoomVolume (float zoom1, float volume1, float zoom2, float volume2)
   {
      float logZoom = Zoom.Log2 ();
      float log1 = zoom1.Log2 ();
      float log2 = zoom2.Log2 ();

      float factor = Mathx.InverseLerp (log1, log2, logZoom);
      return Mathx.Lerp (volume1, volume2, factor);
   }
}
