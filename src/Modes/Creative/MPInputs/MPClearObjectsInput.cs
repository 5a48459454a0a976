using System;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

/// <summary>
/// Clears the current simulation of the chosen kinds of objects (the creative menu's "clear
/// everything", "clear debris" and "clear projectiles").
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ClearObjects")]
class MPClearObjectsInput : MPInput
{
	[Flags]
	public enum ObjectTypes
	{
		None = 0,
		/// <summary>Ships that count as significant (not debris).</summary>
		SignificantShips = 1,
		/// <summary>Debris: pieces of ships that no longer count as ships.</summary>
		InsignificantShips = 2,
		/// <summary>Resource nuggets floating in space.</summary>
		Nuggets = 4,
		/// <summary>Bullets and other projectiles in flight.</summary>
		Projectiles = 8,
		/// <summary>Planets, points of interest and the other doodads.</summary>
		Doodads = 16,
		All = SignificantShips | InsignificantShips | Nuggets | Projectiles | Doodads,
	}

	[Serialize]
	public ObjectTypes Types { get; private set; }

	public override bool IsEmpty => Types == ObjectTypes.None;

	public MPClearObjectsInput(ObjectTypes types)
	{
		Types = types;
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		SimRoot sim = game.Sim;

		if ((Types & (ObjectTypes.SignificantShips | ObjectTypes.InsignificantShips)) != 0)
		{
			// A copy, since removing changes the list.
			foreach (var ship in sim.Ships.ToList())
			{
				var type = ship.IsSignificant ? ObjectTypes.SignificantShips : ObjectTypes.InsignificantShips;
				if ((Types & type) != 0)
					sim.Ships.Remove(ship, true, false);
			}
		}

		if ((Types & ObjectTypes.Nuggets) != 0)
			sim.Nuggets.Clear();

		if ((Types & ObjectTypes.Projectiles) != 0)
		{
			foreach (var bullet in sim.Bullets.ToList())
				sim.Bullets.Remove(bullet);
		}

		if ((Types & ObjectTypes.Doodads) != 0)
		{
			foreach (var doodad in sim.Doodads.ToList())
				sim.Doodads.Remove(doodad, true);
		}
	}
}
