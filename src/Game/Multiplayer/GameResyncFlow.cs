/*
 * Replaces a running multiplayer game with a fresh copy rebuilt from a save, shown to the player
 * as a modal dialog state. The static entry points push a flow onto the director and, once it
 * pops, return the new game only if the flow marked itself finished. The host saves, announces the
 * byte count over StartDataStreamRpc, copies the bytes to a ChannelStream per connection and waits
 * for confirmed delivery. It then loads its own copy and waits for ClientReadyRpc from every
 * connection before sending ResumeGameRpc. A client loads once its received bytes reach the
 * announced total, reports ready, and builds its net manager when the resume arrives.
 */
using System.Threading.Tasks;
using Garvetix.Gui.Multiplayer;
using Garvetix.Localization;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Application;
using Halfling.Gui.Dialogs;
using Halfling.Logging;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Random;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Garvetix.Game.Multiplayer
{
	abstract class GameResyncFlow : ZeroButtonDialog
	{
		//Starts a resync flow for a host, saving out the game as bytes, streaming those to the clients, then loading them back in.
		public static async Task<GameRoot> StartHostResyncFlow(ConnectionSet<RemoteConnection> connections, ILobbyProvider lobbyProvider, IChannel rpcChannel, IChannel streamChannel, GameRoot curGame, GameSetupScreen gameSetupScreen)
		{
			// The constructor starts the save-and-stream work at once by calling DoHostResyncFlow
			// without awaiting it.
			HostResyncFlow hrf = new HostResyncFlow(connections, lobbyProvider, rpcChannel, streamChannel, curGame, gameSetupScreen);
			// PushState completes when the state is popped; FinishedResync is set only just before
			// a successful flow pops itself, so any other exit returns null.
			await App.Director.PushState(hrf);
			if (!hrf.FinishedResync) return null;
			hrf._newGame.OnResyncedFrom(curGame);
			return hrf._newGame;
		}

		//Starts a resync flow for a client, receiving a save as bytes, then loading the game from the received save bytes.
		public static async Task<GameRoot> StartClientResyncFlow(ConnectionSet<RemoteConnection> connections, IChannel rpcChannel, IChannel streamChannel, GameRoot curGame, GameSetupScreen gameSetupScreen)
		{
			ClientResyncFlow crf = new ClientResyncFlow(connections, rpcChannel, streamChannel, gameSetupScreen);
			await App.Director.PushState(crf);
			// The client also gives up if no connections remain by the time the flow ends.
			if (connections.ConnectionCount == 0 || !crf.FinishedResync) return null;
			crf._newGame.OnResyncedFrom(curGame);
			return crf._newGame;
		}

		protected readonly ConnectionSet<RemoteConnection> _connections;
		protected readonly IChannel _streamChannel;
		protected GameRoot _newGame;

		/// <summary>
		/// Private, so only the nested host and client flows can derive from it; the reflector
		/// registers this instance's RpcInvoker fields and Rpc methods on rpcChannel, told by
		/// isHost which side it is.
		/// </summary>
		private GameResyncFlow(ConnectionSet<RemoteConnection> connections, string message, IChannel rpcChannel, IChannel streamChannel, bool isHost) : base(message)
		{
			if (connections == null) throw new ArgumentNullException("connections");
			_connections = connections;
			_streamChannel = streamChannel;

			RpcReflector rpcReflector = new RpcReflector(GameApp.Messenger, rpcChannel, App.BinarySerializer, isHost);
			rpcReflector.RegisterRpcsFor(this);
		}

		[RpcInvoker("StartDataStreamRpc")]
		protected readonly RpcActionInvoker<long> _startDataStreamRpc;
		[Rpc(Accessibility = RpcAccessibility.Server)]
		protected virtual void StartDataStreamRpc(long totalBytes)
		{
			// Each base RPC throws; subclasses override only the RPCs their side receives (host:
			// ClientReadyRpc; client: StartDataStreamRpc, ResumeGameRpc), so an RPC reaching the
			// wrong side throws.
			throw new InvalidOperationException();
		}

		[RpcInvoker("ClientReadyRpc")]
		protected readonly RpcActionInvoker _clientReadyRpc;
		[Rpc(Accessibility = RpcAccessibility.Client)]
		protected virtual void ClientReadyRpc(Halfling.Network.Rpc.RpcInfo rpcInfo)
		{
			throw new InvalidOperationException();
		}

		[RpcInvoker("ResumeGameRpc")]
		protected readonly RpcActionInvoker<MPNetworkSetupInfo> _resumeGameRpc;
		[Rpc(Accessibility = RpcAccessibility.Server)]
		protected virtual void ResumeGameRpc(MPNetworkSetupInfo setupInfo)
		{
			throw new InvalidOperationException();
		}

		private class HostResyncFlow : GameResyncFlow
		{
			public bool FinishedResync { get; private set; }

			private readonly ILobbyProvider _lobbyProvider;
			/// <summary>
			/// A set, so a repeated ready message from one client counts once.
			/// </summary>
			private readonly HashSet<MessengerID> _clientsReady = new HashSet<MessengerID>();

			public HostResyncFlow(ConnectionSet<RemoteConnection> connections, ILobbyProvider lobbyProvider, IChannel rpcChannel, IChannel streamChannel, GameRoot curGame, GameSetupScreen gameSetupScreen) : base(connections, Strings.GetText("GameResyncFlow/HostSaving"), rpcChannel, streamChannel, true)
			{
				_lobbyProvider = lobbyProvider;
				DoHostResyncFlow(curGame, gameSetupScreen);
			}

			private async void DoHostResyncFlow(GameRoot curGame, GameSetupScreen gameSetupScreen)
			{
				Logger.Log("Resyncing multiplayer game as host...");

				using (MemoryStream ms = new MemoryStream())
				{
					//Serialize the game data to a stream.
					await Task.Run(() => { curGame.SaveTo(ms, out _, true); });
					long totalLength = ms.Length;
					_startDataStreamRpc.Invoke(totalLength, RpcReceivers.Clients);

					//Send the game data to each client.
					List<ChannelStream> streams = new List<ChannelStream>();
					foreach (var conn in _connections)
					{
						var stream = new ChannelStream(_streamChannel, conn.TargetID, true, 0);
						// CopyTo leaves the position at the end, so it is rewound for each
						// connection to send the whole save again.
						ms.Position = 0;
						ms.CopyTo(stream);
						stream.Flush();
						streams.Add(stream);
						// A client that disconnects mid-transfer has its stream removed, so the
						// progress loop stops waiting on it.
						conn.Closed += (a, b) =>
						{
							stream.Dispose();
							streams.Remove(stream);
						};
					}

					while (true)
					{
						//Wait until all clients are accounted for.
						//Update the loading indicator based on the total amount sent across all clients.
						long minBytesSent = streams.Count > 0 ? streams.Min(s => s.BytesSentConfirmed) : totalLength;
						if (minBytesSent >= totalLength) break;

						double progress = (double)minBytesSent / (double)totalLength * 100.0;
						MessageLabel.Text = Strings.FormatText("GameResyncFlow/HostSendingFmt", progress);

						await UntilUpdate();
					}
					foreach (var stream in streams) stream.Dispose();

					//Synthesize a new game from the saved data.
					MessageLabel.Text = Strings.GetText("GameResyncFlow/HostInitializing");
					// The host reloads from the same bytes it sent instead of keeping curGame, so
					// host and clients start from identical deserialized state.
					await Task.Run(() =>
					{
						ms.Position = 0;
						_newGame = GameRoot.Load(ms, g => new MPTempSetupManager(g, true));
					});
					// Loading ran on a worker thread, so the new game's main thread is set to the
					// current one.
					_newGame.SetMainThread(Thread.CurrentThread);

					//Wait for all clients to have also completed the resync.
					MessageLabel.Text = Strings.GetText("GameResyncFlow/HostWaiting");
					// Every connection in the set must have reported ready before the host
					// resumes.
					while (!_connections.All(c => _clientsReady.Contains(c.TargetID)))
					{
						await UntilUpdate();
					}

					//Resume the game.
					MPNetworkSetupInfo setupInfo = ((BaseMPManager)curGame.NetManager).CreateMPSetupInfo(CryptoRand.Instance.UInt64());
					MessageLabel.Text = Strings.GetText("GameResyncFlow/HostResuming");
					_resumeGameRpc.Invoke(setupInfo, RpcReceivers.Clients);

					//Now we can set Net Manager.
					_newGame.NetManager = new MPHostManager(gameSetupScreen, _lobbyProvider, _newGame, _connections, setupInfo, true, false);
					_newGame.NetManager.OnGameCreated(_newGame.Mode.Init);
					FinishedResync = true;
					App.Director.TryPopState(this);
				}
			}

			protected override void ClientReadyRpc(RpcInfo rpcInfo)
			{
				_clientsReady.Add(rpcInfo.SenderID);
			}
		}

		private class ClientResyncFlow : GameResyncFlow
		{
			public bool FinishedResync { get; private set; }

			private readonly GameSetupScreen _gameSetupScreen;
			private ChannelStream _stream;
			private long _totalExpectedBytes;

			public ClientResyncFlow(ConnectionSet<RemoteConnection> connections, IChannel rpcChannel, IChannel streamChannel, GameSetupScreen gameSetupScreen) : base(connections, Strings.FormatText("GameResyncFlow/ClientReceivingFmt", 0), rpcChannel, streamChannel, false)
			{
				_gameSetupScreen = gameSetupScreen;
			}

			protected override void StartDataStreamRpc(long totalBytes)
			{
				Logger.Log("Resyncing multiplayer game as client...");
				_totalExpectedBytes = totalBytes;
				//Using the stream channel that we were sent payloads on
				_stream = new ChannelStream(_streamChannel, true);
				_streamChannel.MessageReceived += OnStreamMessageReceived;
				OnStreamMessageReceived(null, null);
			}

			private async void OnStreamMessageReceived(object sender, MessageReceivedEventArgs e)
			{
				// _stream is cleared once loading begins, so messages arriving afterwards do
				// nothing.
				if (_stream == null) return;
				long bytesReceived = _stream.BytesReceived;

				if (bytesReceived < _totalExpectedBytes)
				{
					// Expecting 2000 bytes with 500 received shows 25%.
					double progress = (double)bytesReceived / (double)_totalExpectedBytes * 100.0;
					MessageLabel.Text = Strings.FormatText("GameResyncFlow/ClientReceivingFmt", progress);
				}
				else
				{
					//We have all the data.
					using (MemoryStream buf = new MemoryStream())
					{
						// Buffered data is copied out and the channel stream disposed before the
						// slow load starts.
						_stream.CopyTo(buf);
						buf.Position = 0;
						_stream.Dispose();
						_stream = null;

						MessageLabel.Text = Strings.GetText("GameResyncFlow/ClientInitializing");
						await Task.Run(() =>
						{
							//Load the game from the data stream.
							_newGame = GameRoot.Load(buf, g => new MPTempSetupManager(g, false));
						});
						_newGame.SetMainThread(Thread.CurrentThread);

						//Tell the host we are ready to resume.
						MessageLabel.Text = Strings.GetText("GameResyncFlow/ClientWaiting");
						_clientReadyRpc.Invoke(RpcReceivers.Server);
					}
				}
			}

			protected override void ResumeGameRpc(MPNetworkSetupInfo setupInfo)
			{
				// Resume is valid only after this client's load has finished and set _newGame.
				if (_newGame == null) throw new InvalidOperationException("Host resumed the game before we are ready!");

				MessageLabel.Text = Strings.GetText("GameResyncFlow/ClientResuming");

				_newGame.NetManager = new MPClientManager(_gameSetupScreen, _newGame, _connections, setupInfo, true, false);
				_newGame.NetManager.OnGameCreated(_newGame.Mode.Init);
				FinishedResync = true;
				App.Director.TryPopState(this);
			}
		}
	}
}
