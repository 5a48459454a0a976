/*
 * Keeps the sim's ships in a master list, an owner index and a spatial tree of bounding circles,
 * and answers hit, closest, screen, control-group and team sight or radar queries over them. Add
 * and Remove update all those structures together, parent or unparent the ship and raise events
 * around the change. Each fixed update a proxy runs UpdateShipsTree, which hands every ship to
 * RefreshShipPosition to keep its tree entry current. Sight and radar lists are cached per team
 * and rebuilt on query once a counter bumped by Add, Remove or the Invalidate methods moves;
 * GetIntegrityHash hashes ships and deterministic sight circles.
 */
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Multiplayer;
using Garvetix.Simulation.MediaEffects;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Collections;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Garvetix.Simulation;

internal partial class SimShipsManager : SimComponent, IReadOnlyCollection<Ship>, IEnumerable<Ship>, IEnumerable
{
	/// <summary>
	/// Fires before the ship enters any index or gets a parent; its Root is still null then.
	/// </summary>
	public event EventHandler<Ship> Adding;

	/// <summary>
	/// Fires once the ship is fully registered and the sight and radar caches are stale.
	/// </summary>
	public event EventHandler<Ship> Added;

	/// <summary>
	/// Fires while the ship is still held and selectable, before any index is changed.
	/// </summary>
	public event EventHandler<Ship> Removing;

	/// <summary>
	/// Fires once the ship is out of every index and unparented, but before disposal or
	/// LostShipSaver runs.
	/// </summary>
	public event EventHandler<Ship> Removed;

	public int Count => _ships.Count;

	public Ship this[int index] => _ships[index];

	/// <summary>
	/// Resolves through the whole sim; null when missing or not a Ship.
	/// </summary>
	public Ship this[ObjectID id] => Sim[id] as Ship;

	/// <summary>
	/// Deferred filter evaluated on each enumeration.
	/// </summary>
	public IEnumerable<Ship> SignificantShips => _ships.Where((Ship s) => s.IsSignificant);

	public IReadOnlyList<Ship> LocalPlayerShips
	{
		get
		{
			// -4 as the local player index returns the master list instead of one owner's.
			if (Game.LocalPlayerIndex == -4)
			{
				return _ships;
			}
			// The live per-owner list, made empty on first request.
			return GetShipsForPlayer(Game.LocalPlayerIndex);
		}
	}

	public IEnumerable<Ship> LocalPlayerSignificantShips => LocalPlayerShips.Where((Ship s) => s.IsSignificant);

	public IEnumerable<Ship> HumanPlayerShips
	{
		get
		{
			// -4 among the human indexes returns all ships; otherwise those owners' lists are
			// chained lazily.
			if (Game.HumanPlayersIndexes.Contains(-4))
			{
				return _ships;
			}
			return EnumerateHumanPlayerShips();
		}
	}

	public IEnumerable<Ship> HumanPlayerSignificantShips => HumanPlayerShips.Where((Ship s) => s.IsSignificant);

	/// <summary>
	/// Ships removed with doingLocalJump and not yet re-added with didLocalJump.
	/// </summary>
	public bool IsDoingLocalJump => _shipsDoingLocalJump > 0;

	/// <summary>
	/// Union removes duplicates between the list and FtlLocalJumpCommand's jumping ships.
	/// </summary>
	public IEnumerable<Ship> AllShips => _ships.Union(FtlLocalJumpCommand.GetJumpingShips(Sim));

	/// <summary>
	/// Master list; the tree, _geoInfos and _shipsByPlayer must hold exactly these ships.
	/// </summary>
	private readonly List<Ship> _ships = new List<Ship>();

	/// <summary>
	/// Bounding circles per ship, layer 0 ordinary and layer 1 junk, searched by the Det* queries.
	/// </summary>
	private readonly GeoTree<Ship, Circle> _shipsTree = new GeoTree<Ship, Circle>();

	/// <summary>
	/// Tree key plus det location, rotation, local center and layer from the last tree update;
	/// RefreshShipPosition compares these to skip ships that have not changed.
	/// </summary>
	private readonly Dictionary<Ship, (int, Vector2, Direction, Vector2, int)> _geoInfos = new Dictionary<Ship, (int, Vector2, Direction, Vector2, int)>();

	/// <summary>
	/// Owner index; empty lists stay once created.
	/// </summary>
	private readonly Dictionary<int, List<Ship>> _shipsByPlayer = new Dictionary<int, List<Ship>>();

	/// <summary>
	/// Four caches keyed by team: sight and radar, each deterministic or visual. Det ones feed the
	/// hash and drop lost circles at once; visual ones fade them.
	/// </summary>
	private readonly ConcurrentDictionary<int, TeamSightCircles> _detSightCirclesByTeam = new ConcurrentDictionary<int, TeamSightCircles>();

	private readonly ConcurrentDictionary<int, TeamSightCircles> _visualSightCirclesByTeam = new ConcurrentDictionary<int, TeamSightCircles>();

	private readonly ConcurrentDictionary<int, TeamSightCircles> _detRadarCirclesByTeam = new ConcurrentDictionary<int, TeamSightCircles>();

	private readonly ConcurrentDictionary<int, TeamSightCircles> _visualRadarCirclesByTeam = new ConcurrentDictionary<int, TeamSightCircles>();

	/// <summary>
	/// Source of the infinite circle used for unlimited sight or radar.
	/// </summary>
	private static readonly object SIGHT_CIRCLE_UNLIMITED_SOURCE = new object();

	/// <summary>
	/// Generations matched against RefreshNum; starting at 1 against a new cache's 0 forces a first
	/// rebuild.
	/// </summary>
	private uint _sightCircleRefreshBuster = 1u;

	private uint _radarCircleRefreshBuster = 1u;

