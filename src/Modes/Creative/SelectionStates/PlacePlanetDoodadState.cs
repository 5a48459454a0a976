/*
 * Creative tool that places a planet doodad when the tool button is released. It sends a networked
 * input that carries the doodad ID, a random seed, a location, and the rules' default scale and
 * distance. The location is derived from the camera and mouse, or is the origin while the
 * zero-coordinates key is held. Execute adds the planet to the simulation. Only on the peer that
 * placed it does Execute also switch to the select-objects state and select the planet, and it
 * skips this when the placement appended to the selection.
 */
using Garvetix.Game.SelectionStates;
using Garvetix.Game.Multiplayer;
using Garvetix.Game;
using Garvetix.Input;
using Garvetix.Simulation.Doodads;
using Garvetix.Data;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Network;
using Halfling.Serialization;
using System;

#nullable disable

namespace Garvetix.Modes.Creative.SelectionStates;

internal class PlacePlanetDoodadState : BaseSelectionState
{
  private static readonly CircleRenderer s_circleRenderer = new CircleRenderer();

  public PlanetDoodadRules Rules { get; }

  public PlacePlanetDoodadState(GameRoot game, PlanetDoodadRules rules)
    : base(game)
  {
    if (rules == null)
      throw new ArgumentNullException(nameof (rules));
    this.Rules = rules;
  }

  public override void Input()
  {
    // Acts on release rather than press, so one click places one planet.
    if (!Inputs.Game.UseTool.WasReleased)
      return;
    Vector2 camLoc = !(bool) Inputs.CreativeMode.ZeroPlanetCoordinates ? PlanetDoodad.GetOriginLocationFromVisual(this.Sim.Camera.Camera, this.Sim.WorldMouseLoc, this.Rules.DefaultDistance) : Vector2.Zero;
    // The seed is drawn here and serialized, so the planet is built from the same seed wherever
    // the input executes.
    this.Game.NetManager.EnqueueInput((MPInput) new PlacePlanetDoodadState.MPPlacePlanetDoodadInput(this.Rules.ID, App.Rand.UInt32(), camLoc, this.Rules.DefaultScale, this.Rules.DefaultDistance, !(bool) Inputs.Game.AppendSelection));
    // Holding the append key keeps the current selection. Otherwise the selection is cleared after
    // placing.
    if ((bool) Inputs.Game.AppendSelection)
      return;
    this.Game.Gui.StateSelectionManager.ClearSelected();
  }

  [ReflectiveSerialization(Explicit = true)]
  [SerialDerivedType(TypeName = "PlacePlanetDoodad")]
  public class MPPlacePlanetDoodadInput : MPInput
  {
    /// <summary>
    /// Not marked Serialize, so this flag is not part of the serialized message. The player-ID
    /// check in Execute also limits selection to the local player.
    /// </summary>
    private readonly bool _localSelect;

    [Serialize]
    public Garvetix.Data.ID<DoodadRules> DoodadID { get; private set; }

    [Serialize]
    public uint Seed { get; private set; }

    [Serialize]
    public Vector2 Location { get; private set; }

    [Serialize]
    public float Scale { get; private set; }

    [Serialize]
    public float Distance { get; private set; }

    public MPPlacePlanetDoodadInput(
      Garvetix.Data.ID<DoodadRules> doodadID,
      uint seed,
      Vector2 loc,
      float scale,
      float distance,
      bool localSelect)
    {
      this.DoodadID = doodadID;
      this.Seed = seed;
      this.Location = loc;
      this.Scale = scale;
      this.Distance = distance;
      this._localSelect = localSelect;
    }

    public override void Execute(
      GameRoot game,
      int playerIndex,
      MessengerID playerID,
      bool force = false)
    {
      PlanetDoodad planetDoodad = new PlanetDoodad((PlanetDoodadRules) GameApp.Rules.GetDoodadRules(this.DoodadID), this.Seed, this.Location, this.Scale, this.Distance, false, textureScale: Settings.PlanetResolutionScale);
      game.Sim.Doodads.Add((Doodad) planetDoodad);
      // Selection changes only when local selection was requested and the input came from this
      // machine's player.
      if (!this._localSelect || !(playerID == game.NetManager.LocalPlayerID))
        return;
      CreativeGameModeManager mode = (CreativeGameModeManager) game.Mode;
      game.Gui.ActivateSelectionState(mode.SelectObjectsState);
      mode.SelectObjectsState.SelectObject(planetDoodad, false);
    }
  }
}
