/*
 * Places ships built by a ship generator instead of loaded from a file. Selecting the state,
 * pressing the randomize hotkey and placing a ship each build a fresh ship. The fresh ship is
 * cloned from its blueprints into the prototype, and the generated original is then disposed.
 * Deselecting disposes the current prototype, because this state owns the ships it generates.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Game;
using Garvetix.Generators.Ships;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships.Special;
using Garvetix.Ships;
using Halfling;
using Halfling.Collections;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Gui;
using static Halfling.Extensions;
using Halfling.Geometry;
using Halfling.Input;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Serialization;
using System;
using Garvetix.Simulation;

#nullable disable

namespace Garvetix.Modes.Creative.SelectionStates;

internal class PlaceGeneratedShipState : PlaceShipState
{
  private readonly ShipGenerator _generator;

  public PlaceGeneratedShipState(
    GameRoot game,
    ShipGenerator generator,
    ITextProvider shipName = null)
    : base(game, (Ship) null, shipName)
  {
    if (generator == null)
      throw new ArgumentNullException(nameof (generator));
    this._generator = generator;
  }

  public override void OnSelected()
  {
    base.OnSelected();
    this.Randomize();
  }

  public override void OnDeselected()
  {
    base.OnDeselected();
    this.SetShipPrototype((Ship) null, true);
  }

  public override void NoInput()
  {
    base.NoInput();
    // Hotkeys are read in both NoInput and Input, so the randomize key works in either call.
    this.HandleHotkeys();
  }

  public override void Input()
  {
    base.Input();
    this.HandleHotkeys();
  }

  private void HandleHotkeys()
  {
    if (!Inputs.CreativeMode.Randomize.WasPressed)
      return;
    this.Randomize();
  }

  private void Randomize()
  {
    Ship generatedShip = new Ship(this._generator.ShipRules, Strings.GetText("Misc/DefaultShipName"), 0);
    // The generated ship only serves as a source for the clone. The finally block disposes it even
    // if generation or cloning throws.
    try
    {
      this._generator.GenerateShipInstantly(generatedShip, App.Rand, false, false, false);
      Ship prototype = Ship.CloneFromBlueprints(generatedShip, 0);
      this.SetShipPrototype(prototype, true);
    }
    finally
    {
      generatedShip.Dispose();
    }
  }

  /// <summary>
  /// Every placement rolls a new ship, so the next click places a different design.
  /// </summary>
  protected override void OnShipPlaced() => this.Randomize();
}