	private int _shipsDoingLocalJump;

	public SimShipsManager(SimRoot sim)
		: base(sim)
	{
		// Bucket 10 is also what GetIntegrityHash requires before hashing sight circles; the
		// constructor then registers this component and a proxy, constructed with 13, that calls
		// UpdateShipsTree.
		base.FixedUpdateBucket = 10;
		((SceneNode)sim).Components.Add(this);
		((CollectionBase<SceneComponent>)(object)((SceneNode)sim).Components).Add((SceneComponent)new CustomFixedUpdateProxy(13, UpdateShipsTree));
	}

	/// <summary>
	/// Hashes the ship count and ships every time, and sight circles only in the fixed-update phase
	/// for bucket 10.
	/// </summary>
	public void GetIntegrityHash(IntegrityHash iHash)
	{
		Extensions.GetIntegrityHash(_ships.Count, iHash);
		foreach (Ship ship in _ships)
		{
			// An excluded ship still writes 0 so the positions of later ships in the hash do not
			// shift.
			if (Sim.Mode.IncludeInIntegrityHash(ship))
			{
				ship.GetIntegrityHash(iHash);
			}
			else
			{
				Extensions.GetIntegrityHash(0, iHash);
			}
		}
		// Outside that phase and bucket only the ship part is hashed.
		if (iHash.Phase != IntegrityHashPhase.FixedUpdate || iHash.Bucket != base.FixedUpdateBucket)
		{
			return;
		}
		using TempHashSet<int> teams = TempHashSet<int>.Alloc(from t in Game.DetPlayerStates.Select((PlayerState ps) => ps.Team)
			where t != MPConfig.ObserverTeam
			select t);
		// The set has each team once, MPConfig.ObserverTeam excluded, however many players share a
		// team.
		Extensions.GetIntegrityHash(teams.Count, iHash);
		// Ascending team order keeps the hash independent of set iteration order.
		foreach (int team in teams.OrderBy((int t) => t))
		{
			Extensions.GetIntegrityHash(team, iHash);
			// The deterministic cache is sorted and holds no fading circles, so peers in the same
			// state produce the same list.
			ReadOnlyCollection<SightCircle> sightCirclesForTeam = GetSightCirclesForTeam(team, deterministic: true);
			Extensions.GetIntegrityHash(sightCirclesForTeam.Count, iHash);
			for (int i = 0; i < sightCirclesForTeam.Count; i++)
			{
				// Circles without a Ship hash the default ObjectID so each circle adds the same
				// fields.
				ObjectID shipID = sightCirclesForTeam[i].Ship?.UniqueID ?? default(ObjectID);
				shipID.GetIntegrityHash(iHash);
				Extensions.GetIntegrityHash(sightCirclesForTeam[i].Circle, iHash);
			}
		}
	}

