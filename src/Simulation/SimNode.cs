using Garvetix.Game;
using Halfling.Scene2D;

namespace Garvetix.Simulation;

/// <summary>
/// Represents a <see cref="SceneNode"/> that specifically operates on the simulation part of the game.
/// </summary>
class SimNode : SceneNode
{
    /// <summary>
    /// Gets the <see cref="SimRoot"/> this node belongs to.
    /// </summary>
    public SimRoot Sim => Root as SimRoot;

    /// <summary>
    /// Gets a reference to the current <see cref="GameRoot"/>.
    /// </summary>
    public GameRoot Game => Sim?.Game;


    /// <summary>
    /// Initializes a new instance of the <see cref="SimNode"/> class.
    /// </summary>
    /// <param name="name">The name of this <see cref="SceneNode"/> instance.</param>
    public SimNode(string name = "unnamed node")
        : base(name)
    { }
}
