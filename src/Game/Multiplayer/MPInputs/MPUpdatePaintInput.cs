/*
 * Carries one ship's paint change through the multiplayer input pipeline, with local prediction.
 * ExecuteLocalImmediate applies the change at once and appends it to a per-ship list of pending
 * local updates. When the input comes back confirmed, Execute first rolls back every pending
 * update, newest first. It then drops the oldest pending entry if it matches this input from the
 * local player, applies the confirmed change when it still fits, and replays the surviving
 * predictions on top. The static table keys each pending list weakly by ship.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "UpdatePaint")]
	internal class MPUpdatePaintInput : MPInput
	{
		[Serialize]
		public PaintUpdateInfo UpdateInfo { get; private set; }

		public override bool IsEmpty => !UpdateInfo.HasModifications;

		public event EventHandler<EventArgs> PaintUpdated;

		/// <summary>
		/// Pending predicted updates per ship, oldest first. Each entry is retained when added and
		/// released when it leaves the list.
		/// </summary>
		private static readonly ConditionalWeakTable<Ship, List<PaintUpdateInfo>> s_localOptimisticUpdates = new ConditionalWeakTable<Ship, List<PaintUpdateInfo>>();

		public MPUpdatePaintInput(PaintUpdateInfo pui)
		{
			if (pui == null)
			{
				throw new ArgumentNullException(nameof(pui));
			}
			// The input keeps its own clone rather than the caller's instance, and Dispose
			// releases that clone.
			UpdateInfo = pui.Clone();
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			PaintUpdateInfo update = UpdateInfo;
			update.Apply();
			// Retain before listing the update, because the list outlives this input and Dispose
			// releases UpdateInfo. Execute does the matching Release when the entry is removed.
			update.Retain();
			List<PaintUpdateInfo> pendingUpdates = s_localOptimisticUpdates.GetOrCreateValue(update.Ship);
			pendingUpdates.Add(update);
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			PaintUpdateInfo update = UpdateInfo;
			// Inputs for a ship that is gone or not commandable by the sender are ignored, and
			// pending predictions stay applied.
			if (update.HasShip && update.Ship.ExistsInSim(game.Sim) && update.Ship.Commands.IsCommandableBy(playerIndex))
			{
				bool isLocalPlayer = playerID == game.NetManager.LocalPlayerID;
				List<PaintUpdateInfo> pendingUpdates = s_localOptimisticUpdates.GetOrCreateValue(update.Ship);
				// Undo newest first so each reversal meets the state its forward update left. Each
				// reversed copy is disposed right after it is applied.
				for (int i = pendingUpdates.Count - 1; i >= 0; i--)
				{
					using (PaintUpdateInfo reversed = pendingUpdates[i].Reverse())
					{
						reversed.Apply();
					}
				}
				// Only the oldest pending entry is compared. For example, with pending [A, B],
				// confirming A leaves [B] to be replayed.
				if (isLocalPlayer && pendingUpdates.Count > 0 && pendingUpdates[0].MatchesUpdates(update))
				{
					pendingUpdates[0].Release();
					pendingUpdates.RemoveAt(0);
				}
				// A confirmed change that no longer fits is skipped, and PaintUpdated fires only
				// when it was applied.
				if (update.CanApply())
				{
					update.Apply();
					this.PaintUpdated?.Invoke(this, EventArgs.Empty);
				}
				// Replay the remaining predictions over the confirmed state and drop those that no
				// longer apply. The i-- keeps the entry shifted into slot i from being skipped.
				for (int i = 0; i < pendingUpdates.Count; i++)
				{
					PaintUpdateInfo pending = pendingUpdates[i];
					if (pending.CanApply())
					{
						pending.Apply();
						continue;
					}
					pendingUpdates.RemoveAt(i);
					pending.Release();
					i--;
				}
			}
		}

		public override void Dispose()
		{
			// Releases the clone taken in the constructor. Entries in the pending list hold their
			// own retain.
			UpdateInfo.Release();
		}

		/// <summary>
		/// Returns the subscriber delegate so SetLocalData can attach it to another instance.
		/// </summary>
		public override object GetLocalData()
		{
			return this.PaintUpdated;
		}

		public override void SetLocalData(object obj)
		{
			this.PaintUpdated = (EventHandler<EventArgs>)obj;
		}
	}
}
