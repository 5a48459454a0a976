/*
 * Tracks which factions want the human players and keeps police spawned for them. OnShipHit adds
 * an empty wanted list for the factions that should react to a human hit. FixedUpdate expires
 * entries and refreshes sightings of each human ship for each wanting faction. It then drops
 * factions with empty lists, together with their police lists, and tops police up to the
 * reputation title's count. Police spawn into stasis or physically after a delayed preload. The
 * wanted time fraction and search areas come from each entry's last-seen time and location.
 */
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Modes.Career;

[ReflectiveSerialization(Explicit = true)]
internal partial class WantedManager : CareerSimComponent
{
	/// <summary>
	/// Counts physical police spawns still waiting out their delay; it counts toward the police
	/// target and scales each spawn's delay.
	/// </summary>
	private int _asyncPoliceSpawns;

	/// <summary>
	/// True as soon as any faction key exists, even an empty list added by OnShipHit before
	/// FixedUpdate fills it.
	/// </summary>
	public bool IsLocalPlayerWanted => _wantedShips.Count > 0;

	[Serialize(Optional = true, ReadContentOnly = true)]
	private readonly SortedDictionary<ID<FactionRules>, List<WantedInfo>> _wantedShips = new();

	[Serialize(Optional = true, ReadContentOnly = true)]
	private readonly SortedDictionary<ID<FactionRules>, List<ObjectID>> _policeShips = new();

	public WantedManager(SimRoot sim)
		: base(sim)
	{
		base.FixedUpdateBucket = 22;
	}

	/// <summary>
	/// Counts are hashed before contents so entries moved between lists change the hash.
	/// </summary>
	public void GetIntegrityHash(IntegrityHash iHash)
	{
		_wantedShips.Count.GetIntegrityHash(iHash);
		foreach (var (faction, list) in _wantedShips)
		{
			faction.GetIntegrityHash(iHash);
			list.Count.GetIntegrityHash(iHash);
			foreach (WantedInfo wantedInfo in list)
			{
				wantedInfo.GetIntegrityHash(iHash);
			}
		}
		_policeShips.Count.GetIntegrityHash(iHash);
		foreach (var (faction, policeShips) in _policeShips)
		{
			faction.GetIntegrityHash(iHash);
			policeShips.Count.GetIntegrityHash(iHash);
			foreach (ObjectID policeShip in policeShips)
			{
				policeShip.GetIntegrityHash(iHash);
			}
		}
	}

	public void OnShipHit(Ship hitShip)
	{
		if (Game == null)
		{
			return;
		}
		int? sourcePlayer = Sim.CurrentActionSourcePlayer;
		if (!sourcePlayer.HasValue)
		{
			return;
		}
		int sourcePlayerIndex = sourcePlayer.GetValueOrDefault();
		if (hitShip.IsEnemiesWith(sourcePlayerIndex))
		{
			return;
		}
		if (hitShip.IsJunk || hitShip.IsHumanPlayerShip)
		{
			return;
		}
		if (!GameMode.IsHumanPlayerIndex(sourcePlayerIndex))
		{
			return;
		}
		// An unowned ship makes every faction with strength above zero in the current map node
		// wanting.
		if (hitShip.Metadata.PlayerIndex == -1)
		{
			foreach (FactionRules faction in GameApp.Rules.Factions)
			{
				if (Sim.MapNode.GetFactionStrength(faction.ID) > 0f && !_wantedShips.ContainsKey(faction.ID))
				{
					_wantedShips.Add(faction.ID, new List<WantedInfo>());
				}
			}
			return;
		}
		if (FactionRules.GetFaction(hitShip.Metadata.PlayerIndex) is FactionRules hitFaction)
		{
			// A civilian hit alerts each faction that can see the ship; a hit on any other
			// faction-owned ship alerts only that faction.
			if (hitShip.Metadata.PlayerIndex == hitFaction.CivilianPlayerIndex)
			{
				foreach (FactionRules faction in GameApp.Rules.Factions)
				{
					if (hitShip.IsWithinSightOfFaction(faction) && !_wantedShips.ContainsKey(faction.ID))
					{
						_wantedShips.Add(faction.ID, new List<WantedInfo>());
					}
				}
				return;
			}
			if (!_wantedShips.ContainsKey(hitFaction.ID))
			{
				_wantedShips.Add(hitFaction.ID, new List<WantedInfo>());
			}
		}
	}

