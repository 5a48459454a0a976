/*
 * Watches a ship's parts and, in the fixed update after any part is added or removed, checks
 * whether the structure is still one connected piece. If it is not, each disconnected set is moved
 * into a newly created ship. Part changes only enable fixed updating, and FixedUpdate disables it
 * after one pass, so several changes before the next update cost a single contiguity check. During
 * a split, parts carry their doors, crew and fires to the new ship. The new ship then takes the
 * original's physics state, metadata, decals and, where it has command parts, a clone of its AI.
 * ShipSplitting fires as each ship is created and ShipSplit fires once its setup is finished.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Fires;
using Garvetix.Simulation;
using Halfling;
using Halfling.Collections;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Ships.Parts;

class StructureContiguityManager : CommonBaseContiguityManager<Part>
{
    public event Action<Ship, Ship> ShipSplitting;
    public event Action<Ship, Ship> ShipSplit;
    /// <summary>
    /// True only while SplitIntoNewShips is running, including while the split events are raised.
    /// </summary>
    public bool IsSplitting { get; private set; }

    public StructureContiguityManager(Ship ship)
        : base(ship, ship.Parts)
    {
        // Updating starts disabled; OnPartAdded and OnPartRemoving switch it on.
        FixedUpdateBucket = 8;
        FixedUpdatingEnabled = false;
        ship.Components.Add(this);
    }

    protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
    {
        UpdateContiguity();
        // The set holding the origin stays on this ship, so a split is needed only when other sets
        // exist.
        if (!IsContiguous)
        {
            SplitIntoNewShips();
        }
        // Disabled after one pass, so the check runs again only after the next part change.
        FixedUpdatingEnabled = false;
    }

    private void SplitIntoNewShips()
    {
        IsSplitting = true;
        using TempList<Ship> newShips = TempList<Ship>.Alloc();
        
        Ship _GetNewShip(int contiguityNum)
        {
            // The origin set never gets a new ship, so numbers above it shift down by one to index
            // newShips without a gap; with origin 1, sets 0, 2 and 3 map to slots 0, 1 and 2.
            if (contiguityNum > OriginContiguityNumber) contiguityNum--;
            while (contiguityNum >= newShips.Count) newShips.Add(null);
            if (newShips[contiguityNum] is { } ship) return ship;
            // Each new ship is created lazily, once per contiguity number, from an empty clone
            // with a random 64-bit value. It is registered with the simulation before
            // ShipSplitting fires.
            newShips[contiguityNum] = ship = Ship.CloneEmptyFrom(Ship, Rand.UInt64());
            Sim.Ships.Add(ship);
            ship.Metadata.CopyPartMetadataFrom(Ship.Metadata);
            ship.Roles.CopyRolesFrom(Ship.Roles);
            ship.SelfInvulnerable = Ship.SelfInvulnerable;
            ShipSplitting?.Invoke(Ship, ship);
            return ship;
        }

        using TempList<ContiguousPartsSet<Part>> contiguousSets = TempList<ContiguousPartsSet<Part>>.Alloc();
        using TempList<Part> movingParts = TempList<Part>.Alloc();
        using TempList<ShipCrew> movingCrew = TempList<ShipCrew>.Alloc();
        using TempList<Door> movingDoors = TempList<Door>.Alloc();
        using TempList<Fire> movingFires = TempList<Fire>.Alloc();
        // The sets are copied into a temp list before any part moves, so iteration does not read
        // the part collection while that collection is being changed.
        contiguousSets.AddRange(GetAllSets());

        foreach (var set in contiguousSets)
        {
            if (set.ContiguityNumber == OriginContiguityNumber) continue;
            var shipToMove = _GetNewShip(set.ContiguityNumber);
            movingParts.AddRange(set);
            
            foreach (var part in movingParts)
            {
                if (part.CrewPresent is not null)
                    movingCrew.AddRange(part.CrewPresent);
                movingDoors.AddRange(part.GetDoors());
                movingFires.AddRange(part.GetFires());

                // removeDoors: false leaves the doors in place so the loop below can move them
                // explicitly from one ship's door list to the other.
                Ship.Parts.RemovePart(part, PartsManager.CrewAction.None, destroyed: false, removeDoors: false);
                part.Flags &= ~PartFlags.InShipPartsList;
                
                shipToMove.Parts.AddPart(part);
                
                foreach (var door in movingDoors)
                {
                    Ship.Doors.RemoveDoor(door);
                    shipToMove.Doors.AddDoor(door);
                }

                movingDoors.Clear();
                
                foreach (var crew in movingCrew)
                {
                    // Only crew whose home ship is the old ship have their assignment moved; all
                    // crew present on the part change ship.
                    if (crew.Soul.HomeShip == Ship)
                    {
                        Ship.Crew.UnassignCrew(crew.Soul);
                        shipToMove.Crew.AssignCrew(crew.Soul);
                    }
                    Ship.Crew.RemoveCrew(crew, false);
                    shipToMove.Crew.AddCrew(crew);
                }

                movingCrew.Clear();

                foreach (var fire in movingFires)
                {
                    shipToMove.Fires.AddFire(fire);
                }
                movingFires.Clear();
            }

            movingParts.Clear();
        }

        // After all transfers, crew still assigned to the original ship are released from jobs
        // that now belong to another ship; each new ship does the same below.
        foreach (var crew in Ship.Crew.Assigned)
        {
            var job = crew.Job;
            if (job != null && job.Ship != Ship)
                job.UnassignCrew(crew);
        }
        
        Ship.Physics.ForceUpdateFixtures();
        
        // Only the origin set remains here, so the state is marked contiguous without recomputing.
        MarkAsContiguous();
        
        foreach (var ship in newShips)
        {
            foreach (var crew in ship.Crew.Assigned)
            {
                var job = crew.Job;
                if (job != null && job.Ship != ship)
                    job.UnassignCrew(crew);
            }

            ship.MatchBlueprintsToPhysical(true);
            for (var i = 0; i < ship.DecalLayers.Length; i++)
            {
                ship.DecalLayers[i].CopyDecalsFrom(Ship.DecalLayers[i]);
            }

            ship.Metadata.CopyAestheticsFrom(Ship.Metadata);
            ship.Physics.ForceUpdateFixtures();

            var body = ship.Physics.Body;
            var orig = Ship.Physics.Body;
            body.Position = orig.Position;
            body.Rotation = orig.Rotation;
            // Each piece takes the original body's velocity at its own centre, so a piece from a
            // spinning ship keeps the linear speed that point had.
            body.LinearVelocity = orig.GetLinearVelocityFromWorldPoint(body.WorldCenter);
            body.AngularVelocity = orig.AngularVelocity;

            ship.Physics.PhysicsWrapper.CopyInterpolationFrom(Ship.Physics.PhysicsWrapper);

            ship.Metadata.FlightDirection = Ship.Metadata.FlightDirection;
            ship.Metadata.DefaultAttackRadius = Ship.Metadata.DefaultAttackRadius;
            ship.Metadata.DefaultAttackRotation = Ship.Metadata.DefaultAttackRotation;
            ship.Metadata.DefaultAttackFollowAngle = Ship.Metadata.DefaultAttackFollowAngle;
            ship.Metadata.CullPartMetadata();

            // AI is cloned only for pieces that have command parts, and only when the original
            // ship has an AI.
            if (ship.Commands.HasCommandParts && Ship.AI != null)
                ship.AI = Ship.AI.Clone();
            
            ship.StructureContiguity.MarkAsContiguous();
            ShipSplit?.Invoke(Ship, ship);
        }

        // The simulation mode is told once, with the whole list, after every new ship is set up.
        Sim.Mode.OnShipSplit(Ship, newShips);

        IsSplitting = false;
    }

    protected override void OnPartAdded(Part part)
    {
        base.OnPartAdded(part);
        FixedUpdatingEnabled = true;
    }

    protected override void OnPartRemoving(Part part)
    {
        base.OnPartRemoving(part);
        FixedUpdatingEnabled = true;
    }
}
