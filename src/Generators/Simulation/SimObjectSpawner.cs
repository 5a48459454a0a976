using Garvetix.Factions;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.Stasis;
using Garvetix.Modes.Career;
using Garvetix.Ships.Special;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling;

namespace Garvetix.Generators.Simulation;

[ReflectiveSerialization(Explicit = true)]
[SerialBaseType(Explicit = true, ValueFieldName = "")]
[TrackMultipleReferences]
[ReflectivePortableHashing(Explicit = true)]
internal abstract partial class SimObjectSpawner : SimSpawner
{
	[Serialize(Optional = true), PortableHash]
	public float SpawnChance = 1;
	#region Batching

	[ThreadStatic]
	protected static ID<FactionRules>? s_synchronizedFaction;

	[ThreadStatic]
	protected static int s_synchronizeFactionsCount;

	[ThreadStatic]
	protected static int? s_synchronizedAllegiance;

	[ThreadStatic]
	protected static int s_synchronizedAllegianceCount;

	#endregion // Batching

	#region Spawning

	/// <summary>
	/// Spawns the objects for one calculated location and adds them to the given list.
	/// </summary>
	protected abstract void DoSpawn(
		SimRoot sim,
		Rand rand,
		int wholeSpawnSeed,
		int index,
		int totalCount,
		object spawnData,
		Vector2 loc,
		List<SpawnedObject> parentTree,
		SpawnedObjectCollection spawnedObjects,
		float areaRadius,
		bool loadInstantly,
		List<(ObjectID? VanillaObjectID, Ship ShipData, StasisSpawner StasisSpawner, int? InitialHP)> spawned
	);

