/*
 * Client-side multiplayer manager that checks its simulation against integrity hashes sent by the
 * host. Host updates arrive on channel 1 with the input tick delay and host hashes;
 * CheckGameSyncImpl produces the local ones. Both go into FIFO queues and are paired in arrival
 * order, so the nth local hash is compared with the nth host hash. A mismatch is written to the
 * recording if one exists, logged, both queues are cleared and the out-of-sync RPC is invoked.
 * Resync and new-game launch run their flow on channels 9 and 10 and, on success, end this game
 * and push the new one.
 */
using System;
using System.Collections.Generic;
using Garvetix.Gui.Multiplayer;
using Garvetix.Localization;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Application;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Serialization.Generic;

namespace Garvetix.Game.Multiplayer
{
	class MPClientManager : BaseMPManager
	{
		private readonly Queue<IntegrityHash> _ourIntegrityHashQueue = new Queue<IntegrityHash>();
		private readonly Queue<IntegrityHash> _theirIntegrityHashQueue = new Queue<IntegrityHash>();
		private int _inputTickDelay;
		private int _lastIntegrityHash;

		public MPClientManager(GameSetupScreen gameSetupScreen, GameRoot game, ConnectionSet<RemoteConnection> connections, MPNetworkSetupInfo setupInfo, bool isResync, bool recordInputs) : base(gameSetupScreen, game, connections, setupInfo, false, isResync, recordInputs)
		{
			// Until the first host update arrives, the rules' minimum delay is used.
			_inputTickDelay = Rules.MinInputTickDelay;
			var channel = _splitter.OpenChannel((byte)1);
			var hostUpdateChannel = new SerializedChannel<HostUpdate>(channel, _serializer);
			hostUpdateChannel.MessageReceived += OnHostUpdateReceived;
		}

		#region Overrides

		public override bool AllowAbortGame => false;

		public override string QuitGameText => Strings.GetText("GameMenu/ConfirmQuitClient");

		public override bool IsHost => false;

		public override int LastIntegrityHash => _lastIntegrityHash;

		public override bool AllowLoadGame => false;

		public override void LoadGame(string filepath)
		{
			throw new NotSupportedException();
		}

		protected override int GetInputTickDelay()
		{
			return _inputTickDelay;
		}

		private void OnHostUpdateReceived(object sender, DeserializedMessageReceivedEventArgs<HostUpdate> e)
		{
			using (HostUpdate update = e.Message.Object)
			{
				_inputTickDelay = update.InputTickDelay;
				foreach (IntegrityHash ih in update.IntegrityHashes)
				{
					// Retained so each hash outlives the update disposed at the end of this block;
					// ValidateIntegrityHashes releases it after comparison.
					ih.Retain();
					_theirIntegrityHashQueue.Enqueue(ih);
				}
				OnHostUpdate(update);
			}
			ValidateIntegrityHashes();
		}

		protected override void CheckGameSyncImpl(IntegrityHashPhase phase, int bucket, bool isDebug)
		{
			// Local hashes always record raw values so they can be written out if this one
			// mismatches.
			IntegrityHash ourIntegrityHash = IntegrityHash.Alloc(Sim.Tick, NetworkInputTick, phase, bucket, recordHashes: true, GetHashValidator(Sim.Tick, NetworkInputTick, phase, bucket));
			Game.GetIntegrityHash(ourIntegrityHash);
			if (!isDebug)
			{
				_lastIntegrityHash = ourIntegrityHash.Hash;
			}
			_ourIntegrityHashQueue.Enqueue(ourIntegrityHash);
			ValidateIntegrityHashes();
		}
		#endregion

		#region HashValidation
		private void ValidateIntegrityHashes()
		{
			while (_ourIntegrityHashQueue.Count > 0 && _theirIntegrityHashQueue.Count > 0)
			{
				IntegrityHash ourIntegrityHash = _ourIntegrityHashQueue.Dequeue();
				IntegrityHash theirIntegrityHash = _theirIntegrityHashQueue.Dequeue();

				// Equals compares tick, input tick, phase and bucket as well as the hash, so a
				// pair that is misaligned also counts as out of sync.
				if (!Equals(ourIntegrityHash, theirIntegrityHash))
				{
					if (_recording != null)
					{
						_recording.Write((byte)Opcode.IntegrityHashesMissmatch);
						_serializer.Write(_recording, ourIntegrityHash);
						byte[] bytes = ourIntegrityHash.GetHashRecordingBytes();
						_recording.Write(bytes.Length);
						_recording.Write(bytes);
						_recording.Flush();
					}

					Halfling.Logging.Logger.LogError("Out of sync!");
					Halfling.Logging.Logger.LogError($"Our hash: {ourIntegrityHash}");
					Halfling.Logging.Logger.LogError($"Their hash: {theirIntegrityHash}");
					// After clearing, the loop ends once the current pair is released, so no
					// further pairs are compared.
					_ourIntegrityHashQueue.Clear();
					_theirIntegrityHashQueue.Clear();

					_onOutOfSyncRpc.Invoke();
				}
				ourIntegrityHash.Release();
				theirIntegrityHash.Release();
			}
		}
		#endregion HashValidation

		protected override bool ValidateSendingPlayer(MessengerID fromID, MessengerID playerID)
		{
			// A message naming the local player as sender is rejected.
			return playerID != LocalPlayerID;
		}

		protected override void OnConnectionClosed(GameEndReason reason, MessengerID connectionID)
		{
			if (IsEnded) return;
			EndGame(reason, showMessage: true);
		}


		#region Resync & Launch flows
		protected override async void ResyncGame()
		{
			GameRoot newGame;
			// Both channels are disposed as soon as the flow returns, whatever its result.
			using (var rpcChannel = _splitter.OpenChannel((byte)9))
			{
				using (var streamChannel = _splitter.OpenChannel((byte)10))
				{
					newGame = await GameResyncFlow.StartClientResyncFlow(_connections, rpcChannel, streamChannel, Game, _gameSetupScreen);
				}
			}
			if (newGame == null) return;

			// The old game ends silently only when the flow produced a new game to push.
			EndGame(GameEndReason.Resyncing, showMessage: false);
			App.Director.PushState(newGame);
		}

		protected override async void StartNewGameClient()
		{
			GameRoot newGame;
			using (var rpcChannel = _splitter.OpenChannel((byte)9))
			{
				using (var streamChannel = _splitter.OpenChannel((byte)10))
				{
					newGame = await GameLaunchFlow.StartClientLaunchFlow(_connections, rpcChannel, streamChannel, _gameSetupScreen, _recordInputs);
				}
			}
			if (newGame == null) return;

			EndGame(GameEndReason.Resyncing, showMessage: false);
			App.Director.PushState(newGame);
		}
		#endregion
	}
}
