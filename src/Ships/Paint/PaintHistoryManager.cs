/*
 * Keeps bounded undo and redo stacks of paint updates for one ship. Each registered edit is stored
 * as its reverse, so popping an entry and sending it restores the prior look. Undo and redo move
 * an entry from one stack to the other as its reverse, send it as a multiplayer input, and mark
 * the ship unsaved. Entries are reference counted and are released when cleared or trimmed.
 */
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Ships.Parts;

namespace Garvetix.Ships.Paint;

internal class PaintHistoryManager
{
	private const int MAX_UNDO_HISTORY = 100;

	private readonly List<PaintUpdateInfo> _undoHistory = [];
	private readonly List<PaintUpdateInfo> _redoHistory = [];

	public Ship Ship { get; }

	public bool HasUndo => _undoHistory.Count > 0;
	public bool HasRedo => _redoHistory.Count > 0;

	public PaintUpdateInfo LatestUndo => _undoHistory.Last();
	public PaintUpdateInfo LatestRedo => _redoHistory.Last();

	public PaintHistoryManager(Ship ship)
	{
		ArgumentNullException.ThrowIfNull(ship);

		Ship = ship;
	}

	public void Clear()
	{
		ClearUndo();
		ClearRedo();
	}

	public void ClearUndo()
	{
		for (int i = 0; i < _undoHistory.Count; i++)
			_undoHistory[i].Release();
		_undoHistory.Clear();
	}
	public void ClearRedo()
	{
		for (int i = 0; i < _redoHistory.Count; i++)
			_redoHistory[i].Release();
		_redoHistory.Clear();
	}

	public void RegisterUpdate(PaintUpdateInfo pui)
	{
		ArgumentNullException.ThrowIfNull(pui);
		if (!pui.HasModifications)
			return;

		// The stored entry is the reverse of pui, built from its recorded old values; pui stays
		// the caller's, and an empty reverse is released at once.
		PaintUpdateInfo undo = pui.Reverse();
		if (undo.HasModifications)
		{
			// A new edit ends the redo chain.
			ClearRedo();
			TrimOldUndo(1);
			_undoHistory.Add(undo);
		}
		else
			undo.Release();
	}

	public void PerformUndo()
	{
		if (!HasUndo)
			throw new InvalidOperationException("Nothing to undo!");

		using PaintUpdateInfo pui = Pop(_undoHistory);
		// The entry is already off the stack, so on failure it is disposed by the using block and
		// is not kept.
		if (!pui.CanApply())
			throw new InvalidOperationException("Can't apply undo.");
		_redoHistory.Add(pui.Reverse());

		// The change is not applied here; it goes through the net manager's input queue.
		Ship.Game.NetManager.EnqueueInput(new MPUpdatePaintInput(pui));
		Ship.Metadata.HasUnsavedChanges = true;
	}
	public void PerformRedo()
	{
		if (!HasRedo)
			throw new InvalidOperationException("Nothing to redo!");

		using PaintUpdateInfo pui = Pop(_redoHistory);
		if (!pui.CanApply())
			throw new InvalidOperationException("Can't apply redo.");
		_undoHistory.Add(pui.Reverse());

		Ship.Game.NetManager.EnqueueInput(new MPUpdatePaintInput(pui));
		Ship.Metadata.HasUnsavedChanges = true;
	}

	private static PaintUpdateInfo Pop(List<PaintUpdateInfo> history)
	{
		PaintUpdateInfo ret = history[history.Count - 1];
		history.RemoveAt(history.Count - 1);
		return ret;
	}
	private void TrimOldUndo(int toBeAdded)
	{
		// Drops the oldest entries first: with 100 stored and one to add, one is removed, so the
		// count stays at 100.
		while (_undoHistory.Count > 0 && _undoHistory.Count + toBeAdded > MAX_UNDO_HISTORY)
		{
			_undoHistory[0].Release();
			_undoHistory.RemoveAt(0);
		}
	}
}