	public bool IsPlayerWantedBy(int player, int wantedBy)
	{
		if (GameMode.IsHumanPlayerIndex(player) && FactionRules.GetFaction(wantedBy) is FactionRules factionRules)
		{
			return _wantedShips.ContainsKey(factionRules.ID);
		}
		return false;
	}

	/// <summary>
	/// Example: duration 100, last seen at 40, now 70 gives 70 remaining and 0.7. Any entry still
	/// in sight returns 1 at once. With no entries, or all expired, the result is 0.
	/// </summary>
	public float GetLocalPlayerWantedTimeFractionRemaining()
	{
		Time longestRemaining = Time.Zero;
		Time longestDuration = Time.Zero;
		foreach (var (faction, list) in _wantedShips)
		{
			foreach (WantedInfo wantedInfo in list)
			{
				Time? lastSeenTime = wantedInfo.LastSeenTime;
				if (!lastSeenTime.HasValue)
				{
					return 1f;
				}
				Time wantedDuration = GetWantedDuration(faction);
				Time lastSeen = lastSeenTime.GetValueOrDefault();
				Time remaining = lastSeen + wantedDuration - base.Sim.LogicalTime;
				if (remaining > longestRemaining)
				{
					longestRemaining = remaining;
					longestDuration = wantedDuration;
				}
			}
		}
		if (longestRemaining > Time.Zero)
		{
			return longestRemaining / longestDuration;
		}
		return 0f;
	}

	public Time GetWantedDuration(ID<FactionRules> wantedBy)
	{
		ReputationTitleRules currentReputationTitle = GameMode.GetCurrentReputationTitle(GameApp.Rules.GetFactionRules(wantedBy).ID);
		// Example: expire time 60 with factor 1.5 gives 90.
		return (Time)((float)Rules.Wanted.SearchingExpireTime * currentReputationTitle.WantedDurationFactor);
	}

	public Circle? GetClosestWantedSearchArea(int wantedBy, Vector2 loc)
	{
		if (FactionRules.GetFaction(wantedBy) is FactionRules faction)
		{
			return GetClosestWantedSearchArea(faction.ID, loc);
		}
		return null;
	}

	public Circle? GetClosestWantedSearchArea(ID<FactionRules> wantedBy, Vector2 loc)
	{
		FactionRules factionRules = GameApp.Rules.GetFactionRules(wantedBy);
		ReputationTitleRules rep = GameMode.GetCurrentReputationTitle(factionRules.ID);
		WantedInfo wantedInfo = null;
		if (_wantedShips.TryGetValue(wantedBy, out var wantedInfos))
		{
			// Starting from the aggro radius means only entries strictly inside it can match;
			// otherwise null is returned.
			float bestDistanceSquared = Rules.Wanted.AggroRadius.Squared();
			foreach (WantedInfo candidate in wantedInfos)
			{
				float distanceSquared = candidate.LastKnownLocation.DistanceSquaredTo(loc);
				if (distanceSquared < bestDistanceSquared)
				{
					wantedInfo = candidate;
					bestDistanceSquared = distanceSquared;
				}
			}
		}
		if (wantedInfo != null)
		{
			// A zero radius marks a sighting that is not being searched.
			float radius = (wantedInfo.IsSearching ? (Rules.Wanted.SearchRadius * rep.WantedSearchRadiusFactor) : 0f);
			return new Circle(in wantedInfo.LastKnownLocation, radius);
		}
		return null;
	}

	/// <summary>
	/// Resolves a player index to its faction and does nothing if there is none.
	/// </summary>
	public void SwitchToSearching(int wantedBy, Vector2 lastKnownLoc)
	{
		if (FactionRules.GetFaction(wantedBy) is FactionRules faction)
		{
			SwitchToSearching(faction.ID, lastKnownLoc);
		}
	}

	protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		using (TempList<Ship> humanShips = TempList<Ship>.Alloc(base.Sim.Ships.HumanPlayerShips))
		{
			using TempList<ID<FactionRules>> emptyFactions = TempList<ID<FactionRules>>.Alloc();
			foreach (var (faction, list) in _wantedShips)
			{
				// Walking backwards keeps RemoveAt from skipping entries.
				for (int i = list.Count - 1; i >= 0; i--)
				{
					WantedInfo wantedInfo = list[i];
					// A ship that left the sim or stopped being human starts its expiry clock, if
					// it has not started already.
					if (!wantedInfo.Ship.ExistsInSim(base.Sim, true, false) || !wantedInfo.Ship.IsHumanPlayerShip)
					{
						wantedInfo.LastSeenTime ??= base.Sim.LogicalTime;
					}
					// A null LastSeenTime makes the lifted sum null and this comparison false, so
					// entries in sight never expire.
					if (base.Sim.LogicalTime > wantedInfo.LastSeenTime + GetWantedDuration(faction))
					{
						list.RemoveAt(i);
					}
				}
				// If no human ship is in radar here, a list added by OnShipHit stays empty and the
				// faction is dropped below.
				foreach (Ship ship in humanShips)
				{
					CreateOrUpdateWantedInfo(faction, ship);
				}
				if (list.Count == 0)
				{
					emptyFactions.Add(faction);
				}
			}
			// Removal waits until after the loop because changing a dictionary while enumerating
			// it throws.
			foreach (ID<FactionRules> faction in emptyFactions)
			{
				_wantedShips.Remove(faction);
			}
		}
		// Only the tracking lists are dropped; the police ships themselves are left alone.
		if (_policeShips.Count > 0)
		{
			using TempList<ID<FactionRules>> droppedFactions = TempList<ID<FactionRules>>.Alloc();
			foreach (ID<FactionRules> key in _policeShips.Keys)
			{
				if (!_wantedShips.ContainsKey(key))
				{
					droppedFactions.Add(key);
				}
			}
			foreach (ID<FactionRules> faction in droppedFactions)
			{
				_policeShips.Remove(faction);
			}
		}
		foreach (var (faction, wantedInfos) in _wantedShips)
		{
			if (wantedInfos.Count == 0)
			{
				continue;
			}
			if (!_policeShips.TryGetValue(faction, out List<ObjectID> policeShips))
			{
				_policeShips.Add(faction, policeShips = new List<ObjectID>());
			}
			ReputationTitleRules currentReputationTitle = GameMode.GetCurrentReputationTitle(faction);
			// Pending physical spawns count toward the target. Example: target 3, one tracked, one
			// pending gives one more spawn. The loop ends because a physical spawn raises the
			// counter before its first await.
			while (policeShips.Count + _asyncPoliceSpawns < currentReputationTitle.WantedPoliceCount)
			{
				Vector2 nearLoc = Rand.SelectElement(wantedInfos).LastKnownLocation;
				ObjectID policeShipID = SpawnPoliceShipNear(faction, nearLoc);
				// A physical spawn returns default(ObjectID). It is counted through _asyncPoliceSpawns,
				// and the real ID is added later by SpawnPhysicalAfterPreload.
				if (!object.Equals(policeShipID, default(ObjectID)))
				{
					policeShips.Add(policeShipID);
				}
			}
		}
	}

	private ObjectID SpawnPoliceShipNear(ID<FactionRules> faction, Vector2 nearLoc)
	{
		// Throws if no builtin ship matches the faction, fame tier and police tags.
		BuiltinShipRules builtinShipRules = GameApp.Rules.BuiltinShips.GetRandomMatchingShip(Rand, new[] { faction }, GameMode.GetCurrentFameTitle().WantedPoliceTier, null, Rules.Wanted.PoliceShipTags) ?? throw new InvalidOperationException("No police ships matching spawn criteria found.");
		FactionRules factionRules = GameApp.Rules.GetFactionRules(faction);
		Vector2 spawnLoc = GetPoliceSpawnLoc(nearLoc);
		Direction direction = spawnLoc.DirectionTo(nearLoc);
		StasisShipSpawner sss = new StasisShipSpawner(base.Sim, builtinShipRules.ID, spawnLoc, SpawnedShipFeatures.None, Rand.UInt64())
		{
			AI = Rules.Wanted.PoliceAIType,
			Direction = direction,
			PlayerIndex = factionRules.MilitaryPlayerIndex
		};
		// A stasis spawn reserves its ID at once, so it can be tracked right away.
		if (base.Sim.Stasis.ShouldSpawnIntoStasis(spawnLoc))
		{
			base.Sim.Stasis.AddStasisSpawner(sss);
			return sss.ReservedObjectID;
		}
		SpawnPhysicalAfterPreload(sss, faction);
		return default(ObjectID);
	}

	/// <summary>
	/// async void: the increment runs synchronously before the first await. Saving is blocked
	/// during the wait. Delay grows with the pending count, so the third pending spawn waits three
	/// delay units.
	/// </summary>
	private async void SpawnPhysicalAfterPreload(StasisShipSpawner sss, ID<FactionRules> faction)
	{
		_asyncPoliceSpawns++;
		sss.Preload(base.Sim);
		using (GameRoot.GameSavingUnblocker? gameSavingUnblocker = base.Game?.BlockGameSaving())
		{
			await base.Sim.UntilLogicalTimeElapsed((Time)((float)Rules.Wanted.MultiThreadedPoliceSpawnDelay * _asyncPoliceSpawns));
		}
		_asyncPoliceSpawns--;
		sss.Spawn(base.Sim);
		// The list is recreated if FixedUpdate dropped the faction during the wait.
		if (!_policeShips.TryGetValue(faction, out var policeShips))
		{
			_policeShips.Add(faction, policeShips = new List<ObjectID>());
		}
		policeShips.Add(sss.ReservedObjectID);
		// Assumes Spawn registered the ship under its reserved ID.
		Ship ship = base.Sim.Ships[sss.ReservedObjectID];
		ship.Renderer.AnimateFtlJumpIn(ship.WorldFlightDirection);
	}

	private void CreateOrUpdateWantedInfo(ID<FactionRules> wantedBy, Ship ship)
	{
		WantedInfo wantedInfo = null;
		if (_wantedShips.TryGetValue(wantedBy, out var wantedInfos))
		{
			foreach (WantedInfo candidate in wantedInfos)
			{
				if (candidate.Ship == ship)
				{
					wantedInfo = candidate;
					break;
				}
			}
		}
		FactionRules factionRules = GameApp.Rules.GetFactionRules(wantedBy);
		// Being in radar of the faction's military, its civilians or team -1 refreshes or creates
		// the entry. Being out of sight only starts the expiry clock, and only once.
		if (ship.IsWithinRadarOfTeam(factionRules.MilitaryPlayerIndex) || ship.IsWithinRadarOfTeam(factionRules.CivilianPlayerIndex) || ship.IsWithinRadarOfTeam(-1))
		{
			if (wantedInfo == null)
			{
				wantedInfo = new WantedInfo(ship);
				if (wantedInfos == null)
				{
					_wantedShips.Add(factionRules.ID, wantedInfos = new List<WantedInfo>());
				}
				wantedInfos.Add(wantedInfo);
			}
			wantedInfo.LastKnownLocation = ship.DetWorldCenter;
			wantedInfo.LastSeenTime = null;
			wantedInfo.IsSearching = false;
		}
		else if (wantedInfo != null && !wantedInfo.LastSeenTime.HasValue)
		{
			wantedInfo.LastSeenTime = base.Sim.LogicalTime;
		}
	}

	/// <summary>
	/// A null LastSeenTime means the ship is currently seen.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	private class WantedInfo
	{
		[Serialize]
		public readonly Ship Ship;

		[Serialize]
		public Vector2 LastKnownLocation;

		[Serialize(Optional = true)]
		public Time? LastSeenTime;

		[Serialize(Optional = true)]
		public bool IsSearching;

		public WantedInfo(Ship ship)
		{
			Ship = ship;
		}

		public void GetIntegrityHash(IntegrityHash iHash)
		{
			Ship.UniqueID.GetIntegrityHash(iHash);
			LastKnownLocation.GetIntegrityHash(iHash);
			// A null time is hashed as the default value.
			LastSeenTime.GetValueOrDefault().GetIntegrityHash(iHash);
			IsSearching.GetIntegrityHash(iHash);
		}
	}
}
