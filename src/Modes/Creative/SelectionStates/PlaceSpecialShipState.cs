/*
 * Places a saved ship whose special components come from a callback supplied by the caller. When
 * the ship is spawned, the callback is called with the input's component list to fill.
 */
using Halfling.Gui.Components.Text;
using Garvetix.Game;
using Garvetix.Ships.Special;
using Garvetix.Ships;
using System;
using System.Collections.Generic;

#nullable disable

namespace Garvetix.Modes.Creative.SelectionStates;

internal class PlaceSpecialShipState : PlaceSavedShipState
{
  private readonly Action<List<SpecialShipComponent>> _specialComponentFactory;

  public PlaceSpecialShipState(
    GameRoot game,
    ShipFile shipFile,
    ITextProvider shipName,
    Action<List<SpecialShipComponent>> specialComponentFactory)
    : base(game, shipFile, shipName)
  {
    if (specialComponentFactory == null)
      throw new ArgumentNullException(nameof (specialComponentFactory));
    this._specialComponentFactory = specialComponentFactory;
  }

  protected override void CreateSpecialComponents(List<SpecialShipComponent> specialComponents)
  {
    this._specialComponentFactory(specialComponents);
  }
}
