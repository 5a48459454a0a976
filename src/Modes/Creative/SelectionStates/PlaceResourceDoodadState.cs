/*
 * Creative tool that adds resources of the rule's type at the cursor when the tool button is
 * pressed. It first tries a storage or grid tile on a ship part under the cursor, then a nugget
 * under the cursor, and otherwise drops a new nugget at the mouse. Each path only enqueues a
 * networked input; the change itself happens in that input's Execute. GetResourceAmount sizes
 * every amount: 1 or 5 while a move key is held, and otherwise all the room available. Once a ship
 * part or a nugget is under the cursor the click is consumed, even if nothing can take more.
 */
using Garvetix.Game.SelectionStates;
using Garvetix.Game.Multiplayer;
using Garvetix.Game;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Special;
using Garvetix.Ships;
using Garvetix.Simulation.Doodads;
using Garvetix.Resources;
using Halfling.Geometry;
using Halfling.Input;
using Halfling.Network;
using Halfling.Serialization;
using System;
using Halfling.Random;
using Garvetix.Data;
using Garvetix.Input;
using Halfling;

#nullable disable

namespace Garvetix.Modes.Creative.SelectionStates;

internal class PlaceResourceDoodadState : BaseSelectionState
{
  public ResourceDoodadRules Rules { get; }

  public PlaceResourceDoodadState(GameRoot game, ResourceDoodadRules rules)
    : base(game)
  {
    if (rules == null)
      throw new ArgumentNullException(nameof (rules));
    this.Rules = rules;
  }

  public override void Input()
  {
    // The || chain sets the priority: ship first, then nugget, and a new ground nugget only when
    // both return false.
    if (!Inputs.Game.UseTool.WasPressed || this.PlaceInShip() || this.PlaceInNugget())
      return;
    // A new nugget holds at most MaxPerNugget. For example, MaxPerNugget 50 with Move5 held gives
    // 5.
    int quantity = PlaceResourceDoodadState.GetResourceAmount(this.Rules.ResourceTypeRules.MaxPerNugget);
    this.Game.NetManager.EnqueueInput((MPInput) new PlaceResourceDoodadState.MPPlaceResourceNuggetInput(this.Rules.ResourceType, this.Sim.WorldMouseLoc, quantity));
  }

  /// <summary>
  /// Returns false only when there is no ship or no part under the cursor. Any part hit returns
  /// true, so no nugget is dropped on top of a ship.
  /// </summary>
  private bool PlaceInShip()
  {
    Ship underPoint = this.Sim.Ships.FindUnderPoint(this.Sim.WorldMouseLoc);
    if (underPoint == null)
      return false;
    Part underWorldPoint = underPoint.Parts.GetPartUnderWorldPoint(this.Sim.WorldMouseLoc, PartRectType.Normal);
    if (underWorldPoint == null)
      return false;
    // Grid tile rectangles are in ship-local space, so the mouse point is moved into that space
    // first.
    Vector2 point = underPoint.TransformPointFromWorld(this.Sim.WorldMouseLoc);
    foreach (BaseResourceStorage byTypeOnPart in BaseResourceStorage.GetAllOfTypeOnPart(this.Rules.ResourceType, underWorldPoint))
    {
      switch (byTypeOnPart)
      {
        // A plain storage takes up to its remaining capacity. A full storage is skipped: the break
        // leaves the switch, and the loop moves on to the next storage.
        case ResourceStorage _:
          if (byTypeOnPart.RemainingCapacity <= 0)
            break;
          int storageAmount = PlaceResourceDoodadState.GetResourceAmount(byTypeOnPart.RemainingCapacity);
          this.Game.NetManager.EnqueueInput(new PlaceResourceDoodadState.MPAddResourcesToSinkInput(this.Rules.ResourceType, storageAmount, (IResourceSink) byTypeOnPart));
          return true;
        // A typed grid fills the first tile that contains the point and is below its maximum,
        // scanning row by row.
        case TypedResourceGrid typedResourceGrid:
          for (int y = 0; y < typedResourceGrid.GridHeight; ++y)
          {
            for (int x = 0; x < typedResourceGrid.GridWidth; ++x)
            {
              TypedResourceGrid.ResourceTile resourceTile = typedResourceGrid[x, y];
              if (resourceTile.Rect.Contains(ref point) && (double) resourceTile.Resources < (double) resourceTile.MaxResources)
              {
                // For example, a tile with MaxResources 10 holding 7 receives 3, or 1 while Move1
                // is held.
                int tileAmount = PlaceResourceDoodadState.GetResourceAmount(resourceTile.MaxResources - resourceTile.Resources);
                this.Game.NetManager.EnqueueInput(new PlaceResourceDoodadState.MPAddResourcesToSinkInput(this.Rules.ResourceType, tileAmount, (IResourceSink) resourceTile));
                return true;
              }
            }
          }
          break;
      }
    }
    // Flex grid tiles take a tile that has no resource type yet, or one that already holds this
    // type and is below its stack size.
    foreach (FlexResourceGrid flexResourceGrid in FlexResourceGrid.GetAllOnPart(underWorldPoint))
    {
      for (int y = 0; y < flexResourceGrid.GridHeight; ++y)
      {
        for (int x = 0; x < flexResourceGrid.GridWidth; ++x)
        {
          FlexResourceGrid.ResourceTile resourceTile = flexResourceGrid[x, y];
          if (resourceTile.Rect.Contains(ref point) && (!resourceTile.ResourceType.HasValue || !(resourceTile.ResourceType.Value != (ID<ResourceRules>) this.Rules.ResourceType) && resourceTile.Resources < resourceTile.ResourceTypeRules.MaxStackSize))
          {
            // The amount uses this rule's MaxStackSize. For example, a stack size of 20 with 15
            // held gives 5.
            int tileAmount = PlaceResourceDoodadState.GetResourceAmount(this.Rules.ResourceTypeRules.MaxStackSize - resourceTile.Resources);
            this.Game.NetManager.EnqueueInput(new PlaceResourceDoodadState.MPAddResourcesToSinkInput(this.Rules.ResourceType, tileAmount, (IResourceSink) resourceTile));
            return true;
          }
        }
      }
    }
    // Returning true here consumes the click even when no sink accepted anything.
    return true;
  }

