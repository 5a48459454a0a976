/*
 * Runs a list of spawners over a simulation and answers later queries about what they placed.
 * Generate seeds a SpawnedObjectCollection with caller-supplied locations, then runs each spawner
 * whose conditions pass against a one-element parent tree at rootLoc. The collection, the cousins
 * list, rand and the batch and fleet counters are shared by all spawners in that call.
 * SpawnedObjectCollection keeps objects per tag in the order they were added, and its search
 * methods pick one or several by that order, by distance or by shuffle, filtered by faction.
 * SpawnedObjectSearch is the serialized form of a single-object query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.ObjectText;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;
using Bullet = Garvetix.Bullets.Bullet;
using Garvetix.Data;
using static Garvetix.Generators.Simulation.SimSpawner;
using Garvetix.Simulation.Stasis;
using Halfling.Geometry;
using System.IO.Compression;
using Garvetix.Modes.Career;
using Garvetix.Modes;
using Garvetix.Factions;
using System.Collections;
using Geometry = Halfling.Geometry;

namespace Garvetix.Generators.Simulation;


[ReflectiveSerialization( Explicit = true ) ]
[ReflectiveEditing( Explicit = true) ]
[TrackMultipleReferences]
[ReflectivePortableHashing( Explicit = true ) ]
class SimulationGenerator
{
    /// <summary>
    /// Run in array order with one shared collection and one shared rand, so reordering entries
    /// changes both what earlier entries have recorded and which random draws each entry gets.
    /// </summary>
    [Serialize]
    [PortableHash]
    [Editable]
    public SimSpawner[] Spawners;

    public void Generate( 
        SimRoot sim, 
        Rand rand, 
        bool loadInstantly, 
        Vector2 rootLoc = default,
        float areaRadius = 0,
        Dictionary<ID<SimObjectSpawner>, List<Circle>> extraTagLocs = null )
    {
        // Both are checked up front because every spawner receives them.
        if ( sim is null ) throw new ArgumentNullException( nameof( sim ) );
        if ( rand is null ) throw new ArgumentNullException( nameof( rand ) );

        // The root entry is the top-level parent: a zero-radius circle at rootLoc, and the only
        // parent spawners see at this level.
        var root = new List<SpawnedObject>();
        root.Add( new( rootLoc ) );

        var cousins = new List<SpawnedObject>();
        var spawnedObjects = new SpawnedObjectCollection();

        // Pre-seeds tag lists with bare locations so searches on those tags can find them before
        // any spawner runs; these entries have no ship, ID, batch, fleet or faction, so
        // faction-filtered searches skip them.
        if ( extraTagLocs is not null )
        {
            foreach ( var (tag, locs) in extraTagLocs )
            {
                if ( !spawnedObjects.TryGetValue( tag, out var list ) )
                    spawnedObjects.Add( tag, list = new() );

                foreach ( var loc in locs )
                    list.Add( new( loc ) );
            }
        }

        // Both counters start at zero for each Generate call and are passed by ref, so numbering
        // continues across spawners instead of restarting for each one.
        uint nextBatchNum = 0;
        uint nextFleetNum = 0;
        foreach ( var spawner in Spawners )
        {
            // A spawner without Conditions always runs; conditions are tested with parent index 0
            // and the root location.
            if ( spawner.Conditions?.CheckConditions( sim, 0, rootLoc ) ?? true )
            {
                spawner.Spawn( sim, rand, root, 0, ref nextBatchNum, ref nextFleetNum, loadInstantly, cousins, spawnedObjects, areaRadius );
                
            }
        }
    }
}


partial class SpawnedObjectCollection : Dictionary<ID<SimObjectSpawner>, List<SpawnedObject>>
{
    public Modes.Career.Missions.Mission PrevMission { get; set; }

    /// <summary>
    /// Same lookup as TryFindObject, but finding nothing is an error: throws
    /// InvalidOperationException naming the search.
    /// </summary>
    public SpawnedObject FindObject( SpawnedObjectSearch search, Vector2 loc, Rand rand, IReadOnlyCollection<ID<FactionRules>> enemyFactions = null )
    {
        if ( search is null ) throw new ArgumentNullException( nameof( search ) );
        if ( TryFindObject( search, loc, rand, out var soc, enemyFactions ) )
        {
            return soc;
        }

        throw new InvalidOperationException( $"No objects exist yet matching search {search}." );
    }

    /// <summary>
    /// The first object of the search's tag, in the search's order (oldest, newest, nearest to
    /// loc, or shuffled with rand), that passes its faction filters. False when none does.
    /// </summary>
    public bool TryFindObject( SpawnedObjectSearch search, Vector2 loc, Rand rand, out SpawnedObject found, IReadOnlyCollection<ID<FactionRules>> enemyFactions = null )
    {
        if ( search is null ) throw new ArgumentNullException( nameof( search ) );
        found = null;
        // A missing or empty tag list returns false before any faction check, so
        // OnlyOpposingFactions without enemyFactions does not throw in that case.
        if ( !TryGetValue( search.Tag, out var objectsList ) || objectsList.Count == 0 )
            return false;

        IEnumerable<SpawnedObject> candidates;
        // The switch only picks the candidate order; the loop below returns the first candidate
        // that passes the filters. An unknown mode throws ArgumentOutOfRangeException.
        switch ( search.Mode )
        {
            case SpawnedObjectSearchMode.First:
                candidates = objectsList;
                break;
            case SpawnedObjectSearchMode.Latest:
                candidates = Enumerable.Reverse( objectsList );
                break;
            case SpawnedObjectSearchMode.Nearest:
                // Squared distance gives the same order as true distance without square roots;
                // OrderBy is stable, so equal distances keep the order they were added in.
                candidates = objectsList.OrderBy( so => so.Location.Center.DistanceSquaredTo( loc ) );
                break;
            case SpawnedObjectSearchMode.Random:
                // Shuffles a copy so the stored list keeps its order for later searches.
                var shuffled = new List<SpawnedObject>( objectsList );
                rand.RandomizeOrder( shuffled );
                candidates = shuffled;
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        foreach ( var so in candidates )
        {
            // Objects with no faction fail both filters; when both filters are set an object must
            // pass each.
            if ( search.OnlyOpposingFactions )
            {
                // Thrown only once a candidate is reached, so whether it fires depends on the tag
                // having entries.
                if ( enemyFactions is null )
                    throw new InvalidOperationException( "OnlyOpposingFactions was enabled but is unsupported in this context." );
                if ( !(so.Faction is { } f && enemyFactions.Contains( f )) )
                    continue;
            }
            if ( search.OnlyFactions is not null && !(so.Faction is { } of && search.OnlyFactions.Contains( of )) )
                continue;
            found = so;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Iterator method: nothing runs, including the null check, until the result is enumerated, and
    /// each enumeration runs it again, reshuffling in Random mode with fresh draws from rand.
    /// </summary>
    public IEnumerable<SpawnedObject> FindObjects( MultiSpawnedObjectSearch search, Vector2 loc, Rand rand, IReadOnlyCollection<ID<FactionRules>> enemyFactions = null )
    {
        if ( search is null ) throw new ArgumentNullException( nameof( search ) );

        // looks at the last max spawned
        if ( !TryGetValue( search.Tag, out var objectsList ) || objectsList.Count == 0 )
            yield break;

        var maxSqrDist = search.Distance.Squared();

        // Same faction rules as TryFindObject: an object with no faction fails either filter, and
        // OnlyOpposingFactions without enemyFactions throws on the first object checked.
        bool filterFaction( SpawnedObject so )
        {
            if ( search.OnlyOpposingFactions )
            {
                if ( enemyFactions is null )
                    throw new InvalidOperationException( "OnlyOpposingFactions was enabled but is unsupported in this context." );

                if ( !(so.Faction is { } f
                       && enemyFactions.Contains( f )) )
                    return false;
            }

            if ( search.OnlyFactions is not null )
            {
                if ( !(so.Faction is { } f
                       && search.OnlyFactions.Contains( f )) )
                    return false;
            }
            return true;
        }

        switch ( search.Mode )
        {
            case SpawnedObjectSearchMode.First:
                {
                    // Max bounds how many entries are examined, not how many are returned: with
                    // Max 3 and the second entry rejected by a filter, at most two objects come
                    // back.
                    int cnt = Mathx.Min( objectsList.Count, search.Max );

                    uint? soBatchNum = null;
                    uint? soFleetNum = null;

                    for ( int searchInd = 0; searchInd < cnt; ++searchInd )
                    {
                        var so = objectsList[searchInd];
                        if ( !filterFaction( so ) )
                            continue;

                        // The first accepted object fixes the batch; later objects must share it,
                        // and objects with no batch number are skipped. The batch is recorded
                        // before the fleet check, so an object then rejected for its fleet still
                        // fixes the batch.
                        if ( search.LimitToBatch )
                        {
                            if ( so.BatchNum is not { } bNum )
                                continue;

                            if ( soBatchNum is { } gBNum )
                                if ( bNum != gBNum )
                                    continue;

                            soBatchNum = bNum;
                        }

                        // Same scheme for fleets: the first object reaching this point with a
                        // fleet number fixes the fleet for the rest of the scan.
                        if ( search.LimitToFleet )
                        {
                            if ( so.FleetNum is not { } fNum )
                                continue;

                            if ( soFleetNum is { } gFNum )
                                if ( gFNum != fNum )
                                    continue;

                            soFleetNum = fNum;
                        }

                        yield return so;
                    }
                }
                break;

            case SpawnedObjectSearchMode.Latest:
                {
                    int cnt = Mathx.Min( objectsList.Count, search.Max );

                    uint? soFleetNum = null;
                    uint? soBatchNum = null;

                    for ( int searchInd = 0; searchInd < cnt; ++searchInd )
                    {
                        // Walks back from the end of the list, so with Max 2 the two most recently
                        // added entries are examined, newest first.
                        var so = objectsList[objectsList.Count - searchInd - 1];
                        if ( !filterFaction( so ) )
                            continue;

                        if ( search.LimitToBatch )
                        {
                            if ( so.BatchNum is not { } bNum )
                                continue;

                            if ( soBatchNum is { } gBNum )
                                if ( bNum != gBNum )
                                    continue;

                            soBatchNum = bNum;
                        }

                        if ( search.LimitToFleet )
                        {
                            if ( so.FleetNum is not { } fNum )
                                continue;

                            if ( soFleetNum is { } gFNum )
                                if ( gFNum != fNum )
                                    continue;

                            soFleetNum = fNum;
                        }

                        yield return so;
                    }
                }
                break;

            case SpawnedObjectSearchMode.Nearest:
                {
                    // Sorts a copy so the stored list keeps its order. Sorting by Length gives the
                    // same order as the squared distance used in TryFindObject, but List.Sort is
                    // not stable, so ties may come back in any order.
                    objectsList = new List<SpawnedObject>( objectsList );
                    objectsList.Sort( ( a, b ) =>
                    {
                        return (a.Location.Center - loc).Length.CompareTo( (b.Location.Center - loc).Length );
                    } );

                    // Counted after sorting, so Max examines the nearest Max entries to loc.
                    int cnt = Mathx.Min( objectsList.Count, search.Max );

                    uint? soBatchNum = null;
                    uint? soFleetNum = null;

                    for ( int searchInd = 0; searchInd < cnt; ++searchInd )
                    {
                        var so = objectsList[searchInd];
                        if ( !filterFaction( so ) )
                            continue;

                        if ( search.LimitToBatch )
                        {
                            if ( so.BatchNum is not { } bNum )
                                continue;

                            if ( soBatchNum is { } gBNum )
                                if ( bNum != gBNum )
                                    continue;

                            soBatchNum = bNum;
                        }

                        if ( search.LimitToFleet )
                        {
                            if ( so.FleetNum is not { } fNum )
                                continue;

                            if ( soFleetNum is { } gFNum )
                                if ( gFNum != fNum )
                                    continue;

                            soFleetNum = fNum;
                        }

                        yield return so;
                    }
                }
                break;

            case SpawnedObjectSearchMode.Random:
                {
                    // Shuffles a copy, as TryFindObject does, so the stored order is untouched.
                    objectsList = new( objectsList );
                    rand.RandomizeOrder( objectsList );

                    int cnt = Mathx.Min( objectsList.Count, search.Max );

                    uint? soBatchNum = null;
                    uint? soFleetNum = null;

                    for ( int searchInd = 0; searchInd < cnt; ++searchInd )
                    {
                        var so = objectsList[searchInd];
                        if ( !filterFaction( so ) )
                            continue;

                        if ( search.LimitToBatch )
                        {
                            if ( so.BatchNum is not { } bNum )
                                continue;

                            if ( soBatchNum is { } gBNum )
                                if ( bNum != gBNum )
                                    continue;

                            soBatchNum = bNum;
                        }

                        if ( search.LimitToFleet )
                        {
                            if ( so.FleetNum is not { } fNum )
                                continue;

                            if ( soFleetNum is { } gFNum )
                                if ( gFNum != fNum )
                                    continue;

                            soFleetNum = fNum;
                        }

                        yield return so;
                    }
                }
                break;

            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}

/// <summary>
/// Serialized query for one object; Mode defaults to Latest and OnlyOpposingFactions to false when
/// the data omits them.
/// </summary>
[ReflectiveSerialization( Explicit = true ) ]
[ReflectivePortableHashing( Explicit = true ) ]
class SpawnedObjectSearch
{
    [Serialize]
    [PortableHash]
    public ID<SimObjectSpawner> Tag { get; set; }

    [Serialize( Optional = true )]
    [PortableHash]
    public SpawnedObjectSearchMode Mode { get; set; } = SpawnedObjectSearchMode.Latest;

    [Serialize( Optional = true ) ]
    [PortableHash]
    public HashSet<ID<FactionRules>> OnlyFactions { get; set; }

    [Serialize( Optional = true )]
    [PortableHash]
    public bool OnlyOpposingFactions { get; set; } = false;


    /// <summary>
    /// A bare field node is shorthand for a search by tag alone, keeping the default Mode and no
    /// faction filters; any other node is read field by field.
    /// </summary>
    [ObjectTextConstructor]
    protected SpawnedObjectSearch( ObjectTextSerializer s, IOTNode node )
    {
        if ( node is OTFieldNode f )
            Tag = s.Read<ID<SimObjectSpawner>>( f );
        else
            s.ReflectiveRead( node, this );
    }

    /// <summary>
    /// OnlyFactions is not printed, so two searches that differ only in it give the same text.
    /// </summary>
    public override string ToString()
    {
        return $"{{{nameof( Mode )}: {Mode}, {nameof( Tag )}: {Tag}, {nameof(OnlyOpposingFactions)}: {OnlyOpposingFactions}}}";
    }
}