	/// <summary>
	/// Spawns the objects at the given root location and attaches the sub spawners each result to the given parent tree.
	/// </summary>
	/// <param name="sim">The simulation.</param>
	/// <param name="rand">The RNG.</param>
	/// <param name="parentTree">The path of parents up the spawn tree.</param>
	/// <param name="nextBatchNum">The next unique batch number.</param>
	/// <param name="nextFleetNum">The next unique fleet or group number.</param>
	/// <param name="cousins">The path of spawned objects from the same tree (other than the parents).</param>
	protected sealed override void DoSpawn(
		SimRoot sim,
		Rand rand,
		List<SpawnedObject> parentTree,
		ref uint nextBatchNum,
		ref uint nextFleetNum,
		bool loadInstantly,
		List<SpawnedObject> cousins,
		SpawnedObjectCollection spawnedObjects,
		float areaRadius
	)
	{
		if(sim == null)
			throw new ArgumentNullException(nameof(sim));
		if(rand == null)
			throw new ArgumentNullException(nameof(rand));
		if(parentTree == null)
			throw new ArgumentNullException(nameof(parentTree));
		if(cousins == null)
			throw new ArgumentNullException(nameof(cousins));
		if(spawnedObjects == null)
			throw new ArgumentNullException(nameof(spawnedObjects));

		// Rolled before any counters or lists change, so a skipped spawner leaves shared state
		// untouched; a chance of 0 or less never spawns.
		if(SpawnChance <= 0 || rand.Single() > SpawnChance)
			return;

		// Counts nested spawners that share one faction; the last to finish clears the shared
		// pick, so decrements at the end must match these increments.
		if(SynchronizeFactions)
			s_synchronizeFactionsCount++;

		if(SynchronizeAllegiance)
			s_synchronizedAllegianceCount++;

		using var siblings = TempList<SpawnedObject>.Alloc();

		List<Vector2> rootLocations = GetRootLocations(RootLocation, sim, rand, parentTree, spawnedObjects);
		float extraDist = GetDynamicValue(AddDistance, parentTree, areaRadius);

		// A random slice offset applies only when slices are used over a full circle, so even
		// slices do not always start at the same direction.
		Direction sliceOffset = SpawnsPerSlice > 0 && Angle.Width == Halfling.Geometry.Angle.ThreeSixty
			? rand.Direction()
			: Direction.Zero;

		// Drawn once so every DoSpawn call in this pass shares one seed, while each call still
		// gets its own index.
		int wholeSpawnSeed = rand.Int32();
		var locationsSpawnDataRadii = new List<(Vector2 Location, object SpawnData, float Radius)>();
		// Records each placeholder with the list it went into, so all of them can be removed once
		// every location is found.
		var bidirectionalNewSpawns = new List<(SpawnedObject Spawned, List<SpawnedObject> Cousins)>();
		foreach(Vector2 rootLoc in rootLocations)
		{
			int count = GetCount(sim, rand, parentTree, areaRadius);
			for(int i = 0; i < count; i++)
			{
				object spawnData = GetSpawnData(sim, i, count, rand);
				float radius = GetRadius(sim, rand, spawnData);
				Vector2? loc = GetLocation(sim, i, count, rand, spawnData, radius, rootLoc, extraDist, sliceOffset, parentTree, cousins, siblings, spawnedObjects, areaRadius);
				// Stops spawning at this root once no valid location is found, since later spawns
				// would face the same or a tighter space.
				if(loc == null)
				{
					if(SuppressLocationAssertions)
						break;

					break;
				}

				Vector2 location = loc.Value;
				var circle = new Circle(ref location, radius);
				var spawned = new SpawnedObject(circle);
				locationsSpawnDataRadii.Add((location, spawnData, radius));
				// Placeholder circles go into siblings, cousins and tags right away so that later
				// candidates in this pass keep their distance from them.
				siblings.Add(spawned);
				cousins.Add(spawned);
				bidirectionalNewSpawns.Add((spawned, cousins));
				if(Tags != null && Tags.Count > 0)
				{
					foreach(ID<SimObjectSpawner> tagID in Tags)
					{
						if(!spawnedObjects.TryGetValue(tagID, out List<SpawnedObject> tagged))
							spawnedObjects.Add(tagID, tagged = new());
						tagged.Add(spawned);
						bidirectionalNewSpawns.Add((spawned, tagged));
					}
				}
			}
		}

		// Apply sorting now that we've got a pool to apply it across (altering the order of which are found first).
		if(SortByDistanceToSpawnPoint)
		{
			if(sim.Game.Mode is CareerGameModeManager mode)
			{
				var origin = mode.GetMapNodeData(sim.MapNode).SpawnPoint;
				locationsSpawnDataRadii.Sort((s1, s2) => s1.Location.DistanceSquaredTo(ref origin).CompareTo(s2.Location.DistanceSquaredTo(ref origin)));
			}
		}

		// Removes the placeholder circles so that only the real objects built below remain in the
		// shared lists.
		foreach(var (spawnedObj, parents) in bidirectionalNewSpawns)
		{
			// Each entry names its own list, so removal does not touch bidirectionalNewSpawns.
			parents.Remove(spawnedObj); // Should have no effect on the container being iterated.
		}

		// One batch number for the whole pass, but each location takes its own fleet number.
		uint batchNum = nextBatchNum++;
		for(int i = 0; i < locationsSpawnDataRadii.Count; i++)
		{
			var (loc, data, radius) = locationsSpawnDataRadii[i];
			using var spawnedBatch = TempList<(ObjectID? VanillaObjectID, Ship ShipData, StasisSpawner StasisSpawner, int? InitialHP)>.Alloc();
			DoSpawn(sim, rand, wholeSpawnSeed, i, locationsSpawnDataRadii.Count, data, loc, parentTree, spawnedObjects, areaRadius, loadInstantly, spawnedBatch); // Issue spawning anything that we calculated above.
			SpawnedObject firstSpawned = null;
			uint fleetNum = nextFleetNum++;
			foreach(var objectData in spawnedBatch)
			{
				// Ship results carry their own shape; other results reuse the computed circle at
				// this location.
				SpawnedObject result = objectData.ShipData != null
					? new(objectData.ShipData, batchNum, fleetNum)
					: new(new Circle(ref loc, radius), objectData.VanillaObjectID, objectData.StasisSpawner, batchNum, fleetNum, objectData.InitialHP);

				if(firstSpawned == null)
					firstSpawned = result;

				cousins.Add(result);
				if(Tags != null && Tags.Count > 0)
				{
					foreach(ID<SimObjectSpawner> tagID in Tags)
					{
						if(!spawnedObjects.TryGetValue(tagID, out List<SpawnedObject> tagged))
							spawnedObjects.Add(tagID, tagged = new());
						tagged.Add(result);
					}
				}
			}

			// Sub spawners attach to the first object from this location, so a location that
			// produced nothing gets no children.
			if(SubSpawners != null && firstSpawned != null)
			{
				using var siblingSpawns = TempList<SpawnedObject>.Alloc();
				// Pushed before the sub spawners run and popped after, so Parent and Grandparent
				// root modes resolve against this object.
				parentTree.Add(firstSpawned);
				List<SimSpawner> spawns = new(SubSpawners.Where(ss => ss.Conditions?.CheckConditions(sim, i, loc) ?? true));
				if(RandomSubSpawnerCount.HasValue)
				{
					Range<int> r = RandomSubSpawnerCount.Value;
					using var possibleSpawns = TempFloatRouletteWheel<SimSpawner>.Alloc();
					foreach(var spawner in SubSpawners)
					{
						if(spawner.Conditions?.CheckConditions(sim, i, loc) ?? true)
							possibleSpawns.Add(spawner, 1f / spawner.RandomWeight);
					}
					// If the roll is at least the number of eligible spawners, all of them run.
					int maxCount = rand.Int32(r);
					while(spawns.Count > maxCount)
					{
						spawns.Remove(possibleSpawns.RemoveRandom(rand).Object);
					}
				}
				foreach(var spawner in spawns)
				{
					spawner.Spawn(sim, rand, parentTree, i, ref nextBatchNum, ref nextFleetNum, loadInstantly, siblingSpawns, spawnedObjects, areaRadius);
				}
				parentTree.RemoveAt(parentTree.Count - 1);
			}
		}

		// Only the outermost synchronized spawner clears the shared pick, so nested ones reuse it.
		if(SynchronizeAllegiance)
		{
			s_synchronizedAllegianceCount--;
			if(s_synchronizedAllegianceCount == 0)
				s_synchronizedAllegiance = null;
		}
		if(SynchronizeFactions)
		{
			s_synchronizeFactionsCount--;
			if(s_synchronizeFactionsCount == 0)
				s_synchronizedFaction = null;
		}
	}

