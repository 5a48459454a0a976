/*
 * Builds a symmetric Domination layout of spawn points, capture points and doodads inside a circle
 * sized from the rules. Generate feeds one seeded FastRand into TryGenerate until an attempt
 * returns a map, so the result is fixed by the seed and the rules. TryGenerate places spawns, then
 * lone capture points, then capture point sets, then doodads; IsValidLocation checks each
 * candidate against everything already in the three public lists, so earlier items constrain later
 * ones. Sets hold one copy per team, related by rotation about the origin or, on mirrored two-team
 * maps, by reflection across the vertical axis.
 */
using Garvetix.Data;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Random;

namespace Garvetix.Modes.Pvp.Domination
{
    internal class DominationMap
    {
        /// <summary>
        /// Attempt limit for one lone or set placement; reaching it makes that placement return
        /// null.
        /// </summary>
        const int MAX_TRIES = 100;

        public readonly List<CapturePoint> CapturePoints = new List<CapturePoint>();
        public readonly List<SpawnPoint> SpawnPoints = new List<SpawnPoint>();
        /// <summary>
        /// Each doodad copy keeps its rules, position, rotation and the seed shared by its whole
        /// set.
        /// </summary>
        public readonly List<(DoodadRules Rules, Vector2 Location, Direction Direction, ulong RandSeed)> Doodads = new List<(DoodadRules, Vector2, Direction, ulong)>();

        public static DominationMap Generate(DominationModeRules rules, DominationMapRules mapRules, DominationInit init)
        {
            var rand = new FastRand(init.RandSeed);
            DominationMap map;
            do
            {
                // A failed attempt keeps consuming the same random sequence, so the next try
                // differs but stays reproducible from init.RandSeed.
                map = TryGenerate(rand, rules, mapRules, init!);
            } while (map is null);

            return map;
        }

