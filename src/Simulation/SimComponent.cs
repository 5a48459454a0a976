using Garvetix.Game;
using Halfling.Random;
using Halfling.Scene2D;

namespace Garvetix.Simulation;

/// <summary>
/// Represents a <see cref="SceneComponent"/> that specifically operates on the simulation part of the game.
/// </summary>
abstract class SimComponent : SceneComponent
{
    /// <summary>
    /// Gets the <see cref="SimRoot"/> this component belongs to.
    /// </summary>
    public SimRoot Sim { get; }

    /// <summary>
    /// Gets a reference to the current <see cref="GameRoot"/>.
    /// </summary>
    public GameRoot Game => Sim.Game;


    /// <summary>
    /// Gets a <see cref="FastRand"/> instance that can be used within the domain of this
    /// game simulation.
    /// </summary>
    public FastRand Rand => Sim.Rand;


    /// <summary>
    /// Initializes a new instance of the <see cref="SimComponent"/> class.
    /// </summary>
    /// <param name="sim">The <see cref="SimRoot"/> this <see cref="SimComponent"/> belongs to.
    /// Must not be <c>null</c>.</param>
    /// <exception cref="ArgumentNullException"><c>sim</c> is <c>null</c>.</exception>
    protected SimComponent(SimRoot sim)
    {
        // Sim is set once and never changes, so Game and Rand always come from the simulation
        // passed in here.
        if (sim == null)
            throw new ArgumentNullException(nameof(sim));

        Sim = sim;
    }
}
