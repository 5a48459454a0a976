/*
 * Base state for placing a ship in press-drag-release steps. While the button is up, the spawn
 * point follows the mouse. While it is held, dragging away from that point sets the rotation.
 * Releasing spawns the ship if its bounding circle is clear of other ships. Spawning enqueues an
 * MPPlaceShipInput with the prototype, position, rotation, owner, name and any special components
 * from the subclass hook. Its Execute checks the spot again, clones the prototype into a real
 * ship, adds it, and selects it for the player who placed it. Subclasses supply the prototype
 * through SetShipPrototype and can override the rotation, special-component and after-placement
 * hooks.
 */
using Garvetix.Game.SelectionStates;
using Garvetix.Game.Multiplayer;
using Garvetix.Game;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships.Special;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Geometry;
using Halfling.Input;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using System.Collections.Generic;
using System;

#nullable disable

namespace Garvetix.Modes.Creative.SelectionStates;

internal class PlaceShipState : BaseSelectionState
{
  /// <summary>
  /// Ship rotation that is used unless GetShipRotation returns a value. It already has the flight
  /// direction subtracted.
  /// </summary>
  protected Direction _rotation;
  /// <summary>
  /// Spawn point. It follows the mouse until the button is pressed, then stays fixed while
  /// dragging.
  /// </summary>
  protected Vector2 _potentialShipLoc;
  private readonly ITextProvider _shipName;
  /// <summary>
  /// Set by a press while a prototype exists. Drag and release only act when it is set, so a press
  /// that began elsewhere does not rotate or spawn.
  /// </summary>
  private bool _pressedWhileValid;

  public event EventHandler<EventArgs> Executed;

  public Ship ShipPrototype { get; set; }

  public int? Allegiance { get; init; }

  public PlaceShipState(GameRoot game, Ship shipPrototype, ITextProvider shipName = null)
    : base(game)
  {
    if (game == null)
      throw new ArgumentNullException(nameof (game));
    this._shipName = shipName;
    this.SetShipPrototype(shipPrototype, false);
  }

  public void SetShipPrototype(Ship ship, bool disposeOld)
  {
    // Reassigning the same ship returns early, so it is not disposed while it is still in use.
    if (this.ShipPrototype == ship)
      return;
    if (disposeOld)
      this.ShipPrototype?.Dispose();
    this.ShipPrototype = ship;
    this.ShipPrototype?.UpdateBlueprintValidity();
    if (ship != null)
      this._rotation = -1.5707964f - ship.FlightDirection;
    else
      this._rotation = Direction.Zero;
  }

  public override void Input()
  {
    if (this.ShipPrototype == null)
      return;
    if (Inputs.Game.UseTool.WasPressed)
      this._pressedWhileValid = true;
    if ((bool) Inputs.Game.UseTool && this._pressedWhileValid)
    {
      Vector2 potentialShipLoc = this._potentialShipLoc;
      Vector2 worldMouseLoc = this.Sim.WorldMouseLoc;
      // Within one world unit of the spawn point (squared distance ≤ 1), the rotation is left
      // unchanged, so a tiny drag does not flip the ship.
      if ((double) potentialShipLoc.DistanceSquaredTo(ref worldMouseLoc) <= 1.0)
        return;
      // For example, dragging toward direction 1.0 with a flight direction of 0.5 gives a rotation
      // of 0.5, so the flight direction faces the mouse.
      this._rotation = this._potentialShipLoc.DirectionTo(ref worldMouseLoc) - (float) this.ShipPrototype.FlightDirection;
    }
    else if (Inputs.Game.UseTool.WasReleased && this._pressedWhileValid)
    {
      // An overlapping spot spawns nothing. Execute repeats this check when the input runs.
      if (!PlaceShipState.IsShipLocValid(this.Sim, PlaceShipState.GetShipCircle(this.ShipPrototype, this._potentialShipLoc)))
        return;
      this.SpawnShip();
    }
    else
      this._potentialShipLoc = this.Sim.WorldMouseLoc;
  }

  public override void OnDeselected() => this._pressedWhileValid = false;

  private async void SpawnShip()
  {
    // Invalid blueprints ask for confirmation unless the suppress key is held. Because this method
    // is async void, Input returns before the dialog is answered.
    if (!this.ShipPrototype.AreBlueprintsValid && !(bool) Inputs.General.SuppressConfirmation && await TwoButtonDialog.Show(Strings.GetText("CreativeMode/IllegalShipWarning")) != TwoButtonDialog.DialogResponse.OK)
      return;
    // A rotation from GetShipRotation wins over the drag rotation. The name comes from the text
    // provider, or otherwise from the prototype's metadata.
    PlaceShipState.MPPlaceShipInput input = new PlaceShipState.MPPlaceShipInput(this.ShipPrototype, this._potentialShipLoc, this.GetShipRotation() ?? this._rotation, this.GetShipPlayerIndex(), !(bool) Inputs.CreativeMode.SpawnNotReady, this._shipName?.Text ?? this.ShipPrototype.Metadata.PlainShipName, (bool) Inputs.Game.AppendSelection);
    this.CreateSpecialComponents(input.SpecialComponents);
    this.Game.NetManager.EnqueueInput((MPInput) input);
    this.OnShipPlaced();
    this.Executed?.Invoke((object) this, EventArgs.Empty);
  }

