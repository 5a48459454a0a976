using Garvetix.Game;

namespace Garvetix.Modes
{
    /// <summary>
    /// Creates the mode manager of a new game once the game's net manager and GUI exist.
    /// </summary>
    internal delegate GameModeManager GameModeFactory(GameRoot game);
}
