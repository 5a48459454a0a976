/*
 * Self-destructs a batch of ships, with the same structure as the part version. Null entries are
 * skipped. Unless force is set, a ship is skipped when the sender fails the permission check for
 * the mode, or when the ship is not in the sim. Each remaining ship self-destructs over Duration,
 * which defaults to five.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SelfDestructShips")]
	class MPSelfDestructShipsInput : MPInput
	{
		public override bool IsEmpty
		{
			get
			{
				return Ships.Count == 0;
			}
		}

		/// <summary>
		/// Has no setter; deserialization fills this list in place.
		/// </summary>
		[Serialize(ReadContentOnly = true)] public List<Ship> Ships { get; } = new List<Ship>();
		[Serialize] public Time Duration { get; set; } = (Time)5f;

		public MPSelfDestructShipsInput()
		{
		}
		public MPSelfDestructShipsInput(Ship ship)
		{
			Ships.Add(ship);
		}

		public MPSelfDestructShipsInput(IEnumerable<Ship> ships)
		{
			Ships.AddRange(ships);
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			// Throws on an empty list even though IsEmpty reports the same case.
			if (Ships.Count == 0)
				throw new Exception("Expected at least one ship.");

			for (int i = 0; i < Ships.Count; ++i)
			{
				var s = Ships[i];
				if (s == null)
					continue;

				if (!force)
				{
					// Unlimited self-destruct modes only need IsCommandableBy; other modes need
					// CanExecuteCommandsFrom.
					if (!(game.Sim.Mode.AllowUnlimitedSelfDestruct() ?
							s.Commands.IsCommandableBy(playerIndex) :
							s.Commands.CanExecuteCommandsFrom(playerIndex)) ||
							!s.ExistsInSim(game.Sim))
						continue;
				}

				s.SelfDestruct(Duration, false);
			}
		}
	}
}