  private bool PlaceInNugget()
  {
    Nugget nuggetUnderCursor = this.Sim.PlayerInput.GetNuggetUnderCursor();
    if (nuggetUnderCursor == null)
      return false;
    // A nugget of another type, or one already full, consumes the click without any change.
    if (nuggetUnderCursor.ResourceType != this.Rules.ResourceType || nuggetUnderCursor.Quantity >= nuggetUnderCursor.ResourceTypeRules.MaxPerNugget)
      return true;
    int quantity = PlaceResourceDoodadState.GetResourceAmount(nuggetUnderCursor.ResourceTypeRules.MaxPerNugget - nuggetUnderCursor.Quantity);
    this.Game.NetManager.EnqueueInput((MPInput) new PlaceResourceDoodadState.MPAddToNuggetInput(nuggetUnderCursor, quantity));
    return true;
  }

  /// <summary>
  /// Move1 is checked first, so it wins when both keys are held. With max 3, Move5 gives 3 and no
  /// modifier gives 3. With max 8, Move5 gives 5.
  /// </summary>
  internal static int GetResourceAmount(int max)
  {
    if ((bool) Inputs.Resources.Move1)
      return Mathx.Min(1, max);
    return (bool) Inputs.Resources.Move5 ? Mathx.Min(5, max) : max;
  }

  [ReflectiveSerialization(Explicit = true)]
  [SerialDerivedType(TypeName = "PlaceResourceNugget")]
  public class MPPlaceResourceNuggetInput : MPInput
  {
    [Serialize]
    public ID<ResourceRules> ResourceType { get; private set; }

    [Serialize]
    public int Quantity { get; private set; }

    [Serialize]
    public Vector2 Location { get; private set; }

    public MPPlaceResourceNuggetInput(
      ID<ResourceRules> resourceType,
      Vector2 loc,
      int quantity)
    {
      this.ResourceType = resourceType;
      this.Location = loc;
      this.Quantity = quantity;
    }

    public override void Execute(
      GameRoot game,
      int playerIndex,
      MessengerID playerID,
      bool force = false)
    {
      // Rotation is not serialized. It is drawn from the simulation's Rand when the input
      // executes.
      Direction rotation = ((Rand) game.Sim.Rand).Direction();
      Nugget nugget = new Nugget(this.ResourceType, this.Quantity, this.Location, rotation);
      game.Sim.Nuggets.AddNugget(nugget);
    }
  }

  [ReflectiveSerialization(Explicit = true)]
  [SerialDerivedType(TypeName = "AddResourcesToSink")]
  public class MPAddResourcesToSinkInput : MPInput
  {
    [Serialize]
    public ID<ResourceRules> ResourceType { get; private set; }

    [Serialize]
    public int Quantity { get; private set; }

    [Serialize]
    public IResourceSink Sink { get; private set; }

    public MPAddResourcesToSinkInput(
      ID<ResourceRules> resourceType,
      int quantity,
      IResourceSink sink)
    {
      if (sink == null)
        throw new ArgumentNullException(nameof (sink));
      this.ResourceType = resourceType;
      this.Quantity = quantity;
      this.Sink = sink;
    }

    public override void Execute(
      GameRoot game,
      int playerIndex,
      MessengerID playerID,
      bool force = false)
    {
      // The null-conditional call skips the transfer if Sink is null when the input executes.
      this.Sink?.ReceiveResources(this.ResourceType, this.Quantity, true, true);
    }
  }

  [ReflectiveSerialization(Explicit = true)]
  [SerialDerivedType(TypeName = "AddRToNugget")]
  public class MPAddToNuggetInput : MPInput
  {
    [Serialize]
    public Nugget Nugget { get; private set; }

    [Serialize]
    public int Quantity { get; private set; }

    public MPAddToNuggetInput(Nugget nugget, int quantity)
    {
      if (nugget == null)
        throw new ArgumentNullException(nameof (nugget));
      this.Nugget = nugget;
      this.Quantity = quantity;
    }

    public override void Execute(
      GameRoot game,
      int playerIndex,
      MessengerID playerID,
      bool force = false)
    {
      if (this.Nugget == null)
        return;
      // The quantity was computed when the input was queued, so the nugget may have changed since
      // then. Clamping keeps it at most MaxPerNugget. For example, with a maximum of 10, a nugget
      // holding 8 plus 5 gives 10.
      this.Nugget.Quantity = Mathx.Min(this.Nugget.Quantity + this.Quantity, this.Nugget.ResourceTypeRules.MaxPerNugget);
    }
  }
}
