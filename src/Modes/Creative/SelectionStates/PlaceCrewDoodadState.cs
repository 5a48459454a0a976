using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.SelectionStates;
using Garvetix.Input;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Geometry;
using Halfling.Network;
using Halfling.Serialization;
using System;

#nullable disable

namespace Garvetix.Modes.Creative.SelectionStates;

/// <summary>
/// Places a crew member floating in space at the clicked spot, facing a random way. Without
/// append-selection the tool is dropped once the crew member is placed.
/// </summary>
internal class PlaceCrewDoodadState : BaseSelectionState
{
  public CrewDoodadRules Rules { get; }

  public PlaceCrewDoodadState(GameRoot game, CrewDoodadRules rules)
    : base(game)
  {
    if (rules == null)
      throw new ArgumentNullException(nameof (rules));
    this.Rules = rules;
  }

  public override void Input()
  {
    // Placement happens on release, not on press.
    if (!Inputs.Game.UseTool.WasReleased)
      return;
    // The facing is drawn locally and sent with the input, so every peer places the same crew.
    this.Game.NetManager.EnqueueInput((MPInput) new PlaceCrewDoodadState.MPPlaceCrewDoodadInput(this.Rules.ID, this.Sim.WorldMouseLoc, App.Rand.Direction()));
    if ((bool) Inputs.Game.AppendSelection)
      return;
    this.Game.Gui.StateSelectionManager.ClearSelected();
  }

  [ReflectiveSerialization(Explicit = true)]
  [SerialDerivedType(TypeName = "PlaceCrewDoodad")]
  public class MPPlaceCrewDoodadInput : MPInput
  {
    [Serialize]
    public ID<DoodadRules> DoodadID { get; private set; }

    [Serialize]
    public Vector2 Location { get; private set; }

    [Serialize]
    public Direction Rotation { get; private set; }

    public MPPlaceCrewDoodadInput(ID<DoodadRules> doodadID, Vector2 loc, Direction rotation)
    {
      this.DoodadID = doodadID;
      this.Location = loc;
      this.Rotation = rotation;
    }

    /// <summary>
    /// The crew's looks are drawn from the simulation's random source, so peers spawn identical
    /// crew.
    /// </summary>
    public override void Execute(
      GameRoot game,
      int playerIndex,
      MessengerID playerID,
      bool force = false)
    {
      CrewDoodadRules rules = (CrewDoodadRules) GameApp.Rules.GetDoodadRules(this.DoodadID);
      rules.SpawnAt(game.Sim, this.Location, this.Rotation, game.Sim.Rand, null, null, null, true);
    }
  }
}
