/*
 * Lets the player place a saved ship that becomes an FTL gate aimed at one of the current map
 * node's connections. The connections are sorted by the direction from the current node to each
 * neighbour, and the rotate hotkey steps through that order. The chosen neighbour does three
 * things: it sets the ship's facing through GetShipRotation, it is named under the cursor, and it
 * is passed to an FtlGate special component that the base class attaches when the ship is spawned.
 * If the node has no connections, the ship is placed with the normal drag rotation and gets no
 * gate component.
 */
using Garvetix.Game.SelectionStates;
using Garvetix.GalaxyMap;
using Garvetix.Game.Multiplayer;
using Garvetix.Game;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships.Special;
using Garvetix.Ships;
using Garvetix.Simulation.Doodads;
using Garvetix.Modes.Creative.SelectionStates;
using Halfling;
using Halfling.Collections;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Gui;
using static Halfling.Extensions;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Serialization;
using System.Collections.Generic;
using System.Linq;
using System;
using static System.Math;
using Debug = Halfling.Diagnostics.Debug;
using Garvetix.Simulation;
using Garvetix.Data;

#nullable disable

namespace Garvetix.Modes.Creative.SelectionStates;

internal class PlaceFtlGateState : PlaceSavedShipState
{
  /// <summary>
  /// Index into the sorted connection list. It is stored wrapped, so repeated presses cycle through
  /// the list instead of growing without bound.
  /// </summary>
  private int _connectionIndex;

  public FtlGateDoodadRules Rules { get; }

  public PlaceFtlGateState(
    FtlGateDoodadRules rules,
    GameRoot game,
    ShipFile shipFile,
    ITextProvider shipName)
    : base(game, shipFile, shipName)
  {
    this.Rules = rules;
  }

  public override void Input()
  {
    if (Inputs.CreativeMode.RotateFtlGate.WasPressed)
    {
      ++this._connectionIndex;
      // Storing the wrapped value keeps the counter in range. With three connections, presses go
      // 1, 2, 0, 1 and so on. With no connections it becomes -1 again after every press.
      this._connectionIndex = this.GetConnectionIndex();
    }
    base.Input();
  }

  public override void DrawOverlay()
  {
    base.DrawOverlay();
    if (this.ShipPrototype == null)
      return;
    MapNode connectionNode = this.GetConnectionNode();
    if (connectionNode == null)
      return;
    BaseSelectionState.DrawTextUnderCursor(Strings.FormatText("CreativeMode/FtlGateConnectionFmt", (object) connectionNode.Name), true);
  }

  protected override Direction? GetShipRotation()
  {
    if (this.ShipPrototype == null)
      return new Direction?();
    MapNode connectionNode = this.GetConnectionNode();
    if (connectionNode == null)
      return new Direction?();
    Vector2 currentLoc = (this.Game.CurrentMapNode).Location;
    Vector2 connectionLoc = connectionNode.Location;
    Direction direction = currentLoc.DirectionTo(ref connectionLoc);
    // Subtracting the prototype's flight direction turns the wanted heading into a ship rotation,
    // so the ship's flight direction points at the connected node.
    return new Direction?(direction - (float) this.ShipPrototype.FlightDirection);
  }

  private int GetConnectionIndex()
  {
    // Returns -1 when there is nothing to connect to, which GetConnectionNode treats as no gate
    // target.
    return (this.Game.CurrentMapNode).Connections.Count <= 0 ? -1 : Mathx.Wrap(this._connectionIndex, (this.Game.CurrentMapNode).Connections.Count);
  }

  private MapNode GetConnectionNode()
  {
    int connectionIndex = this.GetConnectionIndex();
    if (connectionIndex < 0)
      return (MapNode) null;
    // Sorting a pooled copy by direction gives an order that does not depend on how Connections is
    // stored, so the same index picks the same neighbour on every frame. The using block returns
    // the list to the pool.
    using (TempList<MapNode> tempList = TempList<MapNode>.Alloc((IEnumerable<MapNode>) (this.Game.CurrentMapNode).Connections))
    {
      ((List<MapNode>) tempList).Sort(new Comparison<MapNode>(Compare));
      return ((List<MapNode>) tempList)[connectionIndex];
    }

    // Orders two neighbours by the direction from the current node to each of them.
    int Compare(MapNode n1, MapNode n2)
    {
      Vector2 location = this.Game.CurrentMapNode.Location;
      Vector2 location1 = n1.Location;
      Direction direction1 = location.DirectionTo(ref location1);
      location = this.Game.CurrentMapNode.Location;
      Vector2 location2 = n2.Location;
      return direction1.CompareTo(location.DirectionTo(ref location2));
    }
  }

  protected override void CreateSpecialComponents(List<SpecialShipComponent> specialComponents)
  {
    MapNode connectionNode = this.GetConnectionNode();
    if (connectionNode == null)
      return;
    specialComponents.Add((SpecialShipComponent) new FtlGate(connectionNode, this.Rules.JumpEffectsSource, this.Rules.ID));
  }
}