	/// <summary>
	/// Gets the number of times we'll attempt to spawn things at each root location.
	/// </summary>
	/// <param name="sim">The simulation.</param>
	/// <param name="rand">The RNG.</param>
	/// <param name="parentTree">The path of parents up the spawn tree.</param>
	/// <param name="areaRadius">The radius of the area this is spawning in.</param>
	/// <returns>The maximum number of spawned groups per root location, as a non-negative number.</returns>
	protected virtual int GetCount(SimRoot sim, Rand rand, List<SpawnedObject> parentTree, float areaRadius)
	{
		// Both bounds are scaled and rounded up; for example Count 1..3 with multiplier 1.5 gives
		// 2..5.
		float multiplier = GetDynamicValue(MultiplyCount, parentTree, areaRadius, 1);
		int minCount = (int)Mathx.Ceiling(Count.Min * multiplier);
		int maxCount = (int)Mathx.Ceiling(Count.Max * multiplier);

		return rand.Int32(minCount, maxCount);
	}

	protected virtual object GetSpawnData(SimRoot sim, int i, int totalCount, Rand rand) => null;

	/// <summary>
	/// Gets the radius in-which this will spawn things relative to the center of its spawn location.
	/// </summary>
	/// <returns>Radius in world meters, as a non-negative number.</returns>
	protected virtual float GetRadius(SimRoot sim, Rand rand, object spawnData) => 0;

