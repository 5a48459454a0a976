/*
 * Carries one ship's role change through the multiplayer input pipeline, with local prediction.
 * ExecuteLocalImmediate applies the change optimistically and records it in a per-ship pending
 * list. Execute runs when the input is confirmed and first reverses all predictions, newest first.
 * It then drops the oldest prediction when it matches this local input, and applies the confirmed
 * change through the real Apply path. Finally, it re-predicts the surviving entries and discards
 * any that no longer fit.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Ships;
using Garvetix.Ships.Roles;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "UpdateRole")]
	internal class MPUpdateRoleInput : MPInput
	{
		[Serialize]
		public RoleUpdateInfo UpdateInfo { get; private set; }

		public override bool IsEmpty => !UpdateInfo.HasModifications;

		public event EventHandler<EventArgs> RolesUpdated;

		/// <summary>
		/// Predicted role updates per ship, oldest first, with ships held weakly as keys. Entries
		/// are retained while listed.
		/// </summary>
		private static readonly ConditionalWeakTable<Ship, List<RoleUpdateInfo>> s_localOptimisticUpdates = new ConditionalWeakTable<Ship, List<RoleUpdateInfo>>();

		public MPUpdateRoleInput(RoleUpdateInfo rui)
		{
			if (rui == null)
			{
				throw new ArgumentNullException(nameof(rui));
			}
			// A clone is stored, and Dispose releases it.
			UpdateInfo = rui.Clone();
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			RoleUpdateInfo update = UpdateInfo;
			update.ApplyOptimistic();
			// Retain because the list keeps the update after this input is disposed.
			update.Retain();
			List<RoleUpdateInfo> pendingUpdates = s_localOptimisticUpdates.GetOrCreateValue(update.Ship);
			pendingUpdates.Add(update);
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			RoleUpdateInfo update = UpdateInfo;
			// Rejected senders and missing ships leave the state and pending list untouched.
			if (update.HasShip && update.Ship.ExistsInSim(game.Sim) && update.Ship.Commands.IsCommandableBy(playerIndex))
			{
				bool isLocalPlayer = playerID == game.NetManager.LocalPlayerID;
				List<RoleUpdateInfo> pendingUpdates = s_localOptimisticUpdates.GetOrCreateValue(update.Ship);
				// Undo in reverse order so each reversal starts from the state its update
				// produced.
				for (int i = pendingUpdates.Count - 1; i >= 0; i--)
				{
					using (RoleUpdateInfo reversed = pendingUpdates[i].Reverse())
					{
						reversed.ApplyOptimistic();
					}
				}
				// Only the oldest prediction can match. For example, pending [A, B] with A
				// confirmed becomes [B].
				if (isLocalPlayer && pendingUpdates.Count > 0 && pendingUpdates[0].MatchesUpdates(update))
				{
					pendingUpdates[0].Release();
					pendingUpdates.RemoveAt(0);
				}
				// RolesUpdated fires only when the confirmed change was actually applied.
				if (update.CanApply())
				{
					update.Apply();
					this.RolesUpdated?.Invoke(this, EventArgs.Empty);
				}
				// Re-predict the rest. An entry that can no longer apply is released and removed,
				// and i-- revisits the slot it vacated.
				for (int i = 0; i < pendingUpdates.Count; i++)
				{
					RoleUpdateInfo pending = pendingUpdates[i];
					if (pending.CanApplyOptimistic())
					{
						pending.ApplyOptimistic();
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
			// Releases the clone made in the constructor.
			UpdateInfo.Release();
		}

		public override object GetLocalData()
		{
			// Hands the subscribers to SetLocalData on another instance.
			return this.RolesUpdated;
		}

		public override void SetLocalData(object obj)
		{
			this.RolesUpdated = (EventHandler<EventArgs>)obj;
		}
	}
}
