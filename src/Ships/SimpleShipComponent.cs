/*
 * Gives ship components a required owning ship and reaches its simulation, game and random source
 * through it. Sim and Game come back null when missing, while Rand throws.
 */
using System;
using Halfling;
using Halfling.Random;
using Halfling.Serialization;
using Garvetix.Game;
using Garvetix.Simulation;

namespace Garvetix.Ships;

[ReflectiveSerialization(Explicit = true)]
abstract class SimpleShipComponent
{
    public Ship Ship { get; }
    public SimRoot? Sim => Ship.Sim;
    public GameRoot? Game => Sim?.Game;
    public FastRand Rand => Ship.Rand ?? throw new InvalidOperationException("Not attached to a ship.");

    protected SimpleShipComponent(Ship ship)
    {
        Ship = ship ?? throw new ArgumentNullException(nameof(ship));
    }
}