        static DominationMap? TryGenerate(FastRand rand, DominationModeRules rules, DominationMapRules mapRules, DominationInit init)
        {
            if (rules is null) throw new ArgumentNullException(nameof(rules));
            if (init is null) throw new ArgumentNullException(nameof(init));

            var map = new DominationMap();

            // prepare the different capture point type counts
            var cpCounts = (int[])mapRules.CapturePointTypeCounts.Clone();
            // The clones keep the shared rules arrays unchanged while counts are decremented
            // below; the cloned tuple array holds copies of the value tuples, so editing Item2
            // stays local.
            var cpStartingCounts = (int[])mapRules.StartingCapturePointTypeCountsPerTeam.Clone();
            var doodadCounts = (ValueTuple<ID<DoodadRules>, int>[]?)mapRules.DoodadTypeCounts?.Clone();
            var id = 0;

            // adjust the counts to make it easier for us to place the same capture points on every team
            for (int i = 0; i < cpCounts.Length; i++)
            {
                // Each count becomes a multiple of Teams plus exactly one lone point: 8 on 3 teams
                // has extra 2, drops to 6 and rises to 7, which later splits into one lone point
                // and two sets of three, while 7 stays 7.
                var extra = cpCounts[i] % mapRules.Teams;
                if (extra > 0)
                {
                    // 7 points on 3 teams -> 7 - 1 == 6 -> 2/2/1/1/1
                    // 6 points on 3 teams -> 2/2/2
                    cpCounts[i] -= extra;
                    cpCounts[i]++;
                }
                // we ignore starting counts because compliance isn't critical on those
            }
            if (doodadCounts is not null)
            {
                for (int j = 0; j < doodadCounts.Length; j++)
                {
                    // Doodads get no lone slot: 5 on 3 teams is cut to 3, a single set.
                    var extra = doodadCounts[j].Item2 % mapRules.Teams;
                    if (extra > 0)
                    {
                        doodadCounts[j].Item2 -= extra;
                    }
                }
            }

            // compute the rough size of the map and generate spawn points for each team
            var mapCircle = ComputeMapCircle(rules, cpCounts, mapRules.Teams);
            // Mirroring is only possible with two teams and is then a coin flip.
            var mirrored = mapRules.Teams == 2 && rand.Boolean();
            var type = rules.SpawnPointType;
            var team = 0;
            // Spawn copies come in rotation order, so team i sits i times 360/Teams degrees from
            // the first spawn, or at its reflection when mirrored; each one faces the map center.
            var spawnLocs = GetSpawnLocations(rand, mapCircle, mirrored, mapRules.Teams);
            foreach (var (loc, rot) in spawnLocs)
            {
                map.SpawnPoints.Add(new SpawnPoint(type, loc, loc.DirectionTo(mapCircle.Center), team));
                team++;
            }

            // generate the lone capture points
            using (var loneCpIndices = TempList<int>.Alloc())
            {
                for (int i = 0; i < cpCounts.Length; i++)
                {
                    // After the adjustment any nonzero remainder is exactly one, so each such type
                    // yields one lone point.
                    if (cpCounts[i] % mapRules.Teams > 0)
                    {
                        loneCpIndices.Add(i);
                        cpCounts[i]--;
                    }
                }

                rand.RandomizeOrder(loneCpIndices);

                foreach (var index in loneCpIndices)
                {
                    var rule = rules.CapturePointTypes[index];
                    // Lone points must lie on the symmetry, the vertical axis when mirrored or
                    // else the center itself; one failure discards the whole attempt.
                    var loc = map.GetLoneLocation(rand, mapCircle, rule.Radius, mirrored, rule.MinDistanceBuffer, true);
                    if (loc is null) return null;
                    // Lone points get team -1 and ignore starting counts; ids count up across lone
                    // and set points in placement order.
                    map.CapturePoints.Add(new CapturePoint(rule, loc.Value, -1, init, id++));
                }
            }

            // generate the other capture point sets
            using (var nonLoneCpIndices = TempList<int>.Alloc())
            {
                for (int i = 0; i < cpCounts.Length; i++)
                {
                    // Counts are now multiples of Teams, so each type adds count/Teams entries,
                    // e.g. 6 on 3 teams adds two sets.
                    while (cpCounts[i] > 0)
                    {
                        nonLoneCpIndices.Add(i);
                        cpCounts[i] -= mapRules.Teams;
                    }
                }

                rand.RandomizeOrder(nonLoneCpIndices);

                foreach (var index in nonLoneCpIndices)
                {
                    var rule = rules.CapturePointTypes[index];
                    var locs = map.GetSetLocations(rand, mapCircle, rule.Radius, mirrored, rule.MinDistanceBuffer, mapRules.Teams, true);
                    if (locs is null) return null;

                    // Copy i is rotated or reflected i steps from locs[0], just as spawn i is from
                    // spawn 0, so copy i goes to the team i steps after the one nearest locs[0],
                    // wrapping at Teams.
                    var firstTeam = map.GetClosestSpawnPoint(locs[0].Location).Team;
                    for (int i = 0; i < locs.Count; i++)
                    {
                        var (loc, rot) = locs[i];
                        // Only the first StartingCapturePointTypeCountsPerTeam sets of a type, in
                        // shuffled order, get owners; later sets of that type get -1.
                        var cpTeam = cpStartingCounts[index] > 0
                            ? (firstTeam + i) % mapRules.Teams
                            : -1;
                        map.CapturePoints.Add(new CapturePoint(rule, loc, cpTeam, init, id++));
                    }
                    cpStartingCounts[index]--;
                }
            }

            // generate doodad sets
            if (doodadCounts is not null)
            {
                using (var doodadIndices = TempList<int>.Alloc())
                {
                    for (int i = 0; i < doodadCounts.Length; i++)
                    {
                        while (doodadCounts[i].Item2 > 0)
                        {
                            doodadIndices.Add(i);
                            doodadCounts[i].Item2 -= mapRules.Teams;
                        }
                    }

                    rand.RandomizeOrder(doodadIndices);

                    foreach (var index in doodadIndices)
                    {
                        var rule = GameApp.Rules.GetDoodadRules(doodadCounts[index].Item1);
                        // Doodads use a near-zero spacing and no buffers, and a set that cannot be
                        // placed is dropped instead of failing the map.
                        var locs = map.GetSetLocations(rand, mapCircle, rule.SpawnRadius, mirrored, float.Epsilon, mapRules.Teams, false);
                        if (locs is not null)
                        {
                            // Drawn only after a successful placement; every copy in the set
                            // shares this seed.
                            var doodadRandSeed = rand.UInt64();
                            foreach (var (loc, rot) in locs)
                            {
                                map.Doodads.Add((rule, loc, rot, doodadRandSeed));
                            }
                        }
                    }
                }
            }

            return map;
        }

        /// <summary>
        /// Treats the summed AreaExpand values as a disc area and returns the radius of that disc
        /// at the origin, so an area of 100π gives radius 10. It uses the adjusted counts, whose
        /// indices must align with CapturePointTypes.
        /// </summary>
        static Circle ComputeMapCircle(DominationModeRules rules, int[] cpCounts, int teams)
        {
            var area = teams * rules.SpawnPointType.AreaExpand;
            for (int i = 0; i < cpCounts.Length; i++)
            {
                area += rules.CapturePointTypes[i].AreaExpand * cpCounts[i];
            }
            float radius = Mathx.Sqrt(area / Single.Pi);

            return new Circle(Vector2.Zero, radius);
        }

        Vector2? GetLoneLocation(Rand rand, Circle mapCircle, float radius, bool mirrored, float minDistance, bool useMinDistanceBuffer)
        {
            if (mirrored)
            {
                var tries = 0;
                Vector2 loc;
                do
                {
                    if (tries >= MAX_TRIES) return null;
                    // A point on the vertical line through the center reflects onto itself, so it
                    // needs no sibling.
                    loc = new Vector2(mapCircle.Center.X, mapCircle.Center.Y + rand.Single(-mapCircle.Radius, mapCircle.Radius));
                    tries++;
                } while (!IsValidLocation(new Circle(loc, radius), minDistance, Enumerable.Empty<(Vector2 Location, Direction Rotation)>(), useMinDistanceBuffer));

                return loc;
            }
            else
            {
                // Without mirroring only the rotation center maps onto itself, so it is the single
                // candidate and is tested once.
                var center = mapCircle.Center;
                return IsValidLocation(new Circle(center, radius), minDistance, Enumerable.Empty<(Vector2 Location, Direction Rotation)>(), useMinDistanceBuffer)
                    ? center : null;
            }
        }

