/*
 * Holds every built-in ship rule and answers lookups and filtered queries over them.
 * Deserialization fills the ship list, and then the constructor indexes each ship under its ID and
 * each alias in OtherIDs, failing on any collision. GetMatchingShips is the shared filter.
 * HasMatchingShips repeats its logic but stops at the first hit, while the random and
 * looping-index pickers collect the matches in a pooled temporary list and pick one. Enumeration
 * and the integer indexer follow list order, in which aliases do not appear.
 */
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Factions;
using Halfling;
using Halfling.Pooling;

namespace Garvetix.Data;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class BuiltinShipsDatabase : IEnumerable<BuiltinShipRules>
{
    /// <summary>
    /// Keys include aliases, so it can hold more entries than _ships; ID equality ignores case, so
    /// names that differ only in case collide.
    /// </summary>
    private readonly Dictionary<ID<BuiltinShipRules>, BuiltinShipRules> _shipsByID = new();

    [Serialize(Alias = ""), ParallelDeserialize, PortableHash]
    private readonly List<BuiltinShipRules> _ships;

    /// <summary>
    /// Throws KeyNotFoundException for an unknown ID; TryGetShip or HasShip avoid that when the ID
    /// may be absent.
    /// </summary>
    public BuiltinShipRules this[ID<BuiltinShipRules> id] => _shipsByID[id];
    public BuiltinShipRules this[int index] => _ships[index];
    public int Count => _ships.Count;

    [GenericConstructor]
    protected BuiltinShipsDatabase(GenericSerialReader reader, ProgressTracker? pt)
    {
        reader.ReflectiveRead(this);

        foreach (var ship in _ships)
        {
            // The primary ID is added before the aliases, so any alias equal to an earlier key,
            // including this ship's own ID, also throws.
            if (!_shipsByID.TryAdd(ship.ID, ship))
            {
                throw new DeserializeException($"Duplicate built-in ship ID '{ship.ID}'.");
            }

            if (ship.OtherIDs != null)
            {
                foreach (var id in ship.OtherIDs)
                {
                    if (!_shipsByID.TryAdd(id, ship))
                    {
                        throw new DeserializeException($"Duplicate built-in ship ID '{ship.ID}'.");
                    }
                }
            }
        }
    }

    public bool HasShip(ID<BuiltinShipRules> id) => _shipsByID.ContainsKey(id);

    public bool TryGetShip(ID<BuiltinShipRules> id, [MaybeNullWhen(false)] out BuiltinShipRules bsr) => _shipsByID.TryGetValue(id, out bsr);

    /// <summary>
    /// Appends matches to the caller's list in list order without clearing it. Each non-null filter
    /// must pass. Factions and tags each need at least one match, so an empty sequence rejects
    /// every ship, and the ranges include both ends.
    /// </summary>
    public void GetMatchingShips(List<BuiltinShipRules> ships, IEnumerable<ID<FactionRules>>? factions = null, Range<int>? tier = null, Range<int>? difficulty = null, IEnumerable<ID<BuiltinShipTag>>? tags = null)
    {
        if (ships == null)
        {
            throw new ArgumentNullException(nameof(ships));
        }

        for (int ii = 0; ii < _ships.Count; ii++)
        {
            BuiltinShipRules rules = _ships[ii];

            if (factions != null)
            {
                bool hasFaction = false;
                foreach (var factionID in factions)
                {
                    if (rules.Faction == factionID)
                    {
                        hasFaction = true;
                        break;
                    }
                }

                if (!hasFaction)
                {
                    continue;
                }
            }

            // SpawnTier overrides Tier when set: Tier 5 with SpawnTier 3 passes a 2..4 range. If
            // both are null the lifted comparisons below are false, so the ship passes any tier
            // range; a null Difficulty behaves the same way.
            int? rulesTier = rules.SpawnTier ?? rules.Tier;
            if (tier.HasValue)
            {
                if (rulesTier < tier.Value.Min)
                {
                    continue;
                }

                if (rulesTier > tier.Value.Max)
                {
                    continue;
                }
            }

            if (difficulty.HasValue)
            {
                if (rules.Difficulty < difficulty.Value.Min)
                {
                    continue;
                }

                if (rules.Difficulty > difficulty.Value.Max)
                {
                    continue;
                }
            }

            // A ship with null Tags fails whenever a tag filter is given.
            if (tags != null)
            {
                bool hasTag = false;
                if (rules.Tags != null)
                {
                    foreach (var tag in tags)
                    {
                        if (rules.Tags.Contains(tag))
                        {
                            hasTag = true;
                            break;
                        }
                    }
                }

                if (!hasTag)
                {
                    continue;
                }
            }

            ships.Add(rules);
        }
    }
    
