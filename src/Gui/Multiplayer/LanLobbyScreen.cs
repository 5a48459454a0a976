/*
 * A lobby screen that connects at construction through a broadcast lobby provider and keeps any
 * chat messages passed in.
 */
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Gui.Components.DataBinding;
using Halfling.Network;

namespace Garvetix.Gui.Multiplayer
{
	internal class LanLobbyScreen : LobbyScreen
	{
		public LanLobbyScreen(MenuBackground background, ListDataSource<ChatRecord> chatMessages = null)
			: base(background)
		{
			OnConnected(new BroadcastLobbyProvider(GameApp.Messenger.Broadcaster), chatMessages);
		}
	}
}
