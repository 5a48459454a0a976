namespace Garvetix.Game.Multiplayer
{
    internal abstract partial class BaseMPManager
    {
        /// <summary>
        /// Channels of the game's splitter that host and clients open by number; both sides must
        /// open the same number for the same messages. Channels 0 (input ticks), 2 and 11 (RPCs)
        /// and 3 (chat) are opened by the constructor.
        /// </summary>
        public static class ChannelID
        {
            /// <summary>The host's per-tick updates to the clients (input delay, hashes).</summary>
            public const byte HostUpdate = 1;
            /// <summary>RPCs of a game launch or resync.</summary>
            public const byte GameLaunchSeterMessage = 9;
            /// <summary>The game state streamed during a launch or resync.</summary>
            public const byte StreamMessage = 10;
        }
    }
}
