using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships;
using Halfling;
using Halfling.Serialization;
using System;
using System.Collections.Generic;

namespace Garvetix.Simulation.Stasis;

/// <summary>
/// What a ship held when it went into stasis: its resources and storage, and the looks of its
/// crew. While the ship is in stasis, trades and crew transfers change the memory instead of the
/// ship (MetaShip); when it spawns again, <see cref="RestoreResources"/> puts the remembered
/// cargo and crew back into the freshly loaded ship.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
internal class StoredResourcesMemory
{
    /// <summary>
    /// Units held of each type, on board and carried by the crew.
    /// </summary>
    [Serialize] private readonly Dictionary<ID<ResourceRules>, int> _resources = new();

    /// <summary>
    /// The storage set aside for each type.
    /// </summary>
    [Serialize] private readonly Dictionary<ID<ResourceRules>, int> _typedCapacities = new();

    /// <summary>
    /// Storage that takes any type; what a type holds beyond its own storage fills it.
    /// </summary>
    [Serialize] private int _untypedCapacity;

    /// <summary>
    /// The appearance of each remembered crew member, oldest first.
    /// </summary>
    [Serialize] private readonly List<uint> _crewAppearanceSeeds = new();

    [Serialize] private int _crewCapacity;

    /// <summary>
    /// The allegiance the crew is created with again.
    /// </summary>
    [Serialize] private int _playerIndex;

    public int CrewCount => _crewAppearanceSeeds.Count;

    public int CrewCapacity => _crewCapacity;

    public StoredResourcesMemory(Ship ship, bool saveCrew)
    {
        if (ship == null)
            throw new ArgumentNullException(nameof(ship));

        // Resource types are numbered from 1; type i + 1 sits at index i.
        for (int i = 0; i < ID<ResourceRules>.Count; i++)
        {
            var resourceType = (ID<ResourceRules>)(i + 1);
            int held = ship.Resources.GetResourceTotal(resourceType);
            if (held > 0)
                _resources.Add(resourceType, held);
            int capacity = ship.Resources.GetCapacityTotal(resourceType, false, false, true, null, MPValueType.Confirmed);
            if (capacity > 0)
                _typedCapacities.Add(resourceType, capacity);
        }
        _untypedCapacity = ship.Resources.GetCapacityTotal(null, true, true, true, null, MPValueType.Confirmed);

        _crewCapacity = ship.Crew.TotalCrewCapacity;
        _playerIndex = ship.Metadata.PlayerIndex;
        if (saveCrew)
        {
            foreach (CrewSoul soul in ship.Crew.Assigned)
                _crewAppearanceSeeds.Add(soul.AppearanceSeed);
        }
    }

    /// <summary>
    /// Puts the remembered resources, and crew with the remembered looks, into a ship loaded
    /// without them. Whatever no longer fits stays behind.
    /// </summary>
    public void RestoreResources(Ship ship)
    {
        if (ship == null)
            throw new ArgumentNullException(nameof(ship));

        foreach (var (resourceType, count) in _resources)
            ship.Resources.AddResources(resourceType, count);

        var souls = new Queue<CrewSoul>(_crewAppearanceSeeds.Count);
        foreach (uint seed in _crewAppearanceSeeds)
            souls.Enqueue(new CrewSoul(null, seed, 0, _playerIndex));
        ship.Crew.CreateCrewsAtRandomParts(Mathx.Min(souls.Count, ship.Crew.RemainingCrewCapacity), souls);
    }

    /// <summary>
    /// Stores up to amount units, as far as the type's own storage and the free untyped storage
    /// allow, and returns how many were stored.
    /// </summary>
    public int AddResources(ID<ResourceRules> resourceType, int amount)
    {
        if (amount <= 0)
            return 0;

        _resources.TryGetValue(resourceType, out int held);
        _typedCapacities.TryGetValue(resourceType, out int typedCapacity);
        int free = Mathx.Max(typedCapacity - held, 0) + Mathx.Max(_untypedCapacity - GetUntypedUsed(), 0);
        int added = Mathx.Min(amount, free);
        if (added > 0)
            _resources[resourceType] = held + added;
        return added;
    }

    /// <summary>
    /// Takes up to amount units away and returns how many were taken.
    /// </summary>
    public int RemoveResources(ID<ResourceRules> resourceType, int amount)
    {
        if (amount <= 0 || !_resources.TryGetValue(resourceType, out int held))
            return 0;

        int removed = Mathx.Min(amount, held);
        if (held - removed > 0)
            _resources[resourceType] = held - removed;
        else
            _resources.Remove(resourceType);
        return removed;
    }

    /// <summary>
    /// Fills the totals of the types stations trade, as MetaShip does for a live ship: the
    /// untyped storage under the default type, and for each traded type what is held and its
    /// own storage. Add throws when the dictionaries already hold one of these types.
    /// </summary>
    public void GetTotalResources(Dictionary<ID<ResourceRules>, int> resources, Dictionary<ID<ResourceRules>, int> capacities)
    {
        if (resources == null)
            throw new ArgumentNullException(nameof(resources));
        if (capacities == null)
            throw new ArgumentNullException(nameof(capacities));

        capacities.Add(default, _untypedCapacity);
        foreach (var resourceRule in GameApp.Rules.CareerMode.TradeRoutes.StationResourceTradeDeltas)
        {
            _resources.TryGetValue(resourceRule.ResourceType, out int held);
            _typedCapacities.TryGetValue(resourceRule.ResourceType, out int capacity);
            resources.Add(resourceRule.ResourceType, held);
            capacities.Add(resourceRule.ResourceType, capacity);
        }
    }

    /// <summary>
    /// Takes crew looks from the sequence while there is room for them, and returns how many were
    /// taken. The sequence is read only as far as needed, so looks that do not fit are left in it.
    /// </summary>
    public int AddCrew(IEnumerable<uint> appearanceSeeds)
    {
        if (appearanceSeeds == null)
            throw new ArgumentNullException(nameof(appearanceSeeds));

        int added = 0;
        if (CrewCount >= _crewCapacity)
            return added;
        foreach (uint seed in appearanceSeeds)
        {
            _crewAppearanceSeeds.Add(seed);
            added++;
            if (CrewCount >= _crewCapacity)
                break;
        }
        return added;
    }

    /// <summary>
    /// Removes up to amount crew, the last added first, and returns how many were removed. Each
    /// removed crew member goes into soulCache, when one is given, as a soul with its looks.
    /// </summary>
    public int RemoveCrew(int amount, Queue<CrewSoul>? soulCache = null)
    {
        int removed = 0;
        while (removed < amount && _crewAppearanceSeeds.Count > 0)
        {
            uint seed = _crewAppearanceSeeds[^1];
            _crewAppearanceSeeds.RemoveAt(_crewAppearanceSeeds.Count - 1);
            soulCache?.Enqueue(new CrewSoul(null, seed, 0, _playerIndex));
            removed++;
        }
        return removed;
    }

    /// <summary>
    /// The untyped storage in use: what each type holds beyond its own storage.
    /// </summary>
    private int GetUntypedUsed()
    {
        int used = 0;
        foreach (var (resourceType, held) in _resources)
        {
            _typedCapacities.TryGetValue(resourceType, out int typedCapacity);
            used += Mathx.Max(held - typedCapacity, 0);
        }
        return used;
    }
}
