using System;
using System.Linq;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Modes.Career.Missions.Objectives
{
	/// <summary>
	/// A ship an objective is about, followed by its map node and ID. Each simulation tick of its
	/// node it looks the ship up: it reports the ship coming into and leaving the simulation, and
	/// marks it killed once it is wrecked or gone. What it last saw of the ship (name, tier,
	/// faction, fame) is kept for when the ship is elsewhere.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal class ObjectiveTargetShip
	{
		[Serialize] public ObjectID MapNodeID { get; private set; }
		[Serialize] public ObjectID ShipID { get; private set; }
		[Serialize] public bool IsAlive { get; private set; } = true;
		[Serialize(Optional = true)] public bool KilledByHumanPlayer { get; private set; }
		[Serialize(Optional = true)] string _shipName;
		[Serialize(Optional = true)] int? _tier;
		[Serialize(Optional = true)] ID<FactionRules>? _originalFaction;
		[Serialize(Optional = true)] int? _allegiance;
		[Serialize(Optional = true)] int _fame;
		[Serialize(Optional = true)] int _fameCap;

		readonly GameRoot _game;
		Ship _targetShip;

		public event EventHandler<EventArgs> Killed;
		public event EventHandler<Ship> ShipAdded;
		public event EventHandler<Ship> ShipRemoved;

		/// <summary>
		/// The ship while it is in the current simulation, else null.
		/// </summary>
		public Ship TargetShip => _targetShip;

		/// <summary>
		/// The ship, live or in stasis, while the current simulation is its node's.
		/// </summary>
		public MetaShip? TargetMetaShip => _game.Sim != null && _game.Sim.MapNode.UniqueID == MapNodeID ? MetaShip.GetInSim(_game.Sim, ShipID) : null;

		public MapNode MapNode => _game.Map.Nodes[MapNodeID];

		public ObjectiveTargetShip(GameRoot game, ObjectID mapNodeID, ObjectID shipID)
		{
			_game = game ?? throw new ArgumentNullException(nameof(game));
			MapNodeID = mapNodeID;
			ShipID = shipID;
			_game.EventHub.Tick += OnTick;
		}

		[GenericConstructor]
		ObjectiveTargetShip(GenericSerialReader reader)
		{
			_game = SerialState.CurrentOperation.GetCustomObject<GameRoot>();
			reader.ReflectiveRead(this);
			_game.EventHub.Tick += OnTick;
		}

		public void GetIntegrityHash(IntegrityHash iHash)
		{
			MapNodeID.GetIntegrityHash(iHash);
			ShipID.GetIntegrityHash(iHash);
			IsAlive.GetIntegrityHash(iHash);
			KilledByHumanPlayer.GetIntegrityHash(iHash);
		}

		public string GetXmlTargetName(SimRoot sim)
		{
			Refresh(sim);
			return StringTools.EscapeForXml(_shipName ?? "");
		}

		public Range<int>? GetTargetTier(SimRoot sim)
		{
			Refresh(sim);
			return _tier is int tier ? new Range<int>(tier, tier) : null;
		}

		public ID<FactionRules>? GetTargetOriginalFaction(SimRoot sim)
		{
			Refresh(sim);
			return _originalFaction;
		}

		public int? GetTargetAllegiance(SimRoot sim)
		{
			Refresh(sim);
			return _allegiance;
		}

		/// <summary>
		/// The fame destroying the ship gives and the fame cap above which it gives none; a ship
		/// already killed gives nothing unless includeKilled.
		/// </summary>
		public void GetTargetFameInfo(SimRoot sim, out int fame, out int fameCap, bool includeKilled)
		{
			Refresh(sim);
			fame = IsAlive || includeKilled ? _fame : 0;
			fameCap = _fameCap;
		}

		public bool CanFocus()
		{
			return _targetShip != null && _targetShip.IsWithinRadarOfLocalPlayer;
		}

		/// <summary>
		/// Focuses the camera on the ship when it can be seen; false otherwise.
		/// </summary>
		public bool OnFocused()
		{
			if (!CanFocus())
				return false;
			_targetShip.FocusCamera();
			return true;
		}

		/// <summary>
		/// Takes what can be seen of the ship when the simulation is its node's.
		/// </summary>
		void Refresh(SimRoot sim)
		{
			if (sim == null || sim.MapNode.UniqueID != MapNodeID)
				return;

			Ship ship = sim.Ships[ShipID];
			if (ship == null)
				return;

			_shipName = ship.Metadata.PlainShipName;
			_allegiance = ship.Metadata.PlayerIndex;
			_originalFaction ??= FactionRules.GetFaction(ship.Metadata.OriginalPlayerIndex ?? ship.Metadata.PlayerIndex)?.ID;
			if (ship.SpecialStasisHandler is StasisShipSpawner.StasisHandler handler)
				_tier = GameApp.Rules.BuiltinShips[handler.OriginalSpawner.ShipID].Tier;
			if (sim.Mode is CareerSimModeManager career)
				career.GetShipFameInfo(ship, out _fame, out _fameCap);
		}

		void OnTick(object sender, SimRoot sim)
		{
			if (!IsAlive)
				return;

			if (sim.MapNode.UniqueID != MapNodeID)
			{
				SetTargetShip(null);
				return;
			}

			Ship ship = sim.Ships[ShipID];
			SetTargetShip(ship);
			Refresh(sim);

			// A wrecked ship turns junk; a ship neither live nor in stasis is gone for good.
			if ((ship != null && ship.IsJunk) || MetaShip.GetInSim(sim, ShipID) == null)
			{
				IsAlive = false;
				// Credit goes to the players when one of their ships was there to see it.
				KilledByHumanPlayer = sim.Ships.HumanPlayerShips.Any();
				SetTargetShip(null);
				Killed?.Invoke(this, EventArgs.Empty);
			}
		}

		void SetTargetShip(Ship ship)
		{
			if (ship == _targetShip)
				return;
			Ship old = _targetShip;
			_targetShip = ship;
			if (old != null)
				ShipRemoved?.Invoke(this, old);
			if (ship != null)
				ShipAdded?.Invoke(this, ship);
		}
	}
}
