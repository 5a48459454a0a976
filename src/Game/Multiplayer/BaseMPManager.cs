/*
 * Runs a lockstep multiplayer session in which simulation time only moves past an input tick once
 * every player's inputs for that tick are queued. Update batches local inputs into numbered
 * InputTick messages a few ticks ahead and sends them, while OnInputTickReceived queues remote
 * ones per player. AdvanceNetworkTime then runs each tick by executing all queued inputs in
 * player-ID order, completing awaited signals and checking integrity hashes. The same path writes
 * a tagged recording stream, which LoadReplayedInputs can feed back as a replay. Subclasses supply
 * the input delay, sender validation, connection handling and resync, and EndGame tears everything
 * down exactly once.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui.Multiplayer;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Multiplayer;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Halfling;
using Halfling.Application;
using Halfling.Async;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Logging;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;
using Halfling.Timing;


#nullable enable
namespace Garvetix.Game.Multiplayer
{
    /// <summary>
    /// NetManager implementation using a simple input sync model.
    /// </summary>
    internal abstract partial class BaseMPManager : NetManager
    {
        /// <summary>
        /// Chooses the RPC and chat role, and decides whether a locally closed connection counts as
        /// Kicked or Deliberate.
        /// </summary>
        private readonly bool _isHost;
        protected readonly GameSetupScreen _gameSetupScreen;
        protected readonly BinarySerializer _serializer;
        protected readonly ConnectionSet<RemoteConnection> _connections;
        /// <summary>
        /// Multiplexes the connection set's multicaster into numbered channels: 0 carries input
        /// ticks, 2 carries manager RPCs, 3 carries chat and 11 carries game mode RPCs.
        /// </summary>
        protected readonly ChannelSplitter8 _splitter;
        private readonly SerializedChannel<InputTick> _inputTickChannel;

        /// <summary>
        /// The enum is serialized into the close message sent to peers and read back in
        /// OnConnectionClosed. Its member names also form localization keys, so renaming a member
        /// changes both the wire value and the message text.
        /// </summary>
        protected enum GameEndReason
        {
            Deliberate,
            Kicked,
            ConnectionLost,
            Resyncing,
            ReturnToGameSetup,
        }

        public NetworkRules Rules => GameApp.Rules.Simulation.Network;

        public ulong InstanceID { get; }

        public override Time NetworkTime => _networkTime;

        /// <summary>
        /// Time since the current tick's boundary. For example, at 20 ticks per second and tick 40
        /// the boundary is 2.0, so a network time of 2.03 gives 0.03.
        /// </summary>
        public override Time TimeSinceInputTick
        {
            get
            {
                Time inputTickTime = (Time)(_curInputTick / (double)Rules.InputTicksPerSecond);
                return _networkTime - inputTickTime;
            }
        }

        public override Time InputTickInterval => (Time)(1f / Rules.InputTicksPerSecond);

        public int NetworkInputTick => _curInputTick;

        public sealed override MessengerID LocalPlayerID => GameApp.Messenger.UniqueID;

        public MPPlayer LocalPlayer => _playerInfos[LocalPlayerID];

        public MessengerID HostPlayerID { get; }
        public MPPlayer HostPlayer => _playerInfos[HostPlayerID];

        /// <summary>
        /// True whenever channel 9 is not open on the splitter.
        /// </summary>
        public sealed override bool AlwaysUpdate => !_splitter.IsChannelOpen(9);
        public override bool AllowNewGame => false;
        public override bool AllowQuitToDesktop => false;
        public override bool AllowAutoPause => false;
        public override bool RequiresNetworkedInputs => true;
        public override bool IsMultiplayer => true;
        public override bool ShowPlayerBoard => true;
        public override bool ShowTutorials => false;
        /// <summary>
        /// Replay mode is defined purely by LoadReplayedInputs having filled the replay queue.
        /// </summary>
        public override bool IsViewingReplay => _replayInputs != null;
        public bool IsEnded => _gameEnded;
        public IReadOnlyCollection<MPPlayer> Players => _playerInfos.Values;

        /// <summary>
        /// Inputs accepted since the last send. Update serializes and disposes them, so the manager
        /// owns each input once it is added here.
        /// </summary>
        private readonly List<MPInput> _outgoingInputs = new();
        /// <summary>
        /// A sorted map, so every peer iterates players in the same ID order when executing inputs
        /// and checking readiness.
        /// </summary>
        private readonly SortedDictionary<MessengerID, PlayerInfo> _playerInfos = new();
        /// <summary>
        /// Starts at 1 to match PlayerInfo's first expected tick, because tick numbers must be
        /// contiguous from there.
        /// </summary>
        private int _nextInputTickToSend = 1;

        /// <summary>
        /// Wall-clock time not yet turned into network time. It is dropped, not carried over,
        /// whenever the simulation is stalled.
        /// </summary>
        private Time _realDeltaTime;
        private Time _networkTime;
        private int _curInputTick;

        /// <summary>
        /// One completion source per awaited signal, shared by all callers waiting on that signal
        /// until it completes.
        /// </summary>
        private readonly Dictionary<MPSignals, TaskCompletionSource> _signalCompletionSources = new();

        /// <summary>
        /// Counter-based waits: the first is bumped before a tick's inputs run, the second after
        /// signals resolve, and the third tracks network time at each tick start.
        /// </summary>
        private readonly UntilValueTaskQueue<int> _tickTasks = new();
        private readonly UntilValueTaskQueue<int> _afterTickTasks = new();
        private readonly UntilValueTaskQueue<Time> _networkTimeTasks = new();

        protected readonly bool _recordInputs;
        protected IntegrityHash? _validateHashRecording;
        protected byte[]? _validateHashRecordingBytes;
        /// <summary>
        /// Replay state is all null outside replay mode; LoadReplayedInputs creates the queues
        /// together.
        /// </summary>
        private Queue<InputTick>? _replayInputs;
        private Queue<(int tick, MPSignals signal)>? _replaySignals;
        /// <summary>
        /// Signals the local code has awaited during a replay, matched against recorded signal
        /// ticks in IsReadyForTick.
        /// </summary>
        private HashSet<MPSignals>? _localReplaySignals;
        private Queue<(int tick, int hash)>? _replayIntegrityHashes;
        /// <summary>
        /// When set, Update prints replay progress against this final tick.
        /// </summary>
        private int? _lastReplayTick;

        /// <summary>
        /// Vote IDs count upward from int.MinValue; global and local IDs use separate counters.
        /// </summary>
        private int _nextGlobalVoteID = int.MinValue;
        private int _nextLocalVoteID = int.MinValue;

        public GameChatBox ChatBox { get; }

        private bool _gameEnded;
        private bool _isOutOfSync;

        protected BaseMPManager(GameSetupScreen gameSetupScreen, GameRoot game, ConnectionSet<RemoteConnection> connections,
            MPNetworkSetupInfo setupInfo, bool isHost, bool isResync, bool recordInputs) : base(game, setupInfo.EnableDesyncDebugging)
        {
            ArgumentNullException.ThrowIfNull(gameSetupScreen);
            ArgumentNullException.ThrowIfNull(connections);
            ArgumentNullException.ThrowIfNull(setupInfo);

            InstanceID = setupInfo.InstanceID;
            _isHost = isHost;
            _gameSetupScreen = gameSetupScreen;
            _connections = connections;
            _recordInputs = recordInputs;

            _serializer = CreateSerializer();

            _splitter = new ChannelSplitter8(connections.Multicaster);
            // Sends on a closed channel are not treated as errors, which matters after EndGame
            // closes the splitter.
            _splitter.ThrowIfChannelNotOpen = false;

            // Set up base channels.
            _inputTickChannel = new SerializedChannel<InputTick>(
                _splitter.OpenChannel(0), _serializer);
            _inputTickChannel.MessageReceived += OnInputTickReceived;

            // Set up RPCs.
            RpcReflector rpc = new(GameApp.Messenger, _splitter.OpenChannel(2),
                _serializer, isHost, default);
            // Binds this instance's Rpc-marked methods to channel 2, with host rights when this
            // peer is the host.
            rpc.RegisterRpcsFor(this);

            RpcReflector rpcGame = new(GameApp.Messenger, _splitter.OpenChannel(11), _serializer, isHost, default);
            rpcGame.RegisterRpcsFor(Game.Mode);

            // Fails before any player is created, because LocalPlayer and the send loop index
            // _playerInfos by the local ID.
            if(setupInfo.Players.All(p => p.PlayerID != LocalPlayerID))
                throw new Exception("SetupInfo does not contain the ID of the local player.");
            
            // Set up players.
            foreach(MPNetworkPlayerSetupInfo playerInfo in setupInfo.Players)
            {
                // Duplicate player IDs make Add throw. HostPlayerID keeps its default if no entry
                // is flagged as host.
                _playerInfos.Add(playerInfo.PlayerID, new PlayerInfo(this, game, playerInfo.PlayerID, playerInfo.Name,
                    playerInfo.IsObserver, playerInfo.HasLeft));
                if(playerInfo.IsHost)
                    HostPlayerID = playerInfo.PlayerID;
            }

            // Chat messages use the persistent transmit mode on channel 3.
            IChatProvider chatProvider = new ChannelChatProvider( 
                _splitter.OpenChannel(3), TransmitMode.Persistent, isHost);

            // Set up chat box as first child of root overlay.
            ChatBox = new GameChatBox(chatProvider, gameSetupScreen.ChatMessages,
                setupInfo.HasTeams ? GetLocalPlayerTeam : null);
            ChatBox.Location = new Vector2(10f, 44f);
            // Inserted at index 0 so the chat box is the first child of the root overlay.
            game.Gui.RootWidget.Children.Insert(0, ChatBox);

            // Unsubscribed in EndGame, so connection events after the game ends do not reach the
            // handler.
            _connections.ConnectionRemoved += OnConnectionClosed;
        }

        /// <summary>
        /// Recording starts only once the game exists, because SetupRecording receives the game's
        /// init data.
        /// </summary>
        public override void OnGameCreated(GameInit init)
        {
            base.OnGameCreated(init);
            if(_recordInputs)
                SetupRecording(init);
        }

        /// <summary>
        /// How many ticks ahead of the current tick local inputs are scheduled to run.
        /// </summary>
        protected abstract int GetInputTickDelay();

        protected abstract bool ValidateSendingPlayer(MessengerID fromID, MessengerID playerID);

        protected abstract void OnConnectionClosed(GameEndReason reason, MessengerID connectionID);

        /// <summary>
        /// Sends one InputTick for every tick up to the current tick plus the delay, and only the
        /// last one carries the pending inputs. For example, with current tick 10, delay 3 and
        /// next-to-send 11, ticks 11 and 12 go out empty and tick 13 holds all queued inputs. Each
        /// tick is also queued for the local player, so local inputs run through the same path as
        /// remote ones.
        /// </summary>
        public override void Update()
        {
            // Discarding the accumulated time here keeps the clock from jumping forward by the
            // whole stalled period once sync resumes.
            if(_isOutOfSync || !_splitter.IsOpen)
            {
                _realDeltaTime = Time.Zero;
                return;
            }

            int targetTick = _curInputTick + GetInputTickDelay();
            
            while(_nextInputTickToSend <= targetTick)
            {
                // OriginalTick stores the tick that was current when this message was built.
                InputTick tick = InputTick.Alloc(InstanceID, LocalPlayerID, _nextInputTickToSend, _curInputTick);
                // Only the final scheduled tick carries inputs; the earlier ones just fill gaps so
                // the receiver's sequence stays contiguous.
                if(_nextInputTickToSend == targetTick)
                {
                    for(int i = 0; i < _outgoingInputs.Count; i++)
                    {
                        using TempMemoryStream stream = TempMemoryStream.Alloc();
                        MPInput input = _outgoingInputs[i];
                        // Written as the MPInput base type so the reader can rebuild the concrete
                        // input polymorphically.
                        _serializer.Write(stream.Writer, input, typeof(MPInput));
                        tick.Inputs.Add(stream.ToArray());

                        // Local data is kept only on the local copy. This property is not
                        // serialized, so remote peers never receive it.
                        tick.InputsLocalData ??= new List<object?>();
                        tick.InputsLocalData.Add(input.GetLocalData());

                        // After serialization only the bytes and local data remain, so the input
                        // object is released here.
                        input.Dispose();
                    }
                    _outgoingInputs.Clear();
                }
                // Enqueued locally before sending, because EnqueueInputTick enforces the same
                // contiguous numbering for the local player.
                _playerInfos[LocalPlayerID].EnqueueInputTick(tick);

                _inputTickChannel.SendMessage(tick, TransmitMode.Persistent);
                _nextInputTickToSend++;
            }

            // In developer mode this hotkey draws one value from the simulation's random generator
            // outside of any tick, on this peer only.
            if(GameApp.IsDeveloperMode && App.Keyboard.HotkeyDown(ViKey.E, ViKey.LeftControl, ViKey.LeftAlt))
                Sim.Rand.Int32();
            
            _realDeltaTime += GetTargetAdjustedDeltaTime();

            // Progress is shown only when a replay was loaded. It also reports whether the
            // recording carried a desync hash, with the fixed-update bucket name when applicable.
            if(_lastReplayTick is int lastReplayTick)
            {
                float percent = (float)_curInputTick / lastReplayTick * 100;
                int replayPercent = (int)percent;
                App.Dev.Print($"REPLAY: {_curInputTick}/{lastReplayTick} ({replayPercent}%)");
                if(_validateHashRecording != null)
                {
                    App.Dev.Print("REPLAY HAS DESYNC");
                    App.Dev.Print($"Desync Bucket: {_validateHashRecording.Phase}/{_validateHashRecording.Bucket}{(_validateHashRecording.Phase == IntegrityHashPhase.FixedUpdate ? $" ({FixedUpdateBuckets.GetBucketName(_validateHashRecording.Bucket)})" : "")}");
                }
                else
                {
                    App.Dev.Print("NO DESYNC IN REPLAY");
                }
            }
        }

        /// <summary>
        /// Network time may rise freely up to just below the next tick's boundary; only crossing
        /// that boundary needs every player's input. For example, at 20 ticks per second with
        /// current tick 4, time can reach the largest double under 0.25. If tick 5 is ready it runs
        /// and the cap moves to just under 0.30. The method returns true when time advanced or a
        /// tick ran.
        /// </summary>
        public override bool AdvanceNetworkTime(out bool isInputTick)
        {
            if(_isOutOfSync || !_splitter.IsOpen)
            {
                isInputTick = false;
                return false;
            }
            
            // Assume we cannot advance and determine the upper bound for the 
            // network time from that situation.

            double nextTickTime = (_curInputTick + 1) / (double)Rules.InputTicksPerSecond;

            // Because time is clamped to the decremented boundary, reaching it is the signal that
            // the next tick must run before any further progress.
            if(_networkTime >= (Time)Mathx.BitDecrement(nextTickTime))
            {
                // We are at the upper bound. Check if we can actually advance.
                if(IsReadyForTick(_curInputTick + 1))
                {
                    // Advance and fire tick events.
                    _curInputTick++;
                    // The cap is recomputed right away so the time step below uses the new tick's
                    // boundary.
                    nextTickTime = (_curInputTick + 1) / (double)Rules.InputTicksPerSecond;

                    CheckGameSyncDebug(IntegrityHashPhase.TickStart, -1);

                    // Tick waiters are released before this tick's inputs execute, while
                    // after-tick waiters are released only once inputs and signals are done.
                    _tickTasks.Value++;
                    _networkTimeTasks.Value = _networkTime;

                    foreach(PlayerInfo playerInfo in _playerInfos.Values)
                    {
                        // IsReadyForTick ensured each player who has not left has this tick at the
                        // head of the queue. A departed player with nothing queued is skipped, and
                        // DequeueInputTick throws if the head tick differs.
                        if(playerInfo.QueuedInputTicks > 0)
                        {
                            using InputTick tick = playerInfo.DequeueInputTick(_curInputTick);
                            // During a replay the live ticks are still dequeued to keep the queues
                            // in step, but their inputs are ignored in favour of the recorded
                            // ones.
                            if(_replayInputs is null)
                            {
                                // Only ticks with inputs are recorded, under tag 0, and each
                                // record is flushed so the file is usable if the game stops
                                // abruptly.
                                if(_recording is not null && tick.Inputs.Count > 0)
                                {
                                    _recording.Write((byte)0);
                                    _serializer.Write(_recording, tick);
                                    _recording.Flush();
                                }
                                
                                for(int j = 0; j < tick.Inputs.Count; j++)
                                {
                                    MemoryStream inputStream = new(tick.Inputs[j]);
                                    BinaryReader inputReader = new(inputStream);
                                    using(MPInput input = _serializer.Read<MPInput>(inputReader))
                                    {
                                        int index = Game.GetHumanPlayerIndex(tick.PlayerID);
                                        // Permission is checked again at execution on every peer,
                                        // so the decision comes from the shared simulation state
                                        // rather than the sender's.
                                        if(Game.Mode.AllowMPInput(input, index, playerInfo.PlayerID))
                                        {
                                            // Local data exists only on ticks this peer produced,
                                            // and index j lines up with the input bytes of the
                                            // same index.
                                            if(tick.InputsLocalData != null)
                                                input.SetLocalData(tick.InputsLocalData[j]);
                                            input.Execute(Game, index, playerInfo.PlayerID);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if(_replayInputs != null)
                    {
                        // Replays every recorded tick for this tick number. The queue is in file
                        // order, so entries for the same tick must be adjacent.
                        while(_replayInputs.Count > 0 && _replayInputs.Peek().Tick == _curInputTick)
                        {
                            InputTick tick = _replayInputs.Dequeue();

                            if(_recording is not null && tick.Inputs.Count > 0)
                            {
                                _recording.Write((byte)0);
                                _serializer.Write(_recording, tick);
                                _recording.Flush();
                            }
                            
                            for(int j = 0; j < tick.Inputs.Count; j++)
                            {
                                MemoryStream inputStream = new(tick.Inputs[j]);
                                BinaryReader inputReader = new(inputStream);
                                using(MPInput input = _serializer.Read<MPInput>(inputReader))
                                {
                                    int index = Game.GetHumanPlayerIndex(tick.PlayerID);
                                    if(Game.Mode.AllowMPInput(input, index, tick.PlayerID))
                                    {
                                        input.Execute(Game, index, tick.PlayerID);
                                    }
                                }
                            }
                        }
                    }
                    
                    // Runs commands that the executed inputs queued, before signals and hashes are
                    // evaluated.
                    Sim.ExecuteQueued();

                    // A signal completes once every player has either left or reported it through
                    // an executed MPSignalInput. Matches are collected first, because removing
                    // from the dictionary while iterating over it would throw.
                    if(_signalCompletionSources.Count > 0)
                    {
                        using TempList<(MPSignals signal, TaskCompletionSource source)> completedSignals = TempList<(MPSignals, TaskCompletionSource)>.Alloc();
                        foreach((MPSignals signal, TaskCompletionSource source) in _signalCompletionSources)
                        {
                            if(_playerInfos.Values.All(p => p.HasLeftGame || p.Signals.Contains(signal)))
                                completedSignals.Add((signal, source));
                        }

                        foreach((MPSignals signal, TaskCompletionSource source) in completedSignals)
                        {
                            
                            // Clearing the signal from every player lets the same signal be
                            // awaited again later without counting stale reports.
                            foreach(PlayerInfo playerInfo in _playerInfos.Values)
                                playerInfo.Signals.Remove(signal);
                            _signalCompletionSources.Remove(signal);
                            source.SetResult();
                            
                            // Completed signals are recorded under tag 2 with the tick they fired
                            // on, so a replay can complete them at the same tick.
                            if(_recording is not null)
                            {
                                _recording.Write((byte)2);
                                _recording.Write(_curInputTick);
                                _serializer.Write(_recording, signal);
                                _recording.Flush();
                            }
                        }
                    }

                    _afterTickTasks.Value++;

                    CheckGameSync(IntegrityHashPhase.TickStart, 0);

                    // Tag 3 stores the hash computed at this tick, which a replay compares against
                    // its own.
                    if(_recording is not null)
                    {
                        _recording.Write((byte)3);
                        _recording.Write(_curInputTick);
                        _recording.Write(LastIntegrityHash);
                        _recording.Flush();
                    }

                    if(_replayIntegrityHashes is not null)
                    {
                        // Recorded hashes are compared tick by tick. The first mismatch shows a
                        // dialog and discards the remaining hashes, and matching the last one
                        // shows an end-of-replay dialog.
                        while(_replayIntegrityHashes.Count > 0 && _replayIntegrityHashes.Peek().tick == _curInputTick)
                        {
                            (int _, int hash) = _replayIntegrityHashes.Dequeue();
                            if(hash != LastIntegrityHash)
                            {
                                OneButtonDialog.Show("Recording desynced from original.");
                                _replayIntegrityHashes.Clear();
                                break;
                            }
                            if(_replayIntegrityHashes.Count == 0)
                            {
                                OneButtonDialog.Show("End of Replay");
                                break;
                            }
                        }
                    }

                    OnTick(_curInputTick);
                    isInputTick = true;
                }
                else
                {
                    // Not every player is ready, so the accumulated time is dropped and the clock
                    // stays at the boundary until inputs arrive.
                    _realDeltaTime = Time.Zero;
                    isInputTick = false;
                    return false;
                }
            }
            else
            {
                isInputTick = false;
            }

            // If we reached here, we are free to increase the network time, but cannot progress further.

            double upperBound = Mathx.BitDecrement(nextTickTime);
            // For example, with time 0.20, an accumulated 0.10 and a cap just under 0.25, the new
            // time is the cap and about 0.05 of accumulated time is left over.
            double newNetworkTime = Mathx.Min((double)(_networkTime + _realDeltaTime), upperBound);
            if((Time)newNetworkTime > _networkTime)
            {
                // Only the consumed part is removed, so leftover time carries into the next call
                // once the tick is ready.
                _realDeltaTime -= (Time)newNetworkTime - _networkTime;
                _networkTime = (Time)newNetworkTime;
                return true;
            }
            // Time could not grow, but a tick that just ran still counts as progress.
            return isInputTick;
        }

        public override sealed void EnqueueInput(MPInput input)
        {
            if(input == null)
                throw new ArgumentNullException(nameof(input));
            // Empty inputs and inputs the mode rejects are dropped. Accepted ones get an immediate
            // local-only effect and then wait in _outgoingInputs for the real, synchronized
            // execution after the input delay.
            if(!input.IsEmpty && Game.Mode.AllowMPInput(input, Game.LocalPlayerIndex, LocalPlayerID))
            {
                input.ExecuteLocalImmediate(Game);
                _outgoingInputs.Add(input);
            }
        }

        /// <summary>
        /// Every caller for a signal shares one completion source. Outside a replay the signal is
        /// broadcast as an input; during a replay it is only noted locally, so IsReadyForTick can
        /// release the recorded occurrence.
        /// </summary>
        public override sealed ValueTask UntilSignalled(MPSignals signal)
        {
            if(!_signalCompletionSources.TryGetValue(signal, out TaskCompletionSource? source))
                _signalCompletionSources.Add(signal, source = new TaskCompletionSource());
            if(_localReplaySignals != null)
            {
                _localReplaySignals.Add(signal);
            }
            else
            {
                EnqueueInput(new MPSignalInput(signal));
            }
            return new ValueTask(source.Task);
        }

        public override sealed Task UntilTick(int count = 1)
        {
            return _tickTasks.UntilDelta(count);
        }

        public override sealed Task UntilAfterTick(int count = 1)
        {
            return _afterTickTasks.UntilDelta(count);
        }

        public override Task UntilNetworkTimeElapsed(Time time)
        {
            return _networkTimeTasks.UntilDelta(time);
        }

        public override string GetDebugText()
        {
            using TempStringBuilder sb = TempStringBuilder.Alloc(out StringBuilder text);
            text.AppendLine("Input Tick: " + NetworkInputTick);
            text.AppendLine("Input Tick Delay: " + GetInputTickDelay());
            foreach (PlayerInfo playerInfo in _playerInfos.Values)
            {
                if(playerInfo.PlayerID == LocalPlayerID)
                    continue;
                text.AppendLine("Queued Inputs: " + playerInfo.QueuedInputTicks);
            }
            return text.ToString();
        }
        
        /// <summary>
        /// Reads tagged records until the stream ends, in the same layout the recording writes: 0
        /// is an input tick, 1 is an integrity hash followed by a length-prefixed byte block, 2 is
        /// a signal with its tick, and 3 is a tick's hash. Any other tag throws. The largest tick
        /// seen becomes the replay's end for progress reporting.
        /// </summary>
        public void LoadReplayedInputs(BinaryReader reader, Stream stream)
        {
            _replayInputs = new Queue<InputTick>();
            _replaySignals = new Queue<(int tick, MPSignals signal)>();
            _localReplaySignals = new HashSet<MPSignals>();
            _replayIntegrityHashes = new Queue<(int tick, int hash)>();

            int lastTick = 0;
            
            while(stream.Position < stream.Length)
            {
                byte type = reader.ReadByte();
                switch (type)
                {
                    case 0:
                        InputTick inputTick = _serializer.Read<InputTick>(reader);
                        _replayInputs.Enqueue(inputTick);
                        lastTick = Mathx.Max(lastTick, inputTick.Tick);
                        break;
                    case 1:
                        // The hash and its bytes are what GetHashValidator compares against at the
                        // matching point in the simulation.
                        _validateHashRecording = _serializer.Read<IntegrityHash>(reader);
                        int length = reader.ReadInt32();
                        _validateHashRecordingBytes = reader.ReadBytes(length);
                        break;
                    case 2:
                        int signalTick = reader.ReadInt32();
                        MPSignals signal = _serializer.Read<MPSignals>(reader);
                        _replaySignals.Enqueue((signalTick, signal));
                        lastTick = Mathx.Max(lastTick, signalTick);
                        break;
                    case 3:
                        int hashTick = reader.ReadInt32();
                        int hash = reader.ReadInt32();
                        _replayIntegrityHashes.Enqueue((hashTick, hash));
                        lastTick = Mathx.Max(lastTick, hashTick);
                        break;
                    default:
                        throw new Exception($"Unknown recording type {type}.");
                }
            }
            
            TimeSpan timeSpan = TimeSpan.FromSeconds(lastTick / Rules.InputTicksPerSecond);
            
            Logger.Log($"Replay is {timeSpan} long.");

            _lastReplayTick = lastTick;
        }

        /// <summary>
        /// Builds a setup snapshot from the current players, including those who have left, under a
        /// caller-supplied instance ID.
        /// </summary>
        public MPNetworkSetupInfo CreateMPSetupInfo(ulong instanceID)
        {
            MPNetworkSetupInfo setupInfo = new(instanceID, ChatBox.HasTeamToggle);
            foreach(PlayerInfo playerInfo in _playerInfos.Values)
            {
                bool isHost = playerInfo.PlayerID == HostPlayerID;
                setupInfo.Players.Add(new MPNetworkPlayerSetupInfo(playerInfo.PlayerID, playerInfo.Name, isHost,
                    playerInfo.IsObserver, playerInfo.HasLeftGame));
            }
            return setupInfo;
        }

        /// <summary>
        /// Closing an active chat input consumes the Escape press; otherwise the press is left for
        /// other handlers.
        /// </summary>
        public override bool OnEscapePressed()
        {
            if(ChatBox.SelfInputActive)
            {
                ChatBox.SelfInputActive = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The sorted dictionary's indexer throws for an unknown ID; TryGetPlayer is the
        /// non-throwing form.
        /// </summary>
        public MPPlayer GetPlayer(MessengerID playerID)
        {
            return _playerInfos[playerID];
        }

        public bool TryGetPlayer(MessengerID playerID, [MaybeNullWhen(false)] out MPPlayer player)
        {
            if(_playerInfos.TryGetValue(playerID, out PlayerInfo? playerInfo))
            {
                player = playerInfo;
                return true;
            }
            player = null;
            return false;
        }

        public override bool IsPlayerHost(MessengerID playerID)
        {
            return playerID == HostPlayerID;
        }

        public CommandID AllocGlobalVoteID(bool assertOnSceneThread = true)
        {
            // Global vote IDs carry no owner, while local ones carry the local player ID, so equal
            // counter values from different players still give distinct IDs.
            return new CommandID(null, _nextGlobalVoteID++);
        }

        public CommandID AllocLocalVoteID()
        {
            return new CommandID(LocalPlayerID, _nextLocalVoteID++);
        }

        protected virtual void OnTick(int tick)
        {
        }

        /// <summary>
        /// Ticks stamped with another instance ID are ignored. A sender not permitted to speak for
        /// the named player causes an exception, and EnqueueInputTick rejects ticks that are out of
        /// order. Accepted ticks are then passed to ForwardInputTick, which does nothing unless a
        /// subclass overrides it.
        /// </summary>
        private void OnInputTickReceived(object? sender, DeserializedMessageReceivedEventArgs<InputTick> e)
        {
            InputTick inputTick = e.Message.Object;
            if(inputTick.InstanceID != InstanceID)
                return;
                
            if(!ValidateSendingPlayer(e.Message.SenderID!.Value, inputTick.PlayerID))
                throw new Exception($"Player {e.Message.SenderID} is not allowed to send us input on behalf of player {inputTick.PlayerID}.");

            _playerInfos[inputTick.PlayerID].EnqueueInputTick(inputTick);
            
            ForwardInputTick(inputTick, e.Message.SenderID.Value, _inputTickChannel);
        }

        protected virtual void ForwardInputTick(InputTick it, MessengerID senderID, SerializedChannel<InputTick> channel)
        {
        }

        /// <summary>
        /// Determines whether every player has input queued for the specified tick
        /// (or has left the game) and whether replayed signals for the tick are available.
        /// </summary>
        /// <param name="tick"> The tick to check for. </param>
        /// <returns> True if the simulation may advance to the tick. </returns>
        private bool IsReadyForTick(int tick)
        {
            // Check all players (if we don't, the sim cannot advance, because it needs input from all players.)
            bool result = true;
            // Every player is visited, even after one fails, so each player's delaying flag
            // reflects this check.
            foreach(PlayerInfo playerInfo in _playerInfos.Values)
            {
                bool isReady = playerInfo.HasQueuedInputTick(tick) || playerInfo.HasLeftGame;
                playerInfo.SetIsDelayingGame(!isReady);
                if(!isReady)
                    result = false;
            }
            
            // In a replay, a signal recorded for this tick is consumed only after local code has
            // awaited it. Otherwise the tick is held back, so awaited signals complete at their
            // recorded tick.
            if(_replaySignals != null)
            {
                while(_replaySignals.Count > 0)
                {
                    (int signalTick, MPSignals signal) = _replaySignals.Peek();
                    if(signalTick != tick)
                        break;
                    if(_localReplaySignals!.Remove(signal))
                    {
                        // Counted as a report from the local player, which AdvanceNetworkTime
                        // checks when completing the signal.
                        _playerInfos[LocalPlayerID].Signals.Add(signal);
                        _replaySignals.Dequeue();
                    }
                    else
                    {
                        result = false;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Runs once, and a second call throws. It calls the subclass hook, closes the recording
        /// and splitter, and then unsubscribes from connection removal. Setup and resync keep the
        /// connections and setup screen. Every other reason disposes the setup screen, sends the
        /// reason to all peers as the close message and moves to the lobby.
        /// </summary>
        protected async void EndGame(GameEndReason reason, bool showMessage)
        {
            if(_gameEnded)
                throw new InvalidOperationException($"Game is already ended. (Reason: {reason})");
            _gameEnded = true;
            Logger.Log("Ending game for reason: " + reason);

            OnGameEnding(reason);

            _recording?.Close();
            _recording = null;

            _splitter.Close();
            _connections.ConnectionRemoved -= OnConnectionClosed;

            if(reason is GameEndReason.ReturnToGameSetup or GameEndReason.Resyncing)
            {
                // Return to game setup by popping all unrelated states.
                App.Director.PopStatesUntil(Game, true);

                if(reason == GameEndReason.ReturnToGameSetup)
                {
                    App.Director.PushState(_gameSetupScreen);
                    // The match results screen is pushed last so it is shown above the setup
                    // screen, which also receives it along with the callback.
                    IAppState? matchResultsScreen = Game.Mode.GetMatchResultsScreen(out Action? afterDisplayResults);
                    _gameSetupScreen.SetMatchResults(matchResultsScreen, afterDisplayResults);
                    
                    if(matchResultsScreen != null)
                    {
                        App.Director.PushState(matchResultsScreen);
                    }
                }

                if(showMessage)
                {
                    // The localization key is built from the enum member's name.
                    string message = Strings.GetText("Multiplayer/GameEndReason/" + reason);
                    OneButtonDialog.Show(message);
                }
            }
            else
            {
                try
                {
                    _gameSetupScreen.Dispose();
                }
                catch
                {
                    Logger.Log("GameEndReason: " + reason);
                    throw;
                }
                
                using MessageData msg = MessageData.Alloc();
                _serializer.Write(msg.GetWriter(), reason);
                _connections.CloseAllConnections(msg);

                // The game state is popped only after the dialog is dismissed, so the message is
                // shown on top of the game.
                if(showMessage)
                {
                    App.Director.PopStatesUntil(Game);
                    
                    string message = Strings.GetText("Multiplayer/GameEndReason/" + reason);
                    await OneButtonDialog.Show(message);
                    
                    App.Director.PopState(Game);
                }

                App.Director.PushState(LobbyScreen.CreateDefault(_gameSetupScreen.Background, null));
            }
        }

        protected virtual void OnGameEnding(GameEndReason reason)
        {
        }

        /// <summary>
        /// Maps the disconnection cause to an end reason. A local close counts as Kicked on the
        /// host and Deliberate on a client, a close after a remote request reads the reason the
        /// peer serialized in EndGame, and a remote drop is ConnectionLost. Any other cause throws.
        /// </summary>
        private void OnConnectionClosed(object? sender, ConnectionClosedEventArgs<RemoteConnection> e)
        {
            if(IsEnded)
                throw new InvalidOperationException("OnConnectionClosed called after the game was ended.");
                
            GameEndReason reason = e.Cause switch
            {
                DisconnectionCause.Local => _isHost ? GameEndReason.Kicked : GameEndReason.Deliberate,
                DisconnectionCause.LocalAfterRemote => _serializer.Read<GameEndReason>(e.Message.Data.GetReader()),
                DisconnectionCause.Remote => GameEndReason.ConnectionLost,
                _ => throw new ArgumentOutOfRangeException()
            };
            OnConnectionClosed(reason, e.Connection.TargetID);
        }

        protected override void OnGamePopped(object? sender, EventArgs e)
        {
            base.OnGamePopped(sender, e);
            // Leaving the game screen without an explicit end still ends the game, without a
            // message.
            if(!_gameEnded)
                EndGame(GameEndReason.Deliberate, false);
        }

        /// <summary>
        /// Applies the host's latency report to each player; players who have left keep their last
        /// latency.
        /// </summary>
        protected void OnHostUpdate(HostUpdate update)
        {
            foreach(PlayerInfo playerInfo in _playerInfos.Values)
                playerInfo.OnHostUpdate(update);
        }

        /// <summary>
        /// Called by OnLoadGameStartRpc, and throws unless a subclass overrides it.
        /// </summary>
        protected virtual void StartNewGameClient()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A validator is returned only at the exact tick, input tick, phase and bucket recorded in
        /// a replay's hash record. Each call of the returned delegate reads the next four bytes of
        /// the recorded block, so calls must follow the recorded order. Every call to this method
        /// starts a fresh stream at the beginning of the block.
        /// </summary>
        protected IntegrityHashValidator? GetHashValidator(int tick, int inputTick, IntegrityHashPhase phase,
            int bucket)
        {
            if(_validateHashRecording is not null
                && _validateHashRecording.Tick == tick
                && _validateHashRecording.InputTick == inputTick
                && _validateHashRecording.Phase == phase
                && _validateHashRecording.Bucket == bucket)
            {
                MemoryStream stream = new(_validateHashRecordingBytes!);
                BinaryReader reader = new(stream);
                return (int hash, out int expectedHash) =>
                {
                    expectedHash = reader.ReadInt32();
                    return hash == expectedHash;
                };
            }
            return null;
        }

        private int GetLocalPlayerTeam()
        {
            // Observers get a fixed value instead of a team lookup, because they have no team in
            // the game's player state.
            if(LocalPlayer.IsObserver)
                return -5;
                
            return Game.GetPlayerState(LocalPlayerID).Team;
        }

        protected async Task<bool> ShowLoadGameVoteGui(CommandID voteID, string gameName)
        {
            string promptFmt = "Multiplayer/LoadGameVoteFmt";
            string prompt = Strings.FormatText(promptFmt, gameName);
            // The vote needs a unanimous result, and only a Passed result counts as true.
            VoteWindow.VoteResult result = await VoteWindow.ShowVote(Game, voteID,
                VoteWindow.VoteMode.Unanimous, prompt, HostPlayerID);
            return result == VoteWindow.VoteResult.Passed;
        }

        #region RPCs

        [RpcInvoker(nameof(OnPlayerLeftRpc))]
        protected readonly RpcActionInvoker<MessengerID, PlayerLeaveCause> _onPlayerLeftRpc;
        [Rpc(Accessibility = RpcAccessibility.HostOnly)]
        private void OnPlayerLeftRpc(MessengerID playerID, PlayerLeaveCause cause)
        {
            if(IsEnded)
                throw new InvalidOperationException("OnPlayerLeftRpc called after the game was ended.");

            PlayerInfo player = _playerInfos[playerID];

            player.OnLeftGame();
            ChatBox.DisplaySystemMessage(MPTools.GetPlayerLeaveMessage(player.Name, cause));
        }

        [RpcInvoker(nameof(ReturnToGameSetupRpc))]
        protected readonly RpcActionInvoker<bool> _returnToGameSetupRpc;
        [Rpc(Accessibility = RpcAccessibility.HostOnly)]
        private void ReturnToGameSetupRpc(bool showMessage)
        {
            if(!IsEnded)
                EndGame(GameEndReason.ReturnToGameSetup, showMessage);
        }

        [RpcInvoker(nameof(OnOutOfSyncRpc))]
        protected readonly RpcActionInvoker _onOutOfSyncRpc;
        [Rpc(Accessibility = RpcAccessibility.Anyone)]
        private void OnOutOfSyncRpc(RpcInfo? info)
        {
            if(!_isOutOfSync)
            {
                _isOutOfSync = true;
                _recording?.Close();
                _recording = null;

                bool isLocal = info!.SenderID == LocalPlayerID;
                ErrorReporter.OnOutOfSync(_isHost, isLocal, _curInputTick, DesyncDebuggingEnabled);
                ResyncGame();
            }
        }

        protected abstract void ResyncGame();

        [RpcInvoker(nameof(OnLoadGameVoteRpc))]
        protected readonly RpcActionInvoker<CommandID, string> _onLoadGameVoteRpc;
        [Rpc(Accessibility = RpcAccessibility.HostOnly)]
        private void OnLoadGameVoteRpc(CommandID voteID, string gameName)
        {
            // The vote runs on its own; its result is not awaited here.
            _ = ShowLoadGameVoteGui(voteID, gameName);
        }

        [RpcInvoker(nameof(OnLoadGameStartRpc))]
        protected readonly RpcActionInvoker _onLoadGameStartRpc;
        [Rpc(Accessibility = RpcAccessibility.HostOnly)]
        private void OnLoadGameStartRpc()
        {
            StartNewGameClient();
        }

        #endregion

        /// <summary>
        /// Per-player state. The key part is a queue of InputTicks that must arrive in contiguous
        /// order, together with the signals that player has reported.
        /// </summary>
        private class PlayerInfo : MPPlayer
        {
            public override MessengerID PlayerID { get; }
            public override string Name { get; }
            public int QueuedInputTicks => _inputTicks.Count;
            public override bool HasLeftGame => _hasLeftGame;
            public override Time Latency => _latency;
            public override bool IsDelayingGame => _isDelayingGame;
            public override bool IsObserver => _isObserver;
            public HashSet<MPSignals> Signals { get; } = new();

            private readonly BaseMPManager _mpManager;
            private readonly Queue<InputTick> _inputTicks = new();
            private int _nextExpectedInputTick = 1;
            private bool _hasLeftGame;
            private Time _latency;
            private bool _isDelayingGame;
            private readonly bool _isObserver;

            public PlayerInfo(BaseMPManager mpManager, GameRoot game, MessengerID playerID, string name,
                    bool isObserver, bool hasLeft) : base(game)
            {
                _mpManager = mpManager;
                PlayerID = playerID;
                Name = name;
                _isObserver = isObserver;
                if(hasLeft)
                    OnLeftGame();
            }

            /// <summary>
            /// The tick must belong to this player, carry exactly the next expected number and
            /// arrive before the player has left; any violation throws.
            /// </summary>
            public void EnqueueInputTick(InputTick inputTick)
            {
                if(inputTick == null)
                    throw new ArgumentNullException(nameof(inputTick));
                if(inputTick.PlayerID != PlayerID)
                    throw new Exception($"Expected InputTick for player {PlayerID} but enqueued one for {inputTick.PlayerID}.");
                if(inputTick.Tick != _nextExpectedInputTick)
                    throw new Exception($"Expected InputTick for {_nextExpectedInputTick} but enqueued one for {inputTick.Tick}.");
                if(HasLeftGame)
                    throw new InvalidOperationException($"Received InputTick for player {PlayerID} who has left the game.");

                _inputTicks.Enqueue(inputTick);
                _nextExpectedInputTick = inputTick.Tick + 1;
            }

            public bool HasQueuedInputTick(int tick)
            {
                return _inputTicks.Count > 0 && _inputTicks.Peek().Tick == tick;
            }

            /// <summary>
            /// Removes the head tick and throws if its number differs from the one the caller
            /// expected.
            /// </summary>
            public InputTick DequeueInputTick(int tick)
            {
                InputTick result = _inputTicks.Dequeue();
                if(result.Tick != tick)
                    throw new Exception($"Tried to dequeue inputs for tick {tick} but actually dequeued inputs for tick {result.Tick}.");
                return result;
            }

            public void OnHostUpdate(HostUpdate update)
            {
                // The latency map's indexer throws if the host update lacks this player's ID.
                if(!_hasLeftGame)
                    _latency = update.PlayerLatencies[PlayerID];
            }

            /// <summary>
            /// If the player is still in the game, queues one final tick holding an
            /// MPPlayerLeftInput at the next expected number, so every peer executes the departure
            /// at the same tick. The left flag is set only afterwards, because EnqueueInputTick
            /// rejects ticks for a player who has left.
            /// </summary>
            public void OnLeftGame()
            {
                if(_mpManager.Game.HumanPlayersByID.ContainsKey(PlayerID))
                {
                    InputTick tick = InputTick.Alloc(_mpManager.InstanceID, PlayerID, _nextExpectedInputTick,
                        _nextExpectedInputTick);
                    using TempMemoryStream stream = TempMemoryStream.Alloc();
                    MPInput leftInput = new MPPlayerLeftInput();
                    _mpManager._serializer.Write(stream.Writer, leftInput, typeof(MPInput));
                    tick.Inputs.Add(stream.ToArray());
                    EnqueueInputTick(tick);
                }
                _hasLeftGame = true;
            }

            public void SetIsDelayingGame(bool isDelayingGame)
            {
                _isDelayingGame = isDelayingGame;
            }
        }

        /// <summary>
        /// Contains all inputs from one player for one tick.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        public class InputTick : ReferenceCounted
        {
            [Serialize]
            public ulong InstanceID { get; private set; }

            [Serialize]
            public MessengerID PlayerID { get; private set; }
            
            [Serialize]
            public int Tick { get; private set; }

            [Serialize]
            public int OriginalTick { get; private set; }

            /// <summary>
            /// Deserialization fills the existing list instead of assigning a new one.
            /// </summary>
            [Serialize(ReadContentOnly = true)]
            public List<byte[]> Inputs { get; } = new();

            /// <summary>
            /// Not marked for serialization, so this list exists only on the peer that built the
            /// tick.
            /// </summary>
            public List<object?>? InputsLocalData { get; set; }

            private InputTick() {}

            static InputTick()
            {
                // The pool constructs instances through the private constructor.
                ObjectPool<InputTick>.Allocator = () => new InputTick();
            }

            public static InputTick Alloc()
            {
                InputTick input = ObjectPool<InputTick>.Alloc();
                input._refCount = 1;
                return input;
            }

            public static InputTick Alloc(ulong instanceID, MessengerID playerID, int tick, int originalTick)
            {
                InputTick input = Alloc();
                input.InstanceID = instanceID;
                input.PlayerID = playerID;
                input.Tick = tick;
                input.OriginalTick = originalTick;
                return input;
            }

            [GenericConstructor]
            private static InputTick ReadFrom(GenericSerialReader reader)
            {
                InputTick result = Alloc();
                reader.ReadContent(result);
                return result;
            }

            protected override void Destroy()
            {
                InstanceID = 0;
                PlayerID = MessengerID.Zero;
                Tick = 0;
                OriginalTick = 0;
                Inputs.Clear();
                InputsLocalData = null;
                ObjectPool<InputTick>.Recycle(this);
            }
        }

        [ReflectiveSerialization(Explicit = true)]
        protected class HostUpdate : ReferenceCounted
        {
            [Serialize(ReadContentOnly = true)]
            public List<IntegrityHash> IntegrityHashes { get; } = new();

            [Serialize(ReadContentOnly = true)]
            public Dictionary<MessengerID, Time> PlayerLatencies { get; } = new();

            [Serialize]
            public int InputTickDelay { get; set; }

            private HostUpdate() {}

            static HostUpdate()
            {
                ObjectPool<HostUpdate>.Allocator = () => new HostUpdate();
            }

            private static HostUpdate Alloc()
            {
                HostUpdate input = ObjectPool<HostUpdate>.Alloc();
                input._refCount = 1;
                return input;
            }

            public static HostUpdate Alloc(int inputTickDelay)
            {
                HostUpdate input = Alloc();
                input.InputTickDelay = inputTickDelay;
                return input;
            }

            [GenericConstructor]
            private static HostUpdate ReadFrom(GenericSerialReader reader)
            {
                HostUpdate result = Alloc();
                reader.ReadContent(result);
                return result;
            }

            protected override void Destroy()
            {
                InputTickDelay = 0;
                // The contained hashes are released individually, because the update holds a
                // reference to each one.
                for(int i = 0; i < IntegrityHashes.Count; i++)
                    IntegrityHashes[i].Release();
                IntegrityHashes.Clear();
                PlayerLatencies.Clear();
                ObjectPool<HostUpdate>.Recycle(this);
            }
        }

        [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Signal")]
        public class MPSignalInput : MPInput
        {
            [Serialize]
            public MPSignals Signal { get; private set; }

            public MPSignalInput(MPSignals signal)
            {
                Signal = signal;
            }

            public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
            {
                // Does nothing if the game's network manager is not a BaseMPManager or the player
                // ID is unknown.
                if(game.NetManager is BaseMPManager mpManager
                    && mpManager._playerInfos.TryGetValue(playerID, out PlayerInfo? playerInfo))
                {
                    playerInfo.Signals.Add(Signal);
                }
            }
        }
    }
}
