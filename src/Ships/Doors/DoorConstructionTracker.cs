/*
 * Holds per-resource counts for a door being built or taken apart, in a weak table keyed by the
 * door so that a tracker lives as long as its door. Building adds resources through
 * ReceiveResources, up to what the door's rules require; once every requirement is met, the door
 * is removed and a new one is created in its place. Deconstruction starts with
 * InitForDeconstruction filling the counts to the full requirement. Crew then take one nugget at a
 * time until no count is positive, and then the door is removed. Only the stored counts are
 * serialized.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Garvetix;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Scripting;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Doors;

[ReflectiveSerialization(Explicit = true)]
internal class DoorConstructionTracker
{
	public Door Door { get; }

	[Serialize(Optional = true, ReadContentOnly = true, Alias = "StoredResources")]
	private readonly Dictionary<ID<ResourceRules>, int> _storedResources = new Dictionary<ID<ResourceRules>, int>();

	/// <summary>
	/// Entries do not keep their door alive, and each tracker is dropped along with its door.
	/// </summary>
	private static readonly ConditionalWeakTable<Door, DoorConstructionTracker> s_trackers = new ConditionalWeakTable<Door, DoorConstructionTracker>();

	private DoorConstructionTracker(Door door, bool fillResources)
	{
		Door = door;
		if (fillResources)
		{
			ValueTuple<ID<ResourceRules>, int>[] resources = Door.Rules.Resources;
			for (int i = 0; i < resources.Length; i++)
			{
				(ID<ResourceRules> type, int amount) = resources[i];
				_storedResources.Add(type, amount);
			}
		}
	}

	public static DoorConstructionTracker AttachConstructionTracker(Door door, bool fillResources = false)
	{
		if (door == null)
		{
			throw new ArgumentNullException("door");
		}
		DoorConstructionTracker tracker = new DoorConstructionTracker(door, fillResources);
		// ConditionalWeakTable.Add throws if the door already has a tracker, so a door can be
		// attached only once.
		s_trackers.Add(door, tracker);
		return tracker;
	}

	public int GetStoredResources(ID<ResourceRules> resourceType)
	{
		return _storedResources.GetCount(resourceType);
	}

	/// <summary>
	/// Types that the rules do not list need 0; the result goes negative only if more than the need
	/// is stored.
	/// </summary>
	public int GetRemainingResourcesNeeded(ID<ResourceRules> resourceType)
	{
		ValueTuple<ID<ResourceRules>, int>[] resources = Door.Rules.Resources;
		for (int i = 0; i < resources.Length; i++)
		{
			(ID<ResourceRules> type, int amountNeeded) = resources[i];
			if (type == resourceType)
			{
				int amountStored = _storedResources.GetCount(resourceType);
				return amountNeeded - amountStored;
			}
		}
		return 0;
	}

	public int ReceiveResources(ID<ResourceRules> resourceType, int amount, bool playSound)
	{
		int needed = GetRemainingResourcesNeeded(resourceType);
		// Example: the need is 10, 7 are stored and 5 are offered, so needed is 3 and only 3 are
		// stored and returned. If nothing is needed, nothing is stored.
		amount = Mathx.Min(amount, needed);
		if (amount > 0)
		{
			_storedResources.AddCount(resourceType, amount);
			if (playSound)
			{
				Door.PlayOneShotMediaEffects(resourceType.GetResourceRules().StackReceiveMediaEffects);
			}
			// Completion is checked only after a change, and it may replace the door.
			CheckCompleted();
		}
		return amount;
	}

	public void TakeResources(CrewSoul crew, bool playSound)
	{
		if (crew == null)
		{
			throw new ArgumentNullException("crew");
		}
		// Serves the first listed type that still has stock, at most one nugget's worth, and
		// overwrites whatever the crew was carrying.
		ValueTuple<ID<ResourceRules>, int>[] resources = Door.Rules.Resources;
		for (int i = 0; i < resources.Length; i++)
		{
			ID<ResourceRules> type = resources[i].Item1;
			int amountStored = _storedResources.GetCount(type);
			if (amountStored > 0)
			{
				int amountToTake = Mathx.Min(amountStored, type.GetResourceRules().MaxPerNugget);
				crew.CarriedResource = new CarriedResource(amountToTake, type);
				_storedResources.AddCount(type, -amountToTake);
				if (playSound)
				{
					Door.PlayOneShotMediaEffects(type.GetResourceRules().StackPickupMediaEffects);
				}
				break;
			}
		}
		// Runs even when nothing was taken, so calling this with empty storage removes the door.
		CheckDeconstructed();
	}

	public int GetRemainingDeconstructionPickups()
	{
		int count = 0;
		foreach (var (type, amount) in _storedResources)
		{
			if (amount > 0)
			{
				ResourceRules rules = type.GetResourceRules();
				// Ceiling division, one pickup per nugget: 25 stored with MaxPerNugget 10 gives
				// (25 + 9) / 10 = 3 pickups, which matches the 10, 10 and 5 that TakeResources
				// hands out.
				int pickups = (amount + rules.MaxPerNugget - 1) / rules.MaxPerNugget;
				count += pickups;
			}
		}
		return count;
	}

	/// <summary>
	/// Resets storage to exactly the door's full cost, so deconstruction gives back what building
	/// it needed.
	/// </summary>
	public void InitForDeconstruction()
	{
		_storedResources.Clear();
		ValueTuple<ID<ResourceRules>, int>[] resources = Door.Rules.Resources;
		for (int i = 0; i < resources.Length; i++)
		{
			(ID<ResourceRules> type, int amountNeeded) = resources[i];
			_storedResources[type] = amountNeeded;
		}
	}

	public static DoorConstructionTracker GetConstructionTracker(Door door)
	{
		if (s_trackers.TryGetValue(door, out var tracker))
		{
			return tracker;
		}
		throw new InvalidOperationException("Specified door does not have a DoorConstructionTracker.");
	}

	private void CheckCompleted()
	{
		ValueTuple<ID<ResourceRules>, int>[] resources = Door.Rules.Resources;
		for (int i = 0; i < resources.Length; i++)
		{
			(ID<ResourceRules> type, int amountNeeded) = resources[i];
			int amountStored = _storedResources.GetCount(type);
			if (amountStored < amountNeeded)
			{
				return;
			}
		}
		// The effect plays while the door is still on its ship. A new door with the same rules and
		// location replaces this one, and only the BuiltByPlayer bit is passed on; this tracker
		// stays with the removed door.
		Door.PlayOneShotMediaEffects(Door.Rules.ConstructionFinishedMediaEffects);
		Ship ship = Door.Ship;
		ship.Doors.RemoveDoor(Door);
		ship.Doors.CreateDoor(Door.Rules, Door.Location, (Door.Flags & DoorFlags.BuiltByPlayer) != 0);
	}

	private void CheckDeconstructed()
	{
		// Empty storage counts as deconstructed.
		foreach (int item in _storedResources.Values)
		{
			if (item > 0)
			{
				return;
			}
		}
		Door.PlayOneShotMediaEffects(Door.Rules.DeconstructionFinishedMediaEffects);
		Door.Ship.Doors.RemoveDoor(Door);
	}
}
