using Garvetix.Simulation;

namespace Garvetix.Modes
{
    /// <summary>
    /// Creates the mode manager of a new simulation, after the simulation has set itself up.
    /// </summary>
    internal delegate SimModeManager SimModeFactory(SimRoot sim);
}
