/*
 * Carries one ship's resource change through the multiplayer input pipeline, with local
 * prediction. It has two apply paths: predictions use ApplyOptimistic and CanApplyOptimistic,
 * while only the confirmed change goes through Apply. ExecuteLocalImmediate predicts the change
 * and appends it to a per-ship pending list. Execute then undoes every prediction newest first,
 * removes the oldest one if it matches this local input, and applies the confirmed change when it
 * can. Last, it re-predicts whatever remains.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Ships;
using Garvetix.Ships.Resources;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "UpdateResources")]
	internal class MPUpdateResourcesInput : MPInput
	{
		[Serialize]
		public ResourcesUpdateInfo UpdateInfo { get; private set; }

		public override bool IsEmpty => !UpdateInfo.HasModifications;

		public event EventHandler<EventArgs> ResourcesUpdated;

		/// <summary>
		/// Per-ship predicted updates, oldest first. The table holds its ship keys weakly, and each
		/// listed entry carries its own retain.
		/// </summary>
		private static readonly ConditionalWeakTable<Ship, List<ResourcesUpdateInfo>> s_localOptimisticUpdates = new ConditionalWeakTable<Ship, List<ResourcesUpdateInfo>>();

		public MPUpdateResourcesInput(ResourcesUpdateInfo rui)
		{
			if (rui == null)
			{
				throw new ArgumentNullException(nameof(rui));
			}
			// The input keeps a clone rather than the caller's instance, and Dispose releases it.
			UpdateInfo = rui.Clone();
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			ResourcesUpdateInfo update = UpdateInfo;
			update.ApplyOptimistic();
			// Retain because the pending list outlives this input, whose Dispose releases
			// UpdateInfo.
			update.Retain();
			List<ResourcesUpdateInfo> pendingUpdates = s_localOptimisticUpdates.GetOrCreateValue(update.Ship);
			pendingUpdates.Add(update);
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			ResourcesUpdateInfo update = UpdateInfo;
			// If the ship is missing or not commandable by the sender, nothing is undone or
			// applied.
			if (update.HasShip && update.Ship.ExistsInSim(game.Sim) && update.Ship.Commands.IsCommandableBy(playerIndex))
			{
				bool isLocalPlayer = playerID == game.NetManager.LocalPlayerID;
				List<ResourcesUpdateInfo> pendingUpdates = s_localOptimisticUpdates.GetOrCreateValue(update.Ship);
				// Predictions are reversed through the optimistic path too, matching how they were
				// applied.
				for (int i = pendingUpdates.Count - 1; i >= 0; i--)
				{
					using (ResourcesUpdateInfo reversed = pendingUpdates[i].Reverse())
					{
						reversed.ApplyOptimistic();
					}
				}
				// Only the head of the list can be acknowledged: with pending [A, B], confirming A
				// removes A and keeps B.
				if (isLocalPlayer && pendingUpdates.Count > 0 && pendingUpdates[0].MatchesUpdates(update))
				{
					pendingUpdates[0].Release();
					pendingUpdates.RemoveAt(0);
				}
				// The confirmed change uses the non-optimistic CanApply and Apply, and only it
				// raises ResourcesUpdated.
				if (update.CanApply())
				{
					update.Apply();
					this.ResourcesUpdated?.Invoke(this, EventArgs.Empty);
				}
				// Re-predict the remaining entries. Any that fail CanApplyOptimistic are released
				// and removed, and i-- compensates for the shift.
				for (int i = 0; i < pendingUpdates.Count; i++)
				{
					ResourcesUpdateInfo pending = pendingUpdates[i];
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
			// Releases the constructor's clone.
			UpdateInfo.Release();
		}

		public override object GetLocalData()
		{
			// Exposes the subscribers so SetLocalData can move them onto another instance.
			return this.ResourcesUpdated;
		}

		public override void SetLocalData(object obj)
		{
			this.ResourcesUpdated = (EventHandler<EventArgs>)obj;
		}
	}
}