	/// <summary>
	/// Gets the spawn location for one of the spawns, trying candidate locations until one passes the location check.
	/// </summary>
	/// <param name="sim">The simulation.</param>
	/// <param name="i">The index of this spawn.</param>
	/// <param name="rootLoc">The location of where to spawn this group.</param>
	/// <param name="extraDist">Extra distance to add from the root location.</param>
	/// <param name="sliceOffset">An offset for even radial spawn slices.</param>
	/// <param name="parentTree">A chain of parent spawns.</param>
	/// <param name="cousins">A list of objects spawned in separate spawn trees.</param>
	/// <param name="siblings">A list of objects spawned directly by this spawner.</param>
	/// <param name="totalCount">The total number of spawns at this root location.</param>
	/// <param name="spawnData">The data the GetSpawnData method produced.</param>
	/// <param name="radius">The radius of the spawn.</param>
	/// <param name="areaRadius">The radius of the area this is spawning in.</param>
	/// <returns>The location if successful and null if not.</returns>
	protected virtual Vector2? GetLocation(
		SimRoot sim,
		int i,
		int totalCount,
		Rand rand,
		object spawnData,
		float radius,
		Vector2 rootLoc,
		float extraDist,
		Direction sliceOffset,
		List<SpawnedObject> parentTree,
		List<SpawnedObject> cousins,
		TempList<SpawnedObject> siblings,
		SpawnedObjectCollection spawnedObjects,
		float areaRadius
	)
	{
		// The loop runs Retries + 1 times, so Retries = 0 still makes one attempt.
		for(int j = 0; j <= Retries; j++)
		{
			Vector2 loc = GetCandidateLocation(sim, i, totalCount, rand, spawnData, rootLoc, extraDist, sliceOffset, parentTree, cousins, siblings, spawnedObjects, areaRadius);
			if(CheckLocation(new Circle(ref loc, radius), rootLoc, spawnData, siblings, cousins, spawnedObjects))
				return loc;
		}

		return null;
	}

	protected List<Vector2> GetRootLocations(RootLocationMode mode, SimRoot sim, Rand rand, List<SpawnedObject> parentTree, SpawnedObjectCollection spawnedObjects)
	{
		List<Vector2> returnValue = new();

		switch(mode)
		{
			case RootLocationMode.Parent:
				// Parent needs at least one entry in parentTree and Grandparent needs two,
				// otherwise indexing fails.
				returnValue.Add(parentTree[^1].Location.Center);
				break;
			case RootLocationMode.Grandparent:
				returnValue.Add(parentTree[^2].Location.Center);
				break;
			case RootLocationMode.WorldCenter:
				returnValue.Add(Vector2.Zero);
				break;
			case RootLocationMode.Tag:
				if(RootLocationTag is not { } tagToSpawnAt)
					throw new InvalidOperationException("If RootLocation is Tag then RootLocationTag must be specified.");

				// With no objects under the tag this returns no roots and the spawner places
				// nothing.
				if(spawnedObjects.TryGetValue(tagToSpawnAt, out List<SpawnedObject> alreadySpawnedTags) && alreadySpawnedTags.Count > 0)
				{
					List<Vector2> allTags = new(alreadySpawnedTags.Select(so => so.Location.Center));
					// Takes up to ForEachRootMax distinct tagged locations, each removed so none
					// is picked twice.
					for(int i = 0; i < ForEachRootMax && allTags.Count > 0; i++)
					{
						if(RootLocationFarthestFromTag is { } avoidTag)
						{
							// If nothing holds the avoid tag, every tagged location counts as
							// unbounded distance away.
							if(!spawnedObjects.TryGetValue(avoidTag, out List<SpawnedObject> objs))
								objs = new();
							// Picks the tagged location whose nearest avoid-tagged object is
							// farthest away.
							Vector2 pick = allTags.MaxBy(loc => objs.Count > 0 ? objs.Min(s => s.Location.Distance(loc)) : float.PositiveInfinity);
							returnValue.Add(pick);
							allTags.Remove(pick);
						}
						else
							returnValue.Add(rand.RemoveElement(allTags));
					}
				}

				break;
			case RootLocationMode.MinTierGate:
				CareerGameModeManager gameMode = sim.Game.Mode as CareerGameModeManager;
				if(gameMode == null)
					throw new InvalidOperationException("Cannot use MinTierGate with game modes other than career mode.");

				// The root is the gate whose destination node has the lowest minimum tier; this
				// needs at least one gate and a tier range on every destination.
				MetaFtlGate minTierGate = FtlGate.GetGates(sim).MinBy(gate => gameMode.GetMapNodeData(gate.DestinationNode).TierRange.Value.Min);

				returnValue.Add(minTierGate.DetWorldCenter);
				break;
			default:
				throw new Exception("Unknown RootLocation");
		}

		return returnValue;
	}

	#endregion // Spawning

	#region Dynamic Values