        static List<(Vector2 Location, Direction Rotation)> GetSpawnLocations(Rand rand, Circle mapCircle, bool mirrored, int teams)
        {
            var locs = new List<(Vector2, Direction)>();

            // The first spawn sits on the circle edge; mirrored maps put it to the left so its
            // reflection lands on the right.
            var loc = mapCircle.FindPointAtDirection(mirrored ? Direction.Left : rand.Direction());
            locs.Add((loc, Direction.Zero));
            locs.AddRange(GetSiblingLocations(loc, Direction.Zero, mirrored, teams));

            return locs;
        }

        /// <summary>
        /// This overload generates "sets" (one item for each team) of capture points and doodads.
        /// </summary>
        List<(Vector2 Location, Direction Rotation)>? GetSetLocations(Rand rand, Circle mapCircle, float radius, bool mirrored, float minDistance, int teams, bool useMinDistanceBuffer)
        {
            var locs = new List<(Vector2 Location, Direction Rotation)>();
            Vector2 loc;
            Direction rot;

            var tries = 0;
            do
            {
                // Returns null after MAX_TRIES so TryGenerate can restart or, for doodads, skip
                // the set.
                if (tries >= MAX_TRIES) return null;
                loc = rand.PointInside(mapCircle);
                rot = rand.Direction();
                locs.Clear();
                // Siblings are recomputed for each candidate and checked alongside it, and the
                // primary must also lie at least minDistance from the center.
                locs.AddRange(GetSiblingLocations(loc, rot, mirrored, teams));
                tries++;
            } while (loc.DistanceTo(mapCircle.Center) < minDistance || !IsValidLocation(new Circle(loc, radius), minDistance, locs, useMinDistanceBuffer));

            // The primary goes first so callers treat locs[0] as the reference copy.
            locs.Insert(0, (loc, rot));

            return locs;
        }

        /// <summary>
        /// Rejects the candidate if it is closer than minDistance to any placed item or sibling
        /// copy; with useMinDistanceBuffer each existing point's own MinDistanceBuffer also
        /// applies, and doodads always enforce their SpawnRadius.
        /// </summary>
        bool IsValidLocation(Circle circle, float minDistance, IEnumerable<(Vector2 Location, Direction Rotation)> siblingLocs, bool useMinDistanceBuffer)
        {
            foreach (var point in CapturePoints)
            {
                var dist = point.Circle.DistanceTo(circle);
                if (dist < minDistance || (useMinDistanceBuffer && dist < point.Rules.MinDistanceBuffer))
                    return false;
            }
            foreach (var point in SpawnPoints)
            {
                var dist = point.Circle.DistanceTo(circle);
                if (dist < minDistance || (useMinDistanceBuffer && dist < point.Rules.MinDistanceBuffer))
                    return false;
            }
            foreach (var doodad in Doodads)
            {
                var d = new Circle(doodad.Location, doodad.Rules.SpawnRadius);
                var dist = d.DistanceTo(circle);
                if (dist < minDistance || dist < d.Radius)
                    return false;
            }
            foreach (var (loc, rot) in siblingLocs)
            {
                // Sibling copies share the candidate's radius, so a set whose copies crowd each
                // other is rejected.
                var circle2 = new Circle(loc, circle.Radius);
                var dist = circle.DistanceTo(circle2);
                if (dist < minDistance) return false;
            }

            return true;
        }

        static IEnumerable<(Vector2 Location, Direction Rotation)> GetSiblingLocations(Vector2 loc, Direction rot, bool mirrored, int teams)
        {
            if (mirrored)
            {
                // Reflection across the vertical axis, turned 180 degrees.
                yield return (new Vector2(-loc.X, loc.Y), rot + Angle.OneEighty);
            }
            else
            {
                // Copy i is turned i times 360/teams about the origin, e.g. 120 and 240 degrees
                // for three teams; one team yields nothing.
                var angle = (Angle)(Angle.ThreeSixty / teams);
                for (int i = 1; i < teams; i++)
                {
                    yield return (loc.RotateAroundOrigin(angle * i), rot + (angle * i));
                }
            }
        }

        SpawnPoint GetClosestSpawnPoint(Vector2 loc)
        {
            SpawnPoint? closest = null;
            var closestDist = Single.MaxValue;
            foreach (var point in SpawnPoints)
            {
                // Squared distance is enough for comparing; on ties the earlier spawn is kept.
                var dist = point.Location.DistanceSquaredTo(loc);
                if (dist < closestDist)
                {
                    closest = point;
                    closestDist = dist;
                }
            }

            return closest ?? throw new Exception("There were no spawn points.");
        }
    }
}