    /// <summary>
    /// Uses the same filters as GetMatchingShips but returns true at the first ship that passes,
    /// without building a list; it returns false when the database is empty.
    /// </summary>
    public bool HasMatchingShips(IEnumerable<ID<FactionRules>>? factions = null, Range<int>? tier = null, Range<int>? difficulty = null, IEnumerable<ID<BuiltinShipTag>>? tags = null)
    {
        for (int ii = 0; ii < _ships.Count; ii++)
        {
            BuiltinShipRules rules = _ships[ii];

            if (factions != null)
            {
                bool hasFaction = false;
                foreach (var factionID in factions)
                {
                    if (rules.Faction == factionID)
                    {
                        hasFaction = true;
                        break;
                    }
                }

                if (!hasFaction)
                {
                    continue;
                }
            }

            int? rulesTier = rules.SpawnTier ?? rules.Tier;
            if (tier.HasValue)
            {
                if (rulesTier < tier.Value.Min)
                {
                    continue;
                }

                if (rulesTier > tier.Value.Max)
                {
                    continue;
                }
            }

            if (difficulty.HasValue)
            {
                if (rules.Difficulty < difficulty.Value.Min)
                {
                    continue;
                }

                if (rules.Difficulty > difficulty.Value.Max)
                {
                    continue;
                }
            }

            if (tags != null)
            {
                bool hasTag = false;
                foreach (var tag in tags)
                {
                    if (rules.Tags != null && rules.Tags.Contains(tag))
                    {
                        hasTag = true;
                        break;
                    }
                }

                if (!hasTag)
                {
                    continue;
                }
            }

            return true;
        }

        return false;
    }
    
    /// <summary>
    /// Returns null when nothing matches; otherwise rand picks among the matches, so the result
    /// follows the state of the random source.
    /// </summary>
    public BuiltinShipRules? GetRandomMatchingShip(Rand rand, IEnumerable<ID<FactionRules>>? factions = null, Range<int>? tier = null, Range<int>? difficulty = null, IEnumerable<ID<BuiltinShipTag>>? tags = null)
    {
        if (rand == null)
        {
            throw new ArgumentNullException(nameof(rand));
        }

        // The using returns the pooled list on exit; only the chosen element leaves the method.
        using var ships = TempList<BuiltinShipRules>.Alloc();
        GetMatchingShips(ships, factions, tier, difficulty, tags);

        if (ships.Count > 0)
        {
            return rand.SelectElement(ships);
        }

        return null;
    }

    /// <summary>
    /// The choice depends only on index and the matches: the index is passed to Mathx.Wrap with
    /// bounds 0 and Count - 1 of the filtered list, so the same index can give a different ship
    /// when the filters change how many ships match.
    /// </summary>
    public BuiltinShipRules? GetMatchingShipAtLoopingIndex(int index, IEnumerable<ID<FactionRules>>? factions = null, Range<int>? tier = null, Range<int>? difficulty = null, IEnumerable<ID<BuiltinShipTag>>? tags = null)
    {
        using var ships = TempList<BuiltinShipRules>.Alloc();
        GetMatchingShips(ships, factions, tier, difficulty, tags);

        if (ships.Count > 0)
        {
            return ships[Mathx.Wrap(index, 0, ships.Count - 1)];
        }

        return null;
    }

    /// <summary>
    /// Both enumerators walk _ships, so each ship is visited once however many aliases it has.
    /// </summary>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _ships.GetEnumerator();

    public IEnumerator<BuiltinShipRules> GetEnumerator() => _ships.GetEnumerator();
}
