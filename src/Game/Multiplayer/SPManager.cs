/*
 * Runs the network layer for single-player games. Inputs are predicted locally when enqueued and
 * executed on the next Update with the local player's identity. Each Update then advances network
 * time, executes the simulation's queued work and signals the tick, after-tick and time waiters.
 * AdvanceNetworkTime reports one input tick per Update. Create chooses the recording variant in
 * developer mode.
 */
using System;
using System.Threading.Tasks;
using Halfling.Async;
using Halfling.Network;
using Halfling.Timing;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Localization;

namespace Garvetix.Game.Multiplayer
{
	internal sealed class SPManager : NetManager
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
		/// <summary>
		/// Single player computes no integrity hashes, so reading this always throws.
		/// </summary>
		public override int LastIntegrityHash => throw new NotSupportedException();
		public override bool IsViewingReplay => false;

		private Time _networkTime;
		private Time _networkDeltaTime;

		/// <summary>
		/// Set by AdvanceNetworkTime and cleared at the end of Update, so only one tick is reported
		/// between Updates.
		/// </summary>
		private bool _doneTick;

		private readonly System.Collections.Generic.Queue<MPInput> _queuedInputs = new System.Collections.Generic.Queue<MPInput>();

		/// <summary>
		/// These are keyed on counters: tick and after-tick counts, and network time. The Until*
		/// methods wait on them by a delta from their current value.
		/// </summary>
		private readonly UntilValueTaskQueue<int> _tickTasks = new UntilValueTaskQueue<int>();
		private readonly UntilValueTaskQueue<int> _afterTickTasks = new UntilValueTaskQueue<int>();
		private readonly UntilValueTaskQueue<Time> _networkTimeTasks = new UntilValueTaskQueue<Time>();

		private SPManager(GameRoot game)
			: base(game, false)
		{ }

		public static NetManager Create(GameRoot game)
		{
			if (GameApp.IsDeveloperMode && Settings.DevModeSPRecording)
				return new RecordableSPManager(game);
			else
				return new SPManager(game);
		}

		#region Updating

		public override void Update()
		{
			// The time step comes from GetTargetAdjustedDeltaTime and is also reported as
			// InputTickInterval.
			_networkDeltaTime = GetTargetAdjustedDeltaTime();
			_networkTime += _networkDeltaTime;

			// Tick waiters are signalled before this tick's inputs run; after-tick waiters are
			// signalled only after the simulation's queued work.
			_tickTasks.Value += 1;
			_networkTimeTasks.Value = _networkTime;

			while (_queuedInputs.Count > 0)
			{
				// Each input is disposed right after it executes.
				using (var mpInput = _queuedInputs.Dequeue())
					mpInput.Execute(Game, Game.LocalPlayerIndex, Game.NetManager.LocalPlayerID);
			}

			Sim.ExecuteQueued(true, true);
			_afterTickTasks.Value += 1;
			_doneTick = false;
		}

		/// <summary>
		/// Returns true with isInputTick set on the first call after an Update, and false on every
		/// later call until the next Update.
		/// </summary>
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

			// Empty inputs, and inputs the game mode does not allow for the local player, are
			// dropped without error.
			if (!input.IsEmpty && Game.Mode.AllowMPInput(input, Game.LocalPlayerIndex, LocalPlayerID))
			{
				// The local prediction runs at once; the authoritative Execute happens on the next
				// Update, in queue order.
				input.ExecuteLocalImmediate(Game);
				_queuedInputs.Enqueue(input);
			}
		}

		#endregion
		#region Other API

		/// <summary>
		/// No signals are exchanged in single player, so the wait completes at once.
		/// </summary>
		public override ValueTask UntilSignalled(MPSignals signal)
			=> default(ValueTask);

		public override Task UntilTick(int count = 1) => _tickTasks.UntilDelta(count);

		public override Task UntilAfterTick(int count = 1) => _afterTickTasks.UntilDelta(count);

		public override Task UntilNetworkTimeElapsed(Time time) => _networkTimeTasks.UntilDelta(time);

		public override bool IsPlayerHost(MessengerID playerID) => true;

		#endregion
		#region Integrity Hashes

		protected override void CheckGameSyncImpl(IntegrityHashPhase phase, int bucket, bool isDebug)
		{ }

		#endregion
	}
}
