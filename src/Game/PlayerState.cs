/*
 * Holds one player's index, team and money, with the team defaulting to the index on creation;
 * only index, team and money feed the integrity hash.
 */
using System;
using Garvetix.Game.Multiplayer;
using Halfling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
namespace Garvetix.Game;
[ReflectiveSerialization(Explicit = true)]
internal class PlayerState
{
	private bool p_existsDeterministically;

	public GameRoot Game { get; }

	[Serialize]
	public int Index { get; private set; }

	[Serialize(Optional = true)]
	public int Team { get; set; }

	[Serialize(Optional = true)]
	public int Money { get; set; }

	public int AnticipatedMoneyDelta { get; set; }

	public bool ExistsDeterministically
	{
		get
		{
			return p_existsDeterministically;
		}
		set
		{
			// A one-way latch: setting the current value does nothing, false to true is allowed,
			// and true to false throws.
			if (value != p_existsDeterministically)
			{
				if (p_existsDeterministically)
				{
					throw new InvalidOperationException("Cannot set ExistsDeterministically to false after making PlayerState deterministic.");
				}
				p_existsDeterministically = value;
			}
		}
	}

	public PlayerState(GameRoot game, int index)
	{
		if (game == null)
		{
			throw new ArgumentNullException("game");
		}
		Game = game;
		Index = index;
		Team = index;
	}

	[GenericConstructor]
	protected PlayerState(GenericSerialReader reader)
	{
		// Needs an active SerialState that carries a GameRoot, as GameSimArchive.LoadSim sets up,
		// before the reflective read runs.
		Game = SerialState.CurrentOperation.GetCustomObject<GameRoot>();
		reader.ReflectiveRead(this);
	}

	public void GetIntegrityHash(IntegrityHash iHash)
	{
		Index.GetIntegrityHash(iHash);
		Team.GetIntegrityHash(iHash);
		Money.GetIntegrityHash(iHash);
	}

	public int AddMoney(int amount)
	{
		// Sums in long and then clamps, so overflow saturates: Money of int.MaxValue - 10 plus 100
		// ends at int.MaxValue. The change event fires even when the amount is 0.
		Money = (int)Mathx.Clamp((long)Money + (long)amount, int.MinValue, int.MaxValue);
		Game.EventHub.OnPlayerMoneyChanged(this);
		return Money;
	}
}
