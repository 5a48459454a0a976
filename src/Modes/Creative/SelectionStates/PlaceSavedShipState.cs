/*
 * Places a ship loaded from a ship file. Selecting the state starts an asynchronous blueprint load
 * and makes the result the prototype. The task field marks the latest load, so a load that
 * finishes after deselection or reselection is ignored.
 */
using Halfling.Gui.Components.Text;
using Garvetix.Game;
using Garvetix.Ships;
using Halfling.Gui.Dialogs;
using System;
using System.Threading.Tasks;

#nullable disable

namespace Garvetix.Modes.Creative.SelectionStates;

internal class PlaceSavedShipState : PlaceShipState
{
  private Task<Ship> _loadShipTask;

  public ShipFile ShipFile { get; }

  public PlaceSavedShipState(GameRoot game, ShipFile shipFile, ITextProvider shipName = null)
    : base(game, (Ship) null, shipName)
  {
    if (shipFile == null)
      throw new ArgumentNullException(nameof (shipFile));
    this.ShipFile = shipFile;
  }

  public override async void OnSelected()
  {
    Task<Ship> task;
    Ship ship;
    try
    {
      task = this.ShipFile.LoadShipBlueprintsAsync();
      this._loadShipTask = task;
      ship = await task;
    }
    catch (Exception ex)
    {
      // A failed load is shown in a dialog, and the prototype stays unset, so the base Input does
      // nothing.
      OneButtonDialog.Show(ex.Message);
      return;
    }
    // After deselection the field is null, and after reselection it holds a newer task. In either
    // case this result is not used.
    if (this._loadShipTask != task)
      return;
    this.SetShipPrototype(ship, true);
    this._loadShipTask = (Task<Ship>) null;
  }

  public override void OnDeselected()
  {
    base.OnDeselected();
    this._loadShipTask = (Task<Ship>) null;
    this.SetShipPrototype((Ship) null, true);
  }
}