  private int GetShipPlayerIndex()
  {
    if (this.Allegiance.HasValue)
      return this.Allegiance.Value;
    int playerIndex = this.Game.LocalPlayerIndex;
    // With no local player index (a negative value), the ship goes to player 0.
    return playerIndex < 0 ? 0 : playerIndex;
  }

  protected virtual Direction? GetShipRotation() => new Direction?();

  protected virtual void CreateSpecialComponents(List<SpecialShipComponent> specialComponents)
  {
  }

  protected static Circle GetShipCircle(Ship shipPrototype, Vector2 loc)
  {
    // The ship's footprint is approximated by a circle with the blueprints' world bounding radius.
    return new Circle(ref loc, shipPrototype.BlueprintParts.WorldBoundingRadius);
  }

  protected static bool IsShipLocValid(SimRoot sim, Circle c)
  {
    return !sim.Ships.DetHasIntersectingWith<Circle>(c);
  }

  protected virtual void OnShipPlaced()
  {
    if ((bool) Inputs.Game.AppendSelection)
      return;
    this.Game.Gui.StateSelectionManager.ClearSelected();
  }

  [ReflectiveSerialization(Explicit = true)]
  [SerialDerivedType(TypeName = "PlaceShip")]
  public class MPPlaceShipInput : MPInput
  {
    /// <summary>
    /// Not serialized, so only the locally built input carries it.
    /// </summary>
    private readonly bool _localAppend;

    [Serialize(OverrideSerializer = typeof (WholeShipSerializer), OverrideDeserializer = typeof (WholeShipSerializer))]
    public Ship ShipPrototype { get; private set; }

    [Serialize]
    public Vector2 Center { get; private set; }

    [Serialize]
    public Direction Rotation { get; private set; }

    [Serialize]
    public int ShipPlayerIndex { get; private set; }

    [Serialize]
    public bool InitToMax { get; private set; }

    [Serialize]
    public string Name { get; private set; }

    [Serialize(ReadContentOnly = true)]
    public List<SpecialShipComponent> SpecialComponents { get; } = new List<SpecialShipComponent>();

    private MPPlaceShipInput()
    {
    }

    public MPPlaceShipInput(
      Ship shipPrototype,
      Vector2 center,
      Direction rotation,
      int shipPlayerIndex,
      bool initToMax,
      string name,
      bool localAppend)
    {
      this.ShipPrototype = shipPrototype;
      this.Center = center;
      this.Rotation = rotation;
      this.ShipPlayerIndex = shipPlayerIndex;
      this.InitToMax = initToMax;
      this.Name = name;
      this._localAppend = localAppend;
    }

    public override void Execute(
      GameRoot game,
      int playerIndex,
      MessengerID playerID,
      bool force = false)
    {
      // The spot is checked again because other inputs may have placed ships since this one was
      // queued. If it is now blocked, nothing is spawned.
      if (!PlaceShipState.IsShipLocValid(game.Sim, PlaceShipState.GetShipCircle(this.ShipPrototype, this.Center)))
        return;
      // Each spawned ship gets a fresh seed from the simulation's Rand.
      Ship ship = Ship.CloneFromBlueprints(this.ShipPrototype, this.ShipPlayerIndex, true, false, true, this.InitToMax, true, new ulong?(((Rand) game.Sim.Rand).UInt64()));
      ship.Metadata.PlainShipName = this.Name;
      ship.Rotation = this.Rotation;
      ship.WorldCenter = this.Center;
      foreach (SpecialShipComponent specialComponent in this.SpecialComponents)
        ship.AddSpecialComponent(specialComponent);
      game.Sim.Ships.Add(ship, true, true, false);
      // Only the peer whose player placed the ship changes its selection.
      if (!(playerID == game.NetManager.LocalPlayerID))
        return;
      if (this._localAppend)
        game.Sim.PlayerInput.SelectShip(ship, false);
      else
        game.Sim.PlayerInput.SelectSingleShip(ship, false);
      // Part selection is cleared so that only the new ship is selected.
      game.Sim.PlayerInput.ClearSelectedParts(false);
    }
  }
}
