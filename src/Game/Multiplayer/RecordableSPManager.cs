using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garvetix.Localization;
using Garvetix.Modes;
using Halfling.Async;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Serialization.Binary;
using Halfling.Timing;

namespace Garvetix.Game.Multiplayer
{
	/// <summary>
	/// Single-player net manager for developer mode (Settings.DevModeSPRecording): it runs the game
	/// as SPManager does, one input tick per Update with the queued inputs executed locally, and
	/// writes every tick to a recording in the multiplayer format, so the game can be replayed from
	/// the game setup screen. The player records as MessengerID.Zero, the placeholder player that a
	/// replay of a single-player recording uses.
	/// </summary>
	internal sealed class RecordableSPManager : NetManager
	{
		public override Time NetworkTime => _networkTime;
		public override Time TimeSinceInputTick => Time.Zero;
		public override Time InputTickInterval => _networkDeltaTime;
		public override MessengerID LocalPlayerID => MessengerID.Zero;
		public override bool AlwaysUpdate => false;
		public override bool AllowNewGame => true;
		public override bool AllowLoadGame => true;
		public override bool AllowQuitToDesktop => true;
		public override bool AllowAbortGame => false;
		public override string QuitGameText => Strings.GetText("GameMenu/ConfirmQuit") + Strings.FormatText("GameMenu/ConfirmEndFmt", Game.GetLastSaveText());
		public override bool AllowAutoPause => true;
		public override bool RequiresNetworkedInputs => false;
		public override bool ShowPlayerBoard => false;
		public override bool IsHost => true;
		public override bool IsMultiplayer => false;
		public override bool ShowTutorials => true;
		public override int LastIntegrityHash => _lastIntegrityHash;
		public override bool IsViewingReplay => false;

		private readonly BinarySerializer _serializer;

		private Time _networkTime;
		private Time _networkDeltaTime;
		private bool _doneTick;
		private int _curInputTick;
		private int _lastIntegrityHash;

		private readonly Queue<MPInput> _queuedInputs = new Queue<MPInput>();

		private readonly UntilValueTaskQueue<int> _tickTasks = new UntilValueTaskQueue<int>();
		private readonly UntilValueTaskQueue<int> _afterTickTasks = new UntilValueTaskQueue<int>();
		private readonly UntilValueTaskQueue<Time> _networkTimeTasks = new UntilValueTaskQueue<Time>();

		public RecordableSPManager(GameRoot game)
			: base(game, false)
		{
			// Inputs are written with the same reference serializers a multiplayer game uses, so
			// the replay can read them back.
			_serializer = CreateSerializer();
		}

		/// <summary>
		/// The recording starts with the game: its header holds the init the game was made from.
		/// </summary>
		public override void OnGameCreated(GameInit init)
		{
			base.OnGameCreated(init);
			SetupRecording(init);
		}

		#region Updating

		public override void Update()
		{
			_networkDeltaTime = GetTargetAdjustedDeltaTime();
			_networkTime += _networkDeltaTime;
			// Ticks are numbered from 1, as in BaseMPManager, whose replay runs them.
			_curInputTick++;

			_tickTasks.Value += 1;
			_networkTimeTasks.Value = _networkTime;

			using (BaseMPManager.InputTick tick = BaseMPManager.InputTick.Alloc(0, LocalPlayerID, _curInputTick, _curInputTick))
			{
				while (_queuedInputs.Count > 0)
				{
					using (var mpInput = _queuedInputs.Dequeue())
					{
						// Serialized before it executes, as it was when queued.
						using (TempMemoryStream stream = TempMemoryStream.Alloc())
						{
							_serializer.Write(stream.Writer, mpInput, typeof(MPInput));
							tick.Inputs.Add(stream.ToArray());
						}
						mpInput.Execute(Game, Game.LocalPlayerIndex, LocalPlayerID);
					}
				}

				Sim.ExecuteQueued(true, true);

				// Record type 0 holds the tick's inputs; ticks without inputs are left out.
				if (_recording != null && tick.Inputs.Count > 0)
				{
					_recording.Write(RECORDING_TYPE_INPUT_TICK);
					_serializer.Write(_recording, tick);
					_recording.Flush();
				}
			}

			_afterTickTasks.Value += 1;

			CheckGameSync(IntegrityHashPhase.TickStart, 0);
			if (_recording != null)
			{
				// Record type 3 is the state hash after the tick, which the replay compares with
				// its own.
				_recording.Write(RECORDING_TYPE_INTEGRITY_HASH);
				_recording.Write(_curInputTick);
				_recording.Write(_lastIntegrityHash);
				_recording.Flush();
			}

			_doneTick = false;
		}

		public override bool AdvanceNetworkTime(out bool isInputTick)
		{
			if (!_doneTick)
			{
				_doneTick = true;
				isInputTick = true;
				return true;
			}

			isInputTick = false;
			return false;
		}

		#endregion
		#region Input

		public override void EnqueueInput(MPInput input)
		{
			if (input == null)
				throw new ArgumentNullException(nameof(input));

			if (!input.IsEmpty && Game.Mode.AllowMPInput(input, Game.LocalPlayerIndex, LocalPlayerID))
			{
				input.ExecuteLocalImmediate(Game);
				_queuedInputs.Enqueue(input);
			}
		}

		#endregion
		#region Other API

		/// <summary>
		/// The only player is always there at once, so a signal completes at once, as in SPManager.
		/// It is recorded at the current tick (record type 2), where a replay releases it.
		/// </summary>
		public override ValueTask UntilSignalled(MPSignals signal)
		{
			if (_recording != null)
			{
				_recording.Write(RECORDING_TYPE_SIGNAL);
				_recording.Write(_curInputTick);
				_serializer.Write(_recording, signal);
				_recording.Flush();
			}
			return default(ValueTask);
		}

		public override Task UntilTick(int count = 1) => _tickTasks.UntilDelta(count);

		public override Task UntilAfterTick(int count = 1) => _afterTickTasks.UntilDelta(count);

		public override Task UntilNetworkTimeElapsed(Time time) => _networkTimeTasks.UntilDelta(time);

		public override bool IsPlayerHost(MessengerID playerID) => true;

		#endregion
		#region Integrity Hashes

		protected override void CheckGameSyncImpl(IntegrityHashPhase phase, int bucket, bool isDebug)
		{
			using (IntegrityHash hash = IntegrityHash.Alloc(Sim.Tick, _curInputTick, phase, bucket, false, null))
			{
				Game.GetIntegrityHash(hash);
				// Debug checks do not replace the hash of the tick.
				if (!isDebug)
					_lastIntegrityHash = hash.Hash;
			}
		}

		#endregion
	}
}
