/*
 * Abstract per-player view exposing identity, latency, observer and leave state; every instance is
 * tied to a non-null GameRoot, which the constructor checks.
 */
using Halfling;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Timing;
using System;

namespace Garvetix.Game.Multiplayer;

abstract class MPPlayer
{
	protected readonly GameRoot _game;

	public abstract MessengerID PlayerID { get; }
	public abstract string Name { get; }
	public abstract bool HasLeftGame { get; }
	public abstract Time Latency { get; }

	public abstract bool IsDelayingGame { get; }

	public abstract bool IsObserver { get; }

	protected MPPlayer(GameRoot game)
	{
		if (game == null)
			throw new ArgumentNullException(nameof(game));

		_game = game;
	}
}