	public enum DynamicValueMode
	{
		None,
		ParentToGrandparent,
		ParentToWorldCenter,
		AreaSquareKM,
		AreaRadiusKM,
	}

	#endregion

	protected SimObjectSpawner() : base()
	{
	}

	public enum RootLocationMode
	{
		Parent,
		Grandparent,
		WorldCenter,
		Tag,
		MinTierGate,
	}

	#region Serialization

	[Serialize(Optional = true), PortableHash]
	public List<ID<SimObjectSpawner>> Tags;

	[Serialize(Optional = true), PortableHash]
	public DynamicValueMode MultiplyCount = DynamicValueMode.None;

	[Serialize(Optional = true), PortableHash]
	public Range<float> Distance = 0;

	/// <summary>
	/// Sorts found spawn locations by ascending distance to the spawn region origin located by the spawn node.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public bool SortByDistanceToSpawnPoint;

	[Serialize(Optional = true), PortableHash]
	public RootLocationMode RootLocation = RootLocationMode.Parent;

	[Serialize(Optional = true), PortableHash]
	public ID<SimObjectSpawner>? RootLocationTag;

	/// <summary>
	/// For RootLocationMode.Tag, picks the tagged locations farthest from the objects with this tag instead of random ones.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public ID<SimObjectSpawner>? RootLocationFarthestFromTag;

	[Serialize(Optional = true), PortableHash]
	public DynamicValueMode MultiplyDistance = DynamicValueMode.None;

	[Serialize(Optional = true), PortableHash]
	public DynamicValueMode AddDistance = DynamicValueMode.None;

	[Serialize(Optional = true), PortableHash]
	public List<(ID<SimObjectSpawner> Tag, float Dist)> MinDistanceFromTags;

	[Serialize(Optional = true), PortableHash]
	public List<(ID<SimObjectSpawner> Tag, float Dist)> MinDistanceFromTagOrbits;

	[Serialize(Optional = true), PortableHash]
	public List<(ID<SimObjectSpawner> Tag, Angle)> MinAngleFromTags;

	[Serialize(Optional = true), PortableHash]
	public int SpawnsPerSlice = 0;
	#endregion // Avoidance

	#region Spawned Area Bounds

	[Serialize(Optional = true), PortableHash]
	public float SpawnSlicePadding = 0.0f;
	#endregion // Spawned Area Bounds

	#region Sub Spawners

	[Serialize(Optional = true)]
	public bool SuppressLocationAssertions = false;

	[Serialize(Optional = true), PortableHash]
	public SimSpawner[] SubSpawners;

	/// <summary>
	/// If set, uses this to generate the number of sub spawners that are used and picks the results.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public Range<int>? RandomSubSpawnerCount;

	#endregion // Sub Spawners

	#region Expectation Setters

	[Serialize(Optional = true), PortableHash]
	public int ForEachRootMax = 1;

	[Serialize(Optional = true), PortableHash]
	public Range<float> Count = 1;

	/// <summary>
	/// Number of extra attempts after the first one to find a valid location.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public int Retries = 500;

	[Serialize(Optional = true), PortableHash]
	public float MinDistanceFromSiblings = float.NegativeInfinity, MinDistanceFromSiblingOrbits = float.NegativeInfinity;

	/// <summary>
	/// The default of minus 360 degrees is below any real angle gap, so the check never rejects.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public Angle MinAngleFromSiblings = (Angle)(-(float)Halfling.Geometry.Angle.ThreeSixty);

	[Serialize(Optional = true), PortableHash]
	public float MinDistanceFromCousins = float.NegativeInfinity, MinDistanceFromCousinOrbits = float.NegativeInfinity;

	[Serialize(Optional = true), PortableHash]
	public Angle MinAngleFromCousins = (Angle)float.NegativeInfinity;

	[Serialize(Optional = true), PortableHash]
	public Arc Angle = Arc.ThreeSixty;

	/// <summary>
	/// Whether all instances of this spawner under one parent spawned by each root location should be spawning factions from the same random selection pool.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public bool SynchronizeFactions;

	/// <summary>
	/// Whether all instances of this spawner under one parent spawned by each root location should share the same allegiance.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public bool SynchronizeAllegiance;

	#endregion // Expectation Setters
}