	public void WriteTo(GenericSerialWriter writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException("writer");
		}
		// Only the ships are written; indexes and caches are rebuilt as ReadFrom re-adds them.
		writer.Write(_ships);
	}

	public void ReadFrom(GenericSerialReader reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException("reader");
		}
		// Nulls are skipped, and Add is told not to reseed or give orders, so loading draws
		// nothing from the sim's Rand.
		Ship[] array = reader.Read<Ship[]>();
		foreach (Ship val in array)
		{
			if (val != null)
			{
				Add(val, giveDefaultCommand: false, reseedShipRand: false, didLocalJump: false);
			}
		}
	}

	/// <summary>
	/// Registers a parentless ship in all indexes under the sim, optionally reseeding it and
	/// ordering it to hold position, then marks all sight and radar caches stale.
	/// </summary>
	public void Add(Ship ship, bool giveDefaultCommand = false, bool reseedShipRand = true, bool didLocalJump = false)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		// Any existing Root, this sim included, is refused, preventing double registration.
		if (ship.Root != null)
		{
			throw new InvalidOperationException("The specified ship is already part of another scene.");
		}
		this.Adding?.Invoke(this, ship);
		// Listed and parented before the tree entry is built, so the det transform below is taken
		// with the sim as parent.
		_ships.Add(ship);
		ship.Parent = Sim;
		// The circle is the world bounding radius around the local center mapped through the det
		// transform.
		Vector2 localCenter = ship.LocalCenter;
		Vector2 worldCenter = ship.DetTransformPointToWorld(localCenter);
		Circle boundingCircle = new Circle(ref worldCenter, ship.WorldBoundingRadius);
		// Based on IsJunk now; RefreshShipPosition re-enters the ship on the other layer if that
		// changes.
		int shipsTreeLayer = GetShipsTreeLayer(ship);
		int treeKey = _shipsTree.AddGetKey(ship, boundingCircle, shipsTreeLayer);
		// The key lets Remove and RefreshShipPosition address the entry; the rest is the
		// change-detection baseline.
		_geoInfos.Add(ship, (treeKey, ship.DetLocation, ship.DetRotation, localCenter, shipsTreeLayer));
		if (!_shipsByPlayer.TryGetValue(ship.Metadata.PlayerIndex, out var playerShips))
		{
			_shipsByPlayer.Add(ship.Metadata.PlayerIndex, playerShips = new List<Ship>());
		}
		playerShips.Add(ship);
		// Tracks owner changes; Remove unsubscribes.
		ship.Metadata.PlayerIndexChanged += OnShipPlayerIndexChanged;
		if (reseedShipRand)
		{
			// Takes one UInt64 from the sim's Rand, so the order of additions changes later sim
			// randomness.
			ship.Rand.Reseed(((Rand)Sim.Rand).UInt64());
		}
		if (giveDefaultCommand)
		{
			// A move to the ship's own det center and rotation, without collision avoidance and
			// not tentative.
			MoveCommand command = new MoveCommand(ship, ship.Commands.AllocGlobalCommandID(), ship.DetWorldCenter, ship.DetRotation, collisionAvoidance: false, isTentative: false);
			// Not appended and marked confirmed.
			ship.Commands.EnqueueCommand(command, append: false, confirmed: true);
		}
		ship.Physics.ForceUpdateFixtures();
		// A new ship may add or hide circles for any team.
		InvalidateAllSightAndRadarCircles();
		// Only for the game's current sim; the returned player state is unused here.
		if (Game?.Sim == Sim)
		{
			Game.GetPlayerState(ship.Metadata.PlayerIndex);
		}
		if (didLocalJump)
		{
			// Matches the increment in Remove for a local jump.
			_shipsDoingLocalJump--;
		}
		this.Added?.Invoke(this, ship);
	}

	/// <summary>
	/// Reverses Add; by default the ship is disposed afterwards.
	/// </summary>
	public void Remove(Ship ship, bool dispose = true, bool handleLostShip = false, bool doingLocalJump = false)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		// A ship not in this sim, or already removed, is refused.
		if (ship.Root != Sim)
		{
			throw new InvalidOperationException("The specified ship is not part of this scene.");
		}
		this.Removing?.Invoke(this, ship);
		// Clears selection of the ship and of its parts, without playing a sound.
		Sim.PlayerInput.DeselectShip(ship);
		Sim.PlayerInput.DeselectParts((Part p) => p.Ship == ship, playSound: false);
		// Detached first so later owner changes on a removed ship leave _shipsByPlayer alone.
		ship.Metadata.PlayerIndexChanged -= OnShipPlayerIndexChanged;
		// The owner's list exists because Add or OnShipPlayerIndexChanged created it.
		_shipsByPlayer[ship.Metadata.PlayerIndex].Remove(ship);
		_ships.Remove(ship);
		// The tree entry is removed by the key stored at Add or at the last re-entry, before
		// _geoInfos forgets it.
		_shipsTree.Remove(_geoInfos[ship].Item1);
		_geoInfos.Remove(ship);
		ship.Parent = null;
		ship.Physics.ForceUpdateFixtures();
		// Its circle may vanish or uncover others, so every cache goes stale.
		InvalidateAllSightAndRadarCircles();
		if (doingLocalJump)
		{
			// Counted until Add with didLocalJump, keeping IsDoingLocalJump true.
			_shipsDoingLocalJump++;
		}
		this.Removed?.Invoke(this, ship);
		// LostShipSaver gets the ship and dispose flag when handleLostShip is set; otherwise
		// dispose decides alone.
		if (handleLostShip)
		{
			LostShipSaver.OnShipPotentiallyLost(ship, dispose);
		}
		else if (dispose)
		{
			((SceneNode)ship).Dispose();
		}
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		// List enumerator; changing ships during iteration throws.
		return _ships.GetEnumerator();
	}

	public IEnumerator<Ship> GetEnumerator()
	{
		return _ships.GetEnumerator();
	}

	/// <summary>
	/// Unknown owners get an empty list stored, so even reads grow _shipsByPlayer; the returned
	/// list is live.
	/// </summary>
	public IReadOnlyList<Ship> GetShipsForPlayer(int playerIndex)
	{
		if (!_shipsByPlayer.TryGetValue(playerIndex, out var value))
		{
			_shipsByPlayer.Add(playerIndex, value = new List<Ship>());
		}
		return value;
	}

	/// <summary>
	/// Deferred: owner indexes and lists are read during enumeration.
	/// </summary>
	private IEnumerable<Ship> EnumerateHumanPlayerShips()
	{
		foreach (int playerIndex in Game.HumanPlayersIndexes)
		{
			foreach (Ship ship in GetShipsForPlayer(playerIndex))
			{
				yield return ship;
			}
		}
	}

	/// <summary>
	/// Tree broad phase on the junk-masked layers, then condition, then an exact det part test
	/// unless approximate; found is appended to.
	/// </summary>
	public void DetFindIntersectingWith<TShape>(TShape detWorldShape, ICollection<Ship> found, bool approximate = false, bool? junk = null, Predicate<Ship> condition = null) where TShape : IShape, IShapeMethods<Rect>, IShapeMethods<Circle>
	{
		if (found == null)
		{
			throw new ArgumentNullException("found");
		}
		using TempList<Geo<Ship, Circle>> tempList = TempList<Geo<Ship, Circle>>.Alloc();
		// null junk searches both layers, false ordinary ships only, true junk only.
		_shipsTree.FindIntersectsWith(detWorldShape, tempList, GetShipsTreeLayerMask(junk));
		for (int i = 0; i < ((List<Geo<Ship, Circle>>)(object)tempList).Count; i++)
		{
			Ship obj = ((List<Geo<Ship, Circle>>)(object)tempList)[i].Object;
			if (condition == null || condition(obj))
			{
				// approximate keeps every bounding-circle hit that passes condition.
				if (approximate || obj.Parts.DetIntersectsWithWorldShape(detWorldShape))
				{
					found.Add(obj);
				}
			}
		}
	}

	/// <summary>
	/// Uses the renderable tree with mask 2 and non-det shapes, so it can disagree with
	/// DetFindIntersectingWith.
	/// </summary>
	public void FindIntersectingWith<TShape>(TShape worldShape, ICollection<Ship> found, bool approximate = false, Predicate<Ship> condition = null) where TShape : IShape, IShapeMethods<Rect>
	{
		if (found == null)
		{
			throw new ArgumentNullException("found");
		}
		using TempList<Geo<IRenderableSceneObject, Rect>> tempList = TempList<Geo<IRenderableSceneObject, Rect>>.Alloc();
		Sim.BoundedRenderables.FindIntersectsWith(worldShape, tempList, 2u);
		for (int i = 0; i < ((List<Geo<IRenderableSceneObject, Rect>>)(object)tempList).Count; i++)
		{
			// Only ShipRenderer entries are considered.
			if (!(((List<Geo<IRenderableSceneObject, Rect>>)(object)tempList)[i].Object is ShipRenderer shipRenderer))
			{
				continue;
			}
			Ship ship = shipRenderer.Ship;
			// Null ships are skipped; condition runs before the part test.
			if (ship != null && (condition == null || condition(ship)) && (approximate || ship.Parts.IntersectsWithWorldShape(worldShape)))
			{
				found.Add(ship);
			}
		}
	}

	/// <summary>
	/// Early-exit form of DetFindIntersectingWith.
	/// </summary>
	public bool DetHasIntersectingWith<TShape>(TShape worldShape, bool approximate = false, bool? junk = null, Predicate<Ship> condition = null) where TShape : IShape, IShapeMethods<Rect>, IShapeMethods<Circle>
	{
		using TempList<Geo<Ship, Circle>> tempList = TempList<Geo<Ship, Circle>>.Alloc();
		_shipsTree.FindIntersectsWith(worldShape, tempList, GetShipsTreeLayerMask(junk));
		for (int i = 0; i < ((List<Geo<Ship, Circle>>)(object)tempList).Count; i++)
		{
			Ship obj = ((List<Geo<Ship, Circle>>)(object)tempList)[i].Object;
			if ((condition == null || condition(obj)) && (approximate || obj.Parts.DetIntersectsWithWorldShape(worldShape)))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Early-exit form of FindIntersectingWith.
	/// </summary>
	public bool HasIntersectingWith<TShape>(TShape worldShape, bool approximate = false, Predicate<Ship> condition = null) where TShape : IShape, IShapeMethods<Rect>
	{
		using TempList<Geo<IRenderableSceneObject, Rect>> tempList = TempList<Geo<IRenderableSceneObject, Rect>>.Alloc();
		Sim.BoundedRenderables.FindIntersectsWith(worldShape, tempList, 2u);
		for (int i = 0; i < ((List<Geo<IRenderableSceneObject, Rect>>)(object)tempList).Count; i++)
		{
			if (!(((List<Geo<IRenderableSceneObject, Rect>>)(object)tempList)[i].Object is ShipRenderer shipRenderer))
			{
				continue;
			}
			Ship ship = shipRenderer.Ship;
			if (ship != null && (condition == null || condition(ship)) && (approximate || ship.Parts.IntersectsWithWorldShape(worldShape)))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// First ship in tree result order that passes; among overlapping ships that order decides.
	/// </summary>
	public Ship DetFindUnderPoint(Vector2 worldPoint, bool approximate = false, bool? junk = null, Predicate<Ship> condition = null)
	{
		using TempList<Geo<Ship, Circle>> tempList = TempList<Geo<Ship, Circle>>.Alloc();
		_shipsTree.FindIntersectsWith(worldPoint, tempList, GetShipsTreeLayerMask(junk));
		for (int i = 0; i < ((List<Geo<Ship, Circle>>)(object)tempList).Count; i++)
		{
			Ship obj = ((List<Geo<Ship, Circle>>)(object)tempList)[i].Object;
			if (condition == null || condition(obj))
			{
				if (approximate)
				{
					// approximate tests the ship's current DetWorldBoundingCircle, not its parts.
					if (!obj.DetWorldBoundingCircle.Contains(ref worldPoint))
					{
						continue;
					}
				}
				else if (!obj.Parts.DetIntersectsWithWorldShape(worldPoint))
				{
					continue;
				}
				return obj;
			}
		}
		return null;
	}

	/// <summary>
	/// Always exact against parts, with no junk filter.
	/// </summary>
	public Ship FindUnderPoint(Vector2 worldPoint, Predicate<Ship> condition = null)
	{
		using TempList<Geo<IRenderableSceneObject, Rect>> tempList = TempList<Geo<IRenderableSceneObject, Rect>>.Alloc();
		Sim.BoundedRenderables.FindIntersectsWith(worldPoint, tempList, 2u);
		for (int i = 0; i < ((List<Geo<IRenderableSceneObject, Rect>>)(object)tempList).Count; i++)
		{
			if (!(((List<Geo<IRenderableSceneObject, Rect>>)(object)tempList)[i].Object is ShipRenderer shipRenderer))
			{
				continue;
			}
			Ship ship = shipRenderer.Ship;
			if (ship != null && (condition == null || condition(ship)) && ship.Parts.IntersectsWithWorldShape(worldPoint))
			{
				return ship;
			}
		}
		return null;
	}

	/// <summary>
	/// First ship renderer in FindClosest's order that passes condition, with its distance; (null,
	/// NaN) when none does.
	/// </summary>
	public (Ship Ship, float Distance) GetClosest(Vector2 worldPoint, Predicate<Ship> condition = null)
	{
		foreach (var closest in Sim.BoundedRenderables.FindClosest(worldPoint, 2u))
		{
			if (closest.Item1.Object is ShipRenderer shipRenderer)
			{
				Ship ship = shipRenderer.Ship;
				if (ship != null && (condition == null || condition(ship)))
				{
					return (ship, closest.Item2);
				}
			}
		}
		return (Ship: null, Distance: float.NaN);
	}

	/// <summary>
	/// Approximate renderable-bounds test against the view rect; appends to found.
	/// </summary>
	public void GetOnScreen(ICollection<Ship> found, Predicate<Ship> condition = null)
	{
		FindIntersectingWith(Sim.WorldViewRect, found, approximate: true, condition);
	}

	public bool HasOnScreen(Predicate<Ship> condition = null)
	{
		return HasIntersectingWith(Sim.WorldViewRect, approximate: true, condition);
	}

	/// <summary>
	/// Scans every ship; off-screen means its bounding circle does not meet the view rect.
	/// </summary>
	public void GetOffScreen(ICollection<Ship> found, Predicate<Ship> condition = null)
	{
		for (int i = 0; i < _ships.Count; i++)
		{
			Ship ship = _ships[i];
			if (condition == null || condition(ship))
			{
				Circle worldBoundingCircle = ship.WorldBoundingCircle;
				RotRect worldViewRect = Sim.WorldViewRect;
				if (!worldBoundingCircle.IntersectsWith(ref worldViewRect))
				{
					found.Add(ship);
				}
			}
		}
	}

	/// <summary>
	/// Stops at the first off-screen ship that passes condition.
	/// </summary>
	public bool HasOffScreen(Predicate<Ship> condition = null)
	{
		for (int i = 0; i < _ships.Count; i++)
		{
			Ship ship = _ships[i];
			if (condition == null || condition(ship))
			{
				Circle worldBoundingCircle = ship.WorldBoundingCircle;
				RotRect worldViewRect = Sim.WorldViewRect;
				if (!worldBoundingCircle.IntersectsWith(ref worldViewRect))
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Included when the player's control-group set on the ship contains group and condition
	/// passes.
	/// </summary>
	public void GetInControlGroup(MetadataPlayerKey player, int group, ICollection<Ship> found, Predicate<Ship> condition = null)
	{
		if (found == null)
		{
			throw new ArgumentNullException("found");
		}
		foreach (Ship ship in _ships)
		{
			if (ship.Metadata.ControlGroupsByPlayer.TryGetValue(player, out var value) && value.Contains(group) && (condition == null || condition(ship)))
			{
				found.Add(ship);
			}
		}
	}

	/// <summary>
	/// First-match form of GetInControlGroup.
	/// </summary>
	public bool HasControlGroup(MetadataPlayerKey player, int group, Predicate<Ship> condition = null)
	{
		foreach (Ship ship in _ships)
		{
			if (ship.Metadata.ControlGroupsByPlayer.TryGetValue(player, out var value) && value.Contains(group) && (condition == null || condition(ship)))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Team 0 when there is no Game.
	/// </summary>
	public ReadOnlyCollection<SightCircle> GetSightCirclesForLocalPlayer(bool deterministic)
	{
		return GetSightCirclesForTeam(Game?.LocalPlayerState.Team ?? 0, deterministic);
	}

	/// <summary>
	/// Fetches or creates the team cache, rebuilds it only if the sight counter moved, and returns
	/// a live read-only view.
	/// </summary>
	public ReadOnlyCollection<SightCircle> GetSightCirclesForTeam(int team, bool deterministic)
	{
		TeamSightCircles orAdd = (deterministic ? _detSightCirclesByTeam : _visualSightCirclesByTeam).GetOrAdd(team, (int t) => new TeamSightCircles());
		orAdd.Refresh(team, Sim, _ships, useRadar: false, _sightCircleRefreshBuster, deterministic);
		return orAdd.ReadOnlyCircles;
	}

	public bool LocalPlayerSightCirclesContains(Vector2 p, bool deterministic)
	{
		return TeamSightCirclesContains(Game?.LocalPlayerState.Team ?? 0, p, deterministic);
	}

	public bool TeamSightCirclesContains(int team, Vector2 p, bool deterministic)
	{
		ReadOnlyCollection<SightCircle> sightCirclesForTeam = GetSightCirclesForTeam(team, deterministic);
		int count = sightCirclesForTeam.Count;
		for (int i = 0; i < count; i++)
		{
			Circle circle = sightCirclesForTeam[i].Circle;
			// Infinite circles match before Contains is called.
			if (float.IsPositiveInfinity(circle.Radius) || circle.Contains(ref p))
			{
				return true;
			}
		}
		return false;
	}

	public bool FactionSightCirclesContains(FactionRules faction, Vector2 p, bool deterministic)
	{
		// Either the military or the civilian player's team seeing p suffices; the civilian check
		// runs only if needed.
		return TeamSightCirclesContains(Game.GetPlayerState(faction.MilitaryPlayerIndex, deterministic).Team, p, deterministic) || TeamSightCirclesContains(Game.GetPlayerState(faction.CivilianPlayerIndex, deterministic).Team, p, deterministic);
	}

	public bool LocalPlayerSightCirclesContains(Circle c, bool deterministic)
	{
		return TeamSightCirclesContains(Game?.LocalPlayerState.Team ?? 0, c, deterministic);
	}

	public bool TeamSightCirclesContains(int team, Circle c, bool deterministic)
	{
		ReadOnlyCollection<SightCircle> sightCirclesForTeam = GetSightCirclesForTeam(team, deterministic);
		int count = sightCirclesForTeam.Count;
		for (int i = 0; i < count; i++)
		{
			Circle circle = sightCirclesForTeam[i].Circle;
			// Reducing the radius by c's turns full containment into a center test. Sight radius
			// 50 at (0,0), c radius 10 at (35,0): 50 - 10 = 40 ≥ 35, so true; at (45,0) false.
			// Infinity stays infinite.
			circle.Radius -= c.Radius;
			if (float.IsPositiveInfinity(circle.Radius) || circle.Contains(ref c.Center))
			{
				return true;
			}
		}
		return false;
	}

	public bool FactionSightCirclesContains(FactionRules faction, Circle c, bool deterministic)
	{
		return TeamSightCirclesContains(Game.GetPlayerState(faction.MilitaryPlayerIndex, deterministic).Team, c, deterministic) || TeamSightCirclesContains(Game.GetPlayerState(faction.CivilianPlayerIndex, deterministic).Team, c, deterministic);
	}

	/// <summary>
	/// deterministic defaults to false here, so the visual cache is used unless asked otherwise.
	/// </summary>
	public bool LocalPlayerSightCirclesIntersectWith<TShape>(TShape s, bool deterministic = false) where TShape : IShapeMethods<Circle>
	{
		return TeamSightCirclesIntersectWith(Game?.LocalPlayerState.Team ?? 0, s, deterministic);
	}

	public bool TeamSightCirclesIntersectWith<TShape>(int team, TShape s, bool deterministic) where TShape : IShapeMethods<Circle>
	{
		ReadOnlyCollection<SightCircle> sightCirclesForTeam = GetSightCirclesForTeam(team, deterministic);
		int count = sightCirclesForTeam.Count;
		for (int i = 0; i < count; i++)
		{
			Circle circle = sightCirclesForTeam[i].Circle;
			// Any overlap with one circle, or an infinite circle, returns true.
			if (float.IsPositiveInfinity(circle.Radius) || s.IntersectsWith(ref circle))
			{
				return true;
			}
		}
		return false;
	}

	public bool LocalPlayerSightCirclesIntersectWith(ICustomEffectShape s, bool deterministic = false)
	{
		return TeamSightCirclesIntersectWith(Game?.LocalPlayerState.Team ?? 0, s, deterministic);
	}

	public bool TeamSightCirclesIntersectWith(int team, ICustomEffectShape s, bool deterministic)
	{
		ReadOnlyCollection<SightCircle> sightCirclesForTeam = GetSightCirclesForTeam(team, deterministic);
		int count = sightCirclesForTeam.Count;
		for (int i = 0; i < count; i++)
		{
			Circle circle = sightCirclesForTeam[i].Circle;
			// Custom effect shapes receive the circle by value.
			if (float.IsPositiveInfinity(circle.Radius) || s.IntersectsWith(circle))
			{
				return true;
			}
		}
		return false;
	}

	public ReadOnlyCollection<SightCircle> GetRadarCirclesForLocalPlayer(bool deterministic)
	{
		return GetRadarCirclesForTeam(Game?.LocalPlayerState.Team ?? 0, deterministic);
	}

	/// <summary>
	/// Radar twin of GetSightCirclesForTeam, using the radar counter and radar circles.
	/// </summary>
	public ReadOnlyCollection<SightCircle> GetRadarCirclesForTeam(int team, bool deterministic)
	{
		TeamSightCircles orAdd = (deterministic ? _detRadarCirclesByTeam : _visualRadarCirclesByTeam).GetOrAdd(team, (int t) => new TeamSightCircles());
		orAdd.Refresh(team, Sim, _ships, useRadar: true, _radarCircleRefreshBuster, deterministic);
		return orAdd.ReadOnlyCircles;
	}

	public bool LocalPlayerRadarCirclesContains(Vector2 p, bool deterministic)
	{
		return TeamRadarCirclesContains(Game?.LocalPlayerState.Team ?? 0, p, deterministic);
	}

	public bool TeamRadarCirclesContains(int team, Vector2 p, bool deterministic)
	{
		ReadOnlyCollection<SightCircle> radarCirclesForTeam = GetRadarCirclesForTeam(team, deterministic);
		int count = radarCirclesForTeam.Count;
		for (int i = 0; i < count; i++)
		{
			Circle circle = radarCirclesForTeam[i].Circle;
			// Infinite radius first, then point containment.
			if (float.IsPositiveInfinity(circle.Radius) || circle.Contains(ref p))
			{
				return true;
			}
		}
		return false;
	}

	public bool LocalPlayerRadarCirclesContains(Circle c, bool deterministic)
	{
		return TeamRadarCirclesContains(Game?.LocalPlayerState.Team ?? 0, c, deterministic);
	}

	public bool TeamRadarCirclesContains(int team, Circle c, bool deterministic)
	{
		ReadOnlyCollection<SightCircle> radarCirclesForTeam = GetRadarCirclesForTeam(team, deterministic);
		int count = radarCirclesForTeam.Count;
		for (int i = 0; i < count; i++)
		{
			Circle circle = radarCirclesForTeam[i].Circle;
			// Same shrink as the sight version: c must fit inside one radar circle.
			circle.Radius -= c.Radius;
			if (float.IsPositiveInfinity(circle.Radius) || circle.Contains(ref c.Center))
			{
				return true;
			}
		}
		return false;
	}

	public bool LocalPlayerRadarCirclesIntersectWith<TShape>(TShape s, bool deterministic) where TShape : IShapeMethods<Circle>
	{
		return TeamRadarCirclesIntersectWith(Game?.LocalPlayerState.Team ?? 0, s, deterministic);
	}

	public bool TeamRadarCirclesIntersectWith<TShape>(int team, TShape s, bool deterministic) where TShape : IShapeMethods<Circle>
	{
		ReadOnlyCollection<SightCircle> radarCirclesForTeam = GetRadarCirclesForTeam(team, deterministic);
		int count = radarCirclesForTeam.Count;
		for (int i = 0; i < count; i++)
		{
			Circle circle = radarCirclesForTeam[i].Circle;
			// Any overlap, or an infinite radar circle, suffices.
			if (float.IsPositiveInfinity(circle.Radius) || s.IntersectsWith(ref circle))
			{
				return true;
			}
		}
		return false;
	}

	public bool LocalPlayerRadarCirclesIntersectWith(ICustomEffectShape s, bool deterministic)
	{
		return TeamRadarCirclesIntersectWith(Game?.LocalPlayerState.Team ?? 0, s, deterministic);
	}

	public bool TeamRadarCirclesIntersectWith(int team, ICustomEffectShape s, bool deterministic)
	{
		ReadOnlyCollection<SightCircle> radarCirclesForTeam = GetRadarCirclesForTeam(team, deterministic);
		int count = radarCirclesForTeam.Count;
		for (int i = 0; i < count; i++)
		{
			Circle circle = radarCirclesForTeam[i].Circle;
			if (float.IsPositiveInfinity(circle.Radius) || s.IntersectsWith(circle))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Marks every team cache stale by moving both counters; rebuilds happen lazily on query, and
	/// unchecked lets them wrap.
	/// </summary>
	public void InvalidateAllSightAndRadarCircles()
	{
		unchecked
		{
			_sightCircleRefreshBuster++;
			_radarCircleRefreshBuster++;
		}
	}

	/// <summary>
	/// RefreshNum 0 differs from the counters, which start at 1, so just this team's four caches
	/// rebuild next time.
	/// </summary>
	public void InvalidateTeamSightAndRadarCircles(int team)
	{
		if (_detSightCirclesByTeam.TryGetValue(team, out var value))
		{
			value.RefreshNum = 0u;
		}
		if (_visualSightCirclesByTeam.TryGetValue(team, out value))
		{
			value.RefreshNum = 0u;
		}
		if (_detRadarCirclesByTeam.TryGetValue(team, out value))
		{
			value.RefreshNum = 0u;
		}
		if (_visualRadarCirclesByTeam.TryGetValue(team, out value))
		{
			value.RefreshNum = 0u;
		}
	}

	/// <summary>
	/// Discards all caches with their fade state; fresh ones appear on the next query.
	/// </summary>
	public void HardResetAllSightAndRadarCircles()
	{
		_detSightCirclesByTeam.Clear();
		_visualSightCirclesByTeam.Clear();
		_detRadarCirclesByTeam.Clear();
		_visualRadarCirclesByTeam.Clear();
	}

	/// <summary>
	/// Driven by the fixed-update proxy each tick.
	/// </summary>
	private void UpdateShipsTree(FixedUpdater fixedUpdater, SceneRoot root)
	{
		for (int i = 0; i < _ships.Count; i++)
		{
			Ship ship = _ships[i];
			RefreshShipPosition(ship);
		}
	}

	/// <summary>
	/// Moves the ship's entry in the ships tree to where the ship is now, after it moved, turned,
	/// changed shape or became junk. Ships that this manager does not hold are ignored.
	/// </summary>
	public void RefreshShipPosition(Ship ship)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		if (!_geoInfos.TryGetValue(ship, out var geoInfo))
		{
			return;
		}
		Vector2 detLocation = ship.DetLocation;
		Direction detRotation = ship.DetRotation;
		Vector2 localCenter = ship.LocalCenter;
		int shipsTreeLayer = GetShipsTreeLayer(ship);
		float radius = ship.WorldBoundingRadius;
		// Exact comparisons: any change in det location, rotation, local center, layer or tree
		// radius, however small, updates the entry.
		if (geoInfo.Item2 == detLocation && geoInfo.Item3 == detRotation && geoInfo.Item4 == localCenter
			&& geoInfo.Item5 == shipsTreeLayer && _shipsTree.GetShape(geoInfo.Item1).Radius == radius)
		{
			return;
		}
		// The new circle uses the same center mapping as Add.
		Vector2 center = ship.DetTransformPointToWorld(localCenter);
		Circle circle = new Circle(ref center, radius);
		int key = geoInfo.Item1;
		// Same layer: the entry moves and keeps its key.
		if (geoInfo.Item5 == shipsTreeLayer)
		{
			_shipsTree.Move(key, circle);
		}
		else
		{
			// The tree keeps an entry's layer for its whole life, so a ship that became junk (or
			// stopped being junk) gets a new entry.
			_shipsTree.Remove(key);
			key = _shipsTree.AddGetKey(ship, circle, shipsTreeLayer);
		}
		// Stores the possibly new key and the new baseline for the next comparison.
		_geoInfos[ship] = (key, detLocation, detRotation, localCenter, shipsTreeLayer);
	}

	private static int GetShipsTreeLayer(Ship ship)
	{
		// 0 for ordinary ships, 1 for junk.
		if (!ship.IsJunk)
		{
			return 0;
		}
		return 1;
	}

	/// <summary>
	/// One bit per layer: null gives 3, false 1, true 2.
	/// </summary>
	private static uint GetShipsTreeLayerMask(bool? junk)
	{
		if (!junk.HasValue)
		{
			return 3u;
		}
		if (!junk.GetValueOrDefault())
		{
			return 1u;
		}
		return 2u;
	}

	/// <summary>
	/// Moves the ship between owner lists, creating the new one if needed; the old list must
	/// already exist.
	/// </summary>
	private void OnShipPlayerIndexChanged(object sender, ValueChangedEventArgs<int> e)
	{
		Ship ship = ((ShipMetadata)sender).Ship;
		_shipsByPlayer[e.OldValue].Remove(ship);
		if (!_shipsByPlayer.TryGetValue(e.NewValue, out var newOwnerShips))
		{
			_shipsByPlayer.Add(e.NewValue, newOwnerShips = new List<Ship>());
		}
		newOwnerShips.Add(ship);
	}

	/// <summary>
	/// One team's sight or radar circles: live circles by source, kept across rebuilds, plus the
	/// culled list handed to callers.
	/// </summary>
	private class TeamSightCircles
	{
		/// <summary>
		/// Generation of the last rebuild; any mismatch with the passed value triggers another.
		/// </summary>
		public uint RefreshNum;

		/// <summary>
		/// Wraps _culledCircles, so it changes with every rebuild.
		/// </summary>
		public readonly ReadOnlyCollection<SightCircle> ReadOnlyCircles;

		/// <summary>
		/// Keyed by source (a ship or a mode object) so PrevCircle, creation time and fading
		/// survive between rebuilds.
		/// </summary>
		private readonly Dictionary<object, SightCircle> _unCulledCircles = new Dictionary<object, SightCircle>();

		/// <summary>
		/// The published list, with circles lying inside others removed.
		/// </summary>
		private readonly List<SightCircle> _culledCircles = new List<SightCircle>();

		public TeamSightCircles()
		{
			ReadOnlyCircles = _culledCircles.AsReadOnly();
		}

		/// <summary>
		/// Rebuilds from mode custom circles and ship circles when the generation differs, removes
		/// or fades sources not seen, then culls contained circles.
		/// </summary>
		public void Refresh(int team, SimRoot sim, List<Ship> ships, bool useRadar, uint refreshBuster, bool deterministic)
		{
			if (RefreshNum == refreshBuster)
			{
				return;
			}
			// The second check under the lock stops a waiting caller from redoing a rebuild
			// another caller has just finished.
			lock (this)
			{
				if (RefreshNum == refreshBuster)
				{
					return;
				}
				// Unlimited coverage wipes stored circles, including fade state, and publishes one
				// infinite circle.
				if (useRadar ? sim.Mode.TeamHasUnlimitedRadar(team) : sim.Mode.TeamHasUnlimitedSight(team))
				{
					_unCulledCircles.Clear();
					_culledCircles.Clear();
					// Infinite radius at zero, which every query counts as a hit without geometry.
					SightCircle unlimitedCircle = new SightCircle(new Circle(ref Vector2.Zero, float.PositiveInfinity), SIGHT_CIRCLE_UNLIMITED_SOURCE, Time.MinValue);
					_culledCircles.Add(unlimitedCircle);
				}
				else
				{
					// Sources seen in this rebuild; anything else is removed or faded below.
					TempHashSet<object> marked = TempHashSet<object>.Alloc();
					void AddOrUpdateCircle(Circle circle, object source)
					{
						((HashSet<object>)marked).Add(source);
						if (_unCulledCircles.TryGetValue(source, out var existing))
						{
							// Existing sources keep their object and creation time; the old circle
							// becomes PrevCircle.
							existing.PrevCircle = existing.Circle;
							existing.Circle = circle;
						}
						else
						{
							// New sources are stamped with App.Clock's current time.
							_unCulledCircles.Add(source, new SightCircle(circle, source, ((Clock)App.Clock).Time));
						}
					}
					using (TempList<(Circle, object)> customCircles = TempList<(Circle, object)>.Alloc())
					{
						// Custom circles are added before ship circles; a shared source ends up
						// with the ship circle.
						if (useRadar)
						{
							sim.Mode.GetCustomRadarCircles(team, customCircles);
						}
						else
						{
							sim.Mode.GetCustomSightCircles(team, customCircles);
						}
						for (int i = 0; i < ((List<(Circle, object)>)customCircles).Count; i++)
						{
							(Circle, object) customCircle = ((List<(Circle, object)>)customCircles)[i];
							AddOrUpdateCircle(customCircle.Item1, customCircle.Item2);
						}
					}
					for (int i = 0; i < ships.Count; i++)
					{
						Ship ship = ships[i];
						// Junk gives sight only for team -3; otherwise the ship must give sight
						// for the team and the mode must allow it.
						if ((team == -3 || !ship.IsJunk) && ship.GivesSightFor(team) && sim.Mode.DoesShipHaveSight(ship))
						{
							if (useRadar)
							{
								AddOrUpdateCircle(ship.Sensors.DetWorldRadarCircle, ship);
							}
							else
							{
								AddOrUpdateCircle(ship.Sensors.DetWorldSightCircle, ship);
							}
						}
					}
					using (TempList<object> toRemove = TempList<object>.Alloc())
					{
						foreach (SightCircle sightCircle in _unCulledCircles.Values)
						{
							if (!((HashSet<object>)marked).Contains(sightCircle.Source))
							{
								// Deterministic caches remove lost sources at once so all peers
								// match.
								if (deterministic)
								{
									((List<object>)toRemove).Add(sightCircle.Source);
								}
								else
								{
									// The disappear time is stamped only on the first miss.
									if (sightCircle.DisappearTime.Equals(Time.MaxValue))
									{
										sightCircle.DisappearTime = ((Clock)App.Clock).Time;
									}
									// Visual circles are removed only after their Alpha reaches 0.
									if (sightCircle.Alpha <= 0f)
									{
										((List<object>)toRemove).Add(sightCircle.Source);
									}
								}
							}
							else
							{
								// Seen again, a source stops fading.
								sightCircle.DisappearTime = Time.MaxValue;
							}
						}
						// Removed after the loop since the dictionary cannot change while
						// enumerated.
						foreach (object source in (List<object>)toRemove)
						{
							_unCulledCircles.Remove(source);
						}
					}
					_culledCircles.Clear();
					foreach (SightCircle sightCircle in _unCulledCircles.Values)
					{
						_culledCircles.Add(sightCircle);
					}
					// Sorting only deterministic lists makes their order, and which of two equal
					// circles survives, independent of dictionary order.
					if (deterministic)
					{
						_culledCircles.Sort();
					}
					// Backward walk so RemoveAt(i) never skips an unvisited entry. With circle A
					// inside B, A is dropped whichever index it has; of two equal circles, the
					// later goes and the earlier stays.
					for (int i = _culledCircles.Count - 1; i >= 0; i--)
					{
						SightCircle inner = _culledCircles[i];
						for (int j = 0; j < _culledCircles.Count; j++)
						{
							if (i != j)
							{
								Circle outerCircle = _culledCircles[j].Circle;
								Circle innerCircle = inner.Circle;
								if (outerCircle.Contains(ref innerCircle))
								{
									_culledCircles.RemoveAt(i);
									break;
								}
							}
						}
					}
				}
				// Set only after a full rebuild, so an exception leaves the cache stale for a
				// retry.
				RefreshNum = refreshBuster;
			}
		}
	}
}
