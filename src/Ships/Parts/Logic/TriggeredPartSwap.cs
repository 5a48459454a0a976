/*
 * Replaces a part with another part when a named trigger component fires. It works out the new
 * part's health fraction and can gather the stored resources by type. It then maps the new part's
 * location from the rules into ship cells, removes the old part, creates the new one, fills its
 * storages from the gathered amounts and moves the player's selection over. Health, resources and
 * the target rectangle are all taken from the old part before it is removed.
 */
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Parts.Resources;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using System;
using System.Linq;

namespace Garvetix.Ships.Parts.Logic
{
  internal class TriggeredPartSwap : PartComponent
  {
    private IPartComponentTrigger _trigger;

    public TriggeredPartSwap(TriggeredPartSwapRules rules) : base(rules) => Rules = rules;

    public TriggeredPartSwapRules Rules { get; }

    protected sealed override void OnAddedToPart(Part part)
    {
      _trigger = part.GetComponent<IPartComponentTrigger>(Rules.Trigger);
      _trigger.Triggered += OnTriggered;
    }

    protected sealed override void OnRemovedFromPart(Part part)
    {
      _trigger.Triggered -= OnTriggered;
      _trigger = null;
    }

    private void OnTriggered(object sender, EventArgs e)
    {
      // Ignores a trigger that fires after the component has left its part.
      if (this.Part == null)
        return;

      Ship currentShip = this.Ship;

      // Calculate new health
      float healthF = Rules.NewPartHealthFraction.GetValue(this.Part);
      // Multiplies by the old part's current health share, e.g. a fraction of 1 with 30 of 120
      // health gives 0.25.
      if (Rules.InheritHealthFraction)
        healthF *= (float)Part.Health / Part.Rules.MaxHealth;

      // Copy resources (temporarily)
      TempDictionary<ID<ResourceRules>, int> tempStoredResources = null;
      if (Rules.InheritResources)
      {
        tempStoredResources = TempDictionary<ID<ResourceRules>, int>.Alloc();

        // Amounts of the same resource type are summed, e.g. two storages holding 40 and 25 give
        // 65.
        foreach (ResourceStorage resourceStorage in this.Part.Components.OfType<ResourceStorage>())
        {
          tempStoredResources.TryGetValue(resourceStorage.Rules.ResourceType, out int currentAmount);
          currentAmount += resourceStorage.Resources;
          tempStoredResources[resourceStorage.Rules.ResourceType] = currentAmount;
        }
      }

      // Calculate new position
      if (!currentShip.Rules.PartsByID.TryGetValue(Rules.NewPartID, out PartRules newPartRules))
        throw new InvalidOperationException($"Part '{Part.Rules.ID}' has a TriggeredPartSwap to '{Rules.NewPartID}' which does not exist.");

      // The rules location and the new part's size at its rotation form a rectangle in the old
      // part's frame, which is then mapped into ship cells using the old part's location, rotation
      // and flip.
      IntVector2 newLocation = Rules.NewPartLocation;
      IntRect newRect = new IntRect(newLocation, newPartRules.GetSize(Rules.NewPartRotation));
      IntRect newShipRect = this.Part.Rules.GetShipRelativeRect(newRect, this.Part.Location, this.Part.Rotation, this.Part.FlipX);

      // Remove prior part
      currentShip.Parts.RemovePart(this.Part, Rules.CrewAction, destroyed: false, removeDoors: false);

      // Create new part
      bool builtByPlayer = (Part.Flags & PartFlags.BuiltByPlayer) != 0;
      // Rotation adds modulo 4, e.g. 3 plus 2 gives 1; flip is XORed, so a flipped part with
      // NewPartFlip set comes out unflipped. The built-by-player flag carries over.
      Part newPart = currentShip.Parts.CreatePart(newPartRules, newShipRect.Location, (this.Part.Rotation + Rules.NewPartRotation) % 4, this.Part.FlipX != Rules.NewPartFlip, builtByPlayer: builtByPlayer);
      // Scales the new part's starting health; the int cast truncates, e.g. 200 at 0.25 gives 50.
      newPart.Health = (int)(newPart.Health * healthF);

      // Return resources stored
      if (Rules.InheritResources)
      {
        foreach (BaseResourceStorage resourceStorage in newPart.Components.OfType<BaseResourceStorage>())
        {
          // Storages are filled in enumeration order up to their free space, e.g. 65 stored going
          // into one that needs 50 leaves 15 for the next; amounts still left after the loop are
          // not placed.
          int neededResources = resourceStorage.MaxResources - resourceStorage.Resources;

          if (neededResources > 0)
          {
            tempStoredResources.TryGetValue(resourceStorage.ResourceType, out int storedResources);

            if (storedResources > 0)
            {
              int movedResources = Mathx.Min(neededResources, storedResources);
              resourceStorage.AddResources(movedResources);

              storedResources -= movedResources;
              tempStoredResources[resourceStorage.ResourceType] = storedResources;
            }
          }
        }

        tempStoredResources.Dispose();
        tempStoredResources = null;
      }

      // Update Player selection
      if (currentShip.Sim.PlayerInput.DeselectPart(this.Part))
        currentShip.Sim.PlayerInput.SelectPart(newPart);
    }
  }
}
