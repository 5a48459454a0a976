namespace Garvetix.Multiplayer;

/// <summary>
/// A chat channel: messages sent by this player and by the others arrive through ChatReceived.
/// </summary>
internal interface IChatProvider
{
	event System.Action<ChatMessage> ChatReceived;

	bool CanSendChat { get; }

	void SendChat(ChatMessage msg);
}
