/*
 * Carries one chat line, with an optional team, between peers; the reader constructor fills the
 * serialized fields and then sanitizes the name and text.
 */
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Multiplayer;

[ReflectiveSerialization(Explicit = true)]
class ChatMessage
{
	[Serialize]
	public string PlayerName;
	[Serialize]
	public string Text;
	[Serialize]
	public int? Team;
	public string UniquePlayerKey;

	public ChatMessage(string playerName, string text, int? team = null, string uniquePlayerKey = null)
	{
		PlayerName = playerName;
		UniquePlayerKey = uniquePlayerKey;
		Text = text;
		Team = team;
	}

	[GenericConstructor]
	public ChatMessage(GenericSerialReader reader)
	{
		// Sanitizing runs after ReflectiveRead so it replaces the received values; UniquePlayerKey
		// has no [Serialize] attribute and is never set here, so it stays null.
		reader.ReflectiveRead(this);

		PlayerName = TextUtils.SanitizePlayerName(PlayerName);
		Text = TextUtils.SanitizeChatText(Text);
	}
}
