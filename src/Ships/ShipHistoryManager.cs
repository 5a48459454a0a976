/*
 * Keeps bounded undo and redo stacks of ShipUpdateInfo changes for one ship. RegisterUpdate stores
 * the reverse of each change that has been applied. Undo and redo pop an entry, check it against
 * the ship's current construction mode, and push its reverse onto the other stack. They then
 * enqueue the entry as multiplayer input with the stored flags and mark the ship unsaved. Every
 * discarded entry is released, and the undo stack is capped at MAX_UNDO_HISTORY, dropping the
 * oldest entry first.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game.Multiplayer.MPInputs;
using Halfling.Collections;

namespace Garvetix.Ships
{
	internal class ShipHistoryManager
	{
		private const int MAX_UNDO_HISTORY = 100;

		private readonly UpdateShipFlags _flags;

		private readonly List<ShipUpdateInfo> _undoHistory = new List<ShipUpdateInfo>();

		private readonly List<ShipUpdateInfo> _redoHistory = new List<ShipUpdateInfo>();

		public Ship Ship { get; }

		public bool HasUndo => _undoHistory.Count > 0;

		public bool HasRedo => _redoHistory.Count > 0;

		public ShipUpdateInfo LatestUndo => _undoHistory.Last();

		public ShipUpdateInfo LatestRedo => _redoHistory.Last();

		public ShipHistoryManager(Ship ship, UpdateShipFlags flags)
		{
			if ((object)ship == null)
			{
				throw new ArgumentNullException("ship");
			}
			Ship = ship;
			_flags = flags;
		}

		public void Clear()
		{
			ClearUndo();
			ClearRedo();
		}

		public void ClearUndo()
		{
			for (int i = 0; i < _undoHistory.Count; i++)
			{
				_undoHistory[i].Release();
			}
			_undoHistory.Clear();
		}

		public void ClearRedo()
		{
			for (int i = 0; i < _redoHistory.Count; i++)
			{
				_redoHistory[i].Release();
			}
			_redoHistory.Clear();
		}

		public void RegisterUpdate(ShipUpdateInfo sui, bool mirrorPhysical = false)
		{
			if ((object)sui == null)
			{
				throw new ArgumentNullException("sui");
			}
			// An update with no modifications is ignored entirely, and redo history survives it.
			if (!sui.HasModifications)
			{
				return;
			}
			// The reverse is what gets stored, so undo can apply it as is. The reverse is checked
			// again because it can come out empty, and then it is released instead of kept.
			ShipUpdateInfo shipUpdateInfo = sui.Reverse();
			if (shipUpdateInfo.HasModifications)
			{
				if (mirrorPhysical)
				{
					shipUpdateInfo.SetPhysicalToBlueprints();
				}
				// Any new change discards the redo chain, because those redo entries were built on
				// the old state.
				ClearRedo();
				// This makes room for one entry. At 100 stored entries the oldest is dropped,
				// leaving 100 after the add.
				TrimOldUndo(1);
				_undoHistory.Add(shipUpdateInfo);
			}
			else
			{
				shipUpdateInfo.Release();
			}
		}

		public void PerformUndo()
		{
			if (!HasUndo)
			{
				throw new InvalidOperationException("Nothing to undo!");
			}
			using ShipUpdateInfo shipUpdateInfo = Pop(_undoHistory);
			if (!shipUpdateInfo.CanApply(Ship.Sim.Mode.GetConstructionMode(Ship)))
			{
				throw new InvalidOperationException("Can't apply undo.");
			}
			_redoHistory.Add(shipUpdateInfo.Reverse());
			// The change is not applied directly; it is queued as networked input and takes effect
			// when the NetManager processes it.
			Ship.Game.NetManager.EnqueueInput(new MPUpdateShipInput(shipUpdateInfo, _flags));
			Ship.Metadata.HasUnsavedChanges = true;
		}

		public void PerformRedo()
		{
			if (!HasRedo)
			{
				throw new InvalidOperationException("Nothing to redo!");
			}
			using ShipUpdateInfo shipUpdateInfo = Pop(_redoHistory);
			if (!shipUpdateInfo.CanApply(Ship.Sim.Mode.GetConstructionMode(Ship)))
			{
				throw new InvalidOperationException("Can't apply redo.");
			}
			// This mirrors PerformUndo: the redo's reverse becomes the new undo entry.
			_undoHistory.Add(shipUpdateInfo.Reverse());
			Ship.Game.NetManager.EnqueueInput(new MPUpdateShipInput(shipUpdateInfo, _flags));
			Ship.Metadata.HasUnsavedChanges = true;
		}

		private static ShipUpdateInfo Pop(List<ShipUpdateInfo> history)
		{
			ShipUpdateInfo result = history[history.Count - 1];
			history.RemoveAt(history.Count - 1);
			return result;
		}

		private void TrimOldUndo(int toBeAdded)
		{
			// Entries are removed from the front of the list, which holds the oldest ones.
			while (_undoHistory.Count > 0 && _undoHistory.Count + toBeAdded > MAX_UNDO_HISTORY)
			{
				_undoHistory[0].Release();
				_undoHistory.RemoveAt(0);
			}
		}
	}
}
