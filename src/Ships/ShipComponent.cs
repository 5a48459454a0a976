/*
 * Base for scene components that can only attach to a Ship; it exposes the owning ship, its
 * simulation root, game and random source.
 */
#nullable enable

using System;
using System.Runtime.CompilerServices;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Garvetix.Game;
using Garvetix.Simulation;

namespace Garvetix.Ships;

[ReflectiveSerialization(Explicit = true)]
internal abstract class ShipComponent : SceneComponent
{
	public Ship? Ship { get; private set; }

	public SimRoot? Sim => base.RootNode as SimRoot;

	public GameRoot? Game => Sim?.Game;

	/// <summary>
	/// Throws while detached, since there is no ship to draw randomness from.
	/// </summary>
	public FastRand Rand => Ship?.Rand ?? throw new InvalidOperationException("Not attached to a ship.");

	protected sealed override void OnComponentAttaching(SceneNode node)
	{
		if (!(node is Ship ship))
		{
			throw new InvalidOperationException("Attempted to attach a ShipComponent to a non-ship node.");
		}
		// The hook runs before Ship is assigned, so during the hook the property still holds its
		// previous value.
		OnShipComponentAttaching(ship);
		Ship = ship;
	}

	protected virtual void OnShipComponentAttaching(Ship ship)
	{
	}

	protected sealed override void OnComponentDetached(SceneNode node)
	{
		Ship? ship = Ship;
		Ship = null;
		// Ship is cleared first, and the hook receives the former ship.
		OnShipComponentDetached(ship);
	}

	protected virtual void OnShipComponentDetached(Ship? ship)
	{
	}
}
