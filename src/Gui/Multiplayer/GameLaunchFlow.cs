/*
 * Runs the multiplayer launch handshake inside a modal dialog and gives each side a ready GameRoot
 * with its network manager attached. The host serializes its GameInit, sends the byte count by
 * RPC, streams the bytes to every connection, builds its own game, waits for every client to
 * report ready, and then broadcasts the setup info. Each client reads the stream, deserializes and
 * builds the game off the UI thread, reports ready, and attaches its manager when the start RPC
 * arrives. Both sides set FinishedLaunch and pop the dialog, and the static entry points await
 * that pop to return the game or null.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game;
using Halfling;
using Halfling.Network;
using Garvetix.Modes;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvetix.Multiplayer;
using Garvetix.Localization;
using Halfling.Gui.Dialogs;
using Garvetix.Game.Multiplayer;
using Halfling.Application;
using Halfling.Logging;
using Halfling.Network.Rpc;
using Halfling.Random;

namespace Garvetix.Gui.Multiplayer
{
    /// <summary>
    /// The constructor is private, so only the nested host and client flows can derive from this
    /// dialog.
    /// </summary>
    abstract class GameLaunchFlow : ZeroButtonDialog
    {
        protected readonly ConnectionSet<RemoteConnection> _connections;
        protected readonly IChannel _streamChannel;
        protected GameRoot _game;

        /// <summary>
        /// Each attribute names the RPC method its invoker calls on the remote side, matching the
        /// virtual methods in the Network IO region.
        /// </summary>
        [RpcInvoker("StartDataStreamRpc")]
        protected readonly RpcActionInvoker<long> _startDataStreamRpc;
        [RpcInvoker("ClientReadyRpc")]
        protected readonly RpcActionInvoker _clientReadyRpc;
        [RpcInvoker("StartGameRpc")]
        protected readonly RpcActionInvoker<MPNetworkSetupInfo> _startGameRpc;

        /// <summary>
        /// RPC registration happens here, before the derived constructor body runs, because the
        /// host constructor starts sending RPCs right away.
        /// </summary>
        private GameLaunchFlow(ConnectionSet<RemoteConnection> connections, string message, IChannel rpcChannel, IChannel streamChannel, bool isHost)
            : base(message)
        {
            if (connections == null) throw new ArgumentNullException(nameof(connections));

            _connections = connections;
            _streamChannel = streamChannel;

            RpcReflector rpcReflector = new RpcReflector(GameApp.Messenger, rpcChannel, App.BinarySerializer, isHost);
            rpcReflector.RegisterRpcsFor(this);
        }

        public static async Task<GameRoot> StartHostLaunchFlow(ConnectionSet<RemoteConnection> connections,
            ILobbyProvider lobbyProvider, IChannel rpcChannel, IChannel streamChannel,
            GameInit init, GameSetupScreen gameSetupScreen, bool recordInputs)
        {
            if (init == null) throw new ArgumentNullException(nameof(init));

            HostLaunchFlow slf = new HostLaunchFlow(
                connections, lobbyProvider, rpcChannel, streamChannel, init, gameSetupScreen, recordInputs);
            await App.Director.PushState(slf);
            // The game is returned only if the flow reached its final step; if the dialog was
            // popped any other way, the result is null.
            return (slf.FinishedLaunch) ? slf._game : null;
        }

        public static async Task<GameRoot> StartClientLaunchFlow(ConnectionSet<RemoteConnection> connections,
            IChannel rpcChannel, IChannel streamChannel, GameSetupScreen gameSetupScreen, bool recordInputs)
        {
            ClientLaunchFlow clf = new ClientLaunchFlow(connections, rpcChannel, streamChannel, gameSetupScreen, recordInputs);
            await App.Director.PushState(clf);
            // The connection count is also checked, so losing the host connection gives null even
            // if a game object exists.
            return (connections.ConnectionCount > 0 && clf.FinishedLaunch) ? clf._game : null;
        }

        #region Network IO

        /// <summary>
        /// These base versions throw, and only the side that receives each call overrides it, so a
        /// call that reaches the wrong side fails loudly.
        /// </summary>
        [Rpc(Accessibility = RpcAccessibility.ClientOnly)]
        protected virtual void StartDataStreamRpc(long totalBytes)
        {
            throw new InvalidOperationException();
        }

        [Rpc(Accessibility = RpcAccessibility.ServerOnly)]
        protected virtual void ClientReadyRpc(RpcInfo rpcInfo)
        {
            throw new InvalidOperationException();
        }

        [Rpc(Accessibility = RpcAccessibility.ClientOnly)]
        protected virtual void StartGameRpc(MPNetworkSetupInfo setupInfo)
        {
            throw new InvalidOperationException();
        }
        #endregion

        #region HostLaunchFlow

        class HostLaunchFlow : GameLaunchFlow
        {
            readonly ILobbyProvider _lobbyProvider;

            public bool FinishedLaunch { get; private set; }

            /// <summary>
            /// Holds the sender IDs of clients that sent ClientReadyRpc; a repeated ready message
            /// from the same client changes nothing.
            /// </summary>
            readonly System.Collections.Generic.HashSet<MessengerID> _clientsReady = new System.Collections.Generic.HashSet<MessengerID>();

            public HostLaunchFlow(ConnectionSet<RemoteConnection> connections, ILobbyProvider lobbyProvider, IChannel rpcChannel, IChannel streamChannel,
                GameInit init, GameSetupScreen gameSetupScreen, bool recordInputs)
                : base(connections, Strings.FormatText("GameLaunchFlow/HostSendingFmt", 0), rpcChannel, streamChannel, true)
            {
                _lobbyProvider = lobbyProvider;

                // This is async void and runs without being awaited: it returns at its first
                // await, and the rest continues as frame updates drive it.
                DoHostLaunchFlow(init, gameSetupScreen, recordInputs);
            }

            async void DoHostLaunchFlow(GameInit init, GameSetupScreen gameSetupScreen, bool recordInputs)
            {
                Logger.Log($"Starting multiplayer game as host " +
                           $"with {init.MPPlayers.Count(p => p.IsHuman)} total human players.");

                using MemoryStream ms = new MemoryStream();
                {
                    // The writer is never disposed, because disposing a BinaryWriter closes the
                    // underlying stream, and ms must stay readable for the copies below.
                    BinaryWriter writer = new BinaryWriter(ms);
                    App.BinarySerializer.Write(writer, init);
                }

                long totalLength = ms.Length;
                // The length is sent before any bytes so each client can show progress and knows
                // when it has received everything.
                _startDataStreamRpc.Invoke(totalLength);

                List<ChannelStream> streams = new List<ChannelStream>();
                foreach (RemoteConnection connection in _connections)
                {
                    ChannelStream stream = new ChannelStream(_streamChannel, connection.TargetID, true);

                    // CopyTo leaves the position at the end, so the buffer is rewound for each
                    // connection.
                    ms.Position = 0;
                    ms.CopyTo(stream);
                    stream.Flush();

                    streams.Add(stream);

                    // When a peer disconnects, its stream is dropped, so the progress minimum no
                    // longer waits on bytes that will never be confirmed.
                    connection.Closed += (o, a) =>
                    {
                        stream.Dispose();
                        streams.Remove(stream);
                    };
                }

                long GetConfirmedBytes()
                {
                    // Progress follows the slowest peer: with a total of 1000 and confirmations of
                    // 400 and 900, this returns 400. With no streams left, it returns totalLength
                    // so the loop ends.
                    return (streams.Count > 0) ? streams.Min(s => s.BytesSentConfirmed) : totalLength;
                }

                long confirmedBytesRead;
                while ((confirmedBytesRead = GetConfirmedBytes()) < totalLength)
                {
                    // For example, 400 of 1000 gives 40 percent.
                    double percentDone = (double)confirmedBytesRead / totalLength * 100;
                    MessageLabel.Text = Strings.FormatText("GameLaunchFlow/HostSendingFmt", percentDone);
                    await UntilUpdate();
                }

                foreach (var stream in streams)
                {
                    stream.Dispose();
                }

                MessageLabel.Text = Strings.GetText("GameLaunchFlow/HostInitializing");
                // The game is built on a pool thread; SetMainThread then runs after the await, on
                // the thread that continues this flow.
                await Task.Run(() => _game = init.CreateGame(g => new MPTempSetupManager(g, true)));
                _game.SetMainThread(Thread.CurrentThread);

                MessageLabel.Text = Strings.GetText("GameLaunchFlow/HostWaiting");
                // The check runs against the current connection set on every frame, so the host
                // starts only after each connected client has reported ready.
                while (!_connections.All(c => _clientsReady.Contains(c.TargetID)))
                {
                    await UntilUpdate();
                }

                // A random 64-bit instance ID is logged on both sides and sent in the setup info.
                ulong instanceID = CryptoRand.Instance.UInt64();
                Logger.Log("Multiplayer Instance ID: " + instanceID.ToString());

                MPNetworkSetupInfo setupInfo = new MPNetworkSetupInfo(instanceID, _connections, init.MPPlayers, init.HasTeams);

                MessageLabel.Text = Strings.GetText("GameLaunchFlow/HostStarting");
                // Clients get the start call before the host builds its own manager.
                _startGameRpc.Invoke(setupInfo);

                _game.NetManager = new MPHostManager(gameSetupScreen, _lobbyProvider, _game, _connections, setupInfo, false, recordInputs);
                _game.NetManager.OnGameCreated(init);
                FinishedLaunch = true;
                App.Director.TryPopState(this);
            }

            protected override void ClientReadyRpc(RpcInfo rpcInfo)
            {
                _clientsReady.Add(rpcInfo.SenderID);
            }
        }
        #endregion

        #region ClientLaunchFlow

        class ClientLaunchFlow : GameLaunchFlow
        {
            readonly GameSetupScreen _gameSetupScreen;
            readonly bool _recordInputs;

            /// <summary>
            /// This is null before StartDataStreamRpc and again once the data is complete, and the
            /// message handler returns early in both cases.
            /// </summary>
            ChannelStream _stream;
            long _totalExpectedBytes;

            GameInit _init;

            public bool FinishedLaunch { get; private set; }

            public ClientLaunchFlow(ConnectionSet<RemoteConnection> connections, IChannel rpcChannel, IChannel streamChannel, GameSetupScreen gameSetupScreen, bool recordInputs)
                : base(connections, Strings.FormatText("GameLaunchFlow/ClientReceivingFmt", 0), rpcChannel, streamChannel, false)
            {
                _gameSetupScreen = gameSetupScreen;
                _recordInputs = recordInputs;
            }

            protected override void StartDataStreamRpc(long totalBytes)
            {
                _totalExpectedBytes = totalBytes;
                _stream = new ChannelStream(_streamChannel, true);
                _streamChannel.MessageReceived += OnStreamMessageReceived;
                // The handler is called once here with null arguments to account for bytes that
                // arrived before the subscription; with totalBytes of 0, this call completes the
                // load at once.
                OnStreamMessageReceived(null, null);
            }

            async void OnStreamMessageReceived(object sender, MessageReceivedEventArgs e)
            {
                if (_stream == null) return;

                long receivedBytes = _stream.BytesReceived;
                if (receivedBytes < _totalExpectedBytes)
                {
                    // For example, 250 of 1000 bytes gives 25 percent.
                    double percentDone = (double)receivedBytes / _totalExpectedBytes * 100;
                    MessageLabel.Text = Strings.FormatText("GameLaunchFlow/ClientReceivingFmt", percentDone);
                }
                else
                {
                    using MemoryStream buf = new MemoryStream();
                    _stream.CopyTo(buf);
                    buf.Position = 0;
                    // The stream is cleared before the await, so messages that arrive during
                    // deserialization return early and cannot run this completion branch a second
                    // time.
                    _stream.Dispose();
                    _stream = null;

                    MessageLabel.Text = Strings.GetText("GameLaunchFlow/ClientInitializing");

                    await Task.Run(() =>
                    {
                        BinaryReader reader = new BinaryReader(buf);
                        _init = App.BinarySerializer.Read<GameInit>(reader);

                        _game = _init.CreateGame(g => new MPTempSetupManager(g, false));
                    });
                    // This runs after the await, so the thread recorded is the one continuing this
                    // handler, not the pool thread that built the game.
                    _game.SetMainThread(Thread.CurrentThread);

                    MessageLabel.Text = Strings.GetText("GameLaunchFlow/ClientWaiting");
                    // Ready is sent only after the game exists, and the host waits for it before
                    // sending StartGameRpc.
                    _clientReadyRpc.Invoke(RpcReceivers.Server);
                }
            }

            protected override void StartGameRpc(MPNetworkSetupInfo setupInfo)
            {
                // The start call is valid only after this client's ready message, which is sent
                // only once _game is set.
                if (_game == null) throw new InvalidOperationException("Host started the game before we are ready!");

                Logger.Log($"Starting multiplayer game as client " +
                           $"with {setupInfo.Players.Count} total players.");
                Logger.Log("Multiplayer Instance ID: " + setupInfo.InstanceID.ToString());

                MessageLabel.Text = Strings.GetText("GameLaunchFlow/ClientStarting");
                _game.NetManager = new MPClientManager(_gameSetupScreen, _game, _connections, setupInfo, false,
                    _recordInputs);
                
                _game.NetManager.OnGameCreated(_init);
                // The init data is needed only by OnGameCreated, so the reference is released
                // afterwards.
                _init = null;
                FinishedLaunch = true;
                App.Director.TryPopState(this);
            }
        }
        #endregion
    }
}
