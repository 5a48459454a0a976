using System.IO;
using Garvetix.Multiplayer;
using Halfling;
using Xunit;

namespace Garvetix.Tests
{
	public class ChatMessageTests
	{
		// Sent and received as ChannelChatProvider does, the sender being another player's game.
		static ChatMessage SendAndReceive(ChatMessage message)
		{
			TestApp.Init();
			var stream = new MemoryStream();
			App.BinarySerializer.Write(new BinaryWriter(stream), message);
			stream.Position = 0;
			return App.BinarySerializer.Read<ChatMessage>(new BinaryReader(stream));
		}

		[Fact]
		public void AReceivedChatMessageIsCleaned()
		{
			var received = SendAndReceive(new ChatMessage("  Bob\u0007\n", "hi\tthere\r\n" + new string('x', 250), 1));
			Assert.Equal("Bob", received.PlayerName);
			Assert.Equal("hithere" + new string('x', 193), received.Text);
			Assert.Equal(1, received.Team);

			// Lobby chat has no team; names are cut to 20 characters, emoji dropped.
			received = SendAndReceive(new ChatMessage(new string('n', 25) + "\U0001F600", "ok"));
			Assert.Equal(new string('n', 20), received.PlayerName);
			Assert.Null(received.Team);
		}
	}
}
