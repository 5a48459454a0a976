using Halfling;
using Halfling.ObjectBits;
using Garvetix.Game;

namespace Garvetix.Simulation;
/// <summary>
/// Holds no state; every check reads only the saved node passed in, so calling it on the same node
/// twice gives the same result.
/// </summary>
static class SavedSimUpgrader
{
    /// <summary>
    /// Checks the specified <see cref="OBNode"/> containing information about a saved
    /// game state (<see cref="SimRoot"/>) for compatibility with the current
    /// <see cref="SimRoot"/> implementation.
    /// </summary>
    /// <param name="node">The <see cref="OBNode"/> space to upgrade. Must not be <c>null</c>.</param>
    /// <exception cref="ArgumentNullException">The specified argument was <c>null</c>.</exception>
    /// <exception cref="IncompatibleSavedGameVersionException">The saved game has a version other than 0.</exception>
    public static void Upgrade(OBNode node)
    {
        if (node == null)
            throw new ArgumentNullException(nameof(node));

        // A save without a "Version" entry is read as version 0, so it passes the check below and
        // is treated as current.
        int version = App.ObjectBitsSerializer.ReadOptionalFromPath(node, "Version", 0);

        // Saved games with any version other than the current one are not supported.
        while (version != 0)
            throw new IncompatibleSavedGameVersionException();
    }
}
