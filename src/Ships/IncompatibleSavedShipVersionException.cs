using Garvetix.Localization;
using System;

namespace Garvetix.Ships
{
    /// <summary>
    /// Thrown by SavedShipUpgrader when a ship file has a version it cannot upgrade from, such as
    /// one saved by a newer game. Its message is the player-facing text, as with
    /// IncompatibleSavedGameVersionException.
    /// </summary>
    public class IncompatibleSavedShipVersionException : Exception
    {
        public IncompatibleSavedShipVersionException() : base(Strings.GetText("Misc/SavedShipIncompatible")) { }
    }
}
