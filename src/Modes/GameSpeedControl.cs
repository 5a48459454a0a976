namespace Garvetix.Modes
{
    /// <summary>
    /// Who may change the game speed in a multiplayer game.
    /// </summary>
    internal enum GameSpeedControl
    {
        /// <summary>Every player may pause and change the speed.</summary>
        Everyone,
        /// <summary>Only the host may.</summary>
        HostOnly,
        /// <summary>Nobody may: the speed stays as set up.</summary>
        Disabled,
    }
}
