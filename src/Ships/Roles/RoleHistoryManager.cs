using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Roles;

/// <summary>
/// Keeps the undo history of a ship's role edits, each entry the reverse of an applied update.
/// Every entry dropped from the history is released, so each entry has exactly one owner.
/// </summary>
internal class RoleHistoryManager
{
	private const int MAX_UNDO_HISTORY = 100;

	private readonly List<RoleUpdateInfo> _undoHistory = new List<RoleUpdateInfo>();

	public Ship Ship { get; }

	public RoleHistoryManager(Ship ship)
	{
		Ship = ship ?? throw new ArgumentNullException(nameof(ship));
	}

	/// <summary>
	/// Records an update that is about to be applied or was applied. Its reverse is built from the
	/// update alone, so the order relative to Apply does not matter. A reverse with no
	/// modifications is released instead of stored.
	/// </summary>
	public void RegisterUpdate(RoleUpdateInfo rui)
	{
		if (rui == null)
		{
			throw new ArgumentNullException(nameof(rui));
		}
		if (!rui.HasModifications)
		{
			return;
		}
		RoleUpdateInfo undo = rui.Reverse();
		if (!undo.HasModifications)
		{
			undo.Release();
			return;
		}
		// The oldest entry goes first, so the history never exceeds MAX_UNDO_HISTORY.
		while (_undoHistory.Count > 0 && _undoHistory.Count + 1 > MAX_UNDO_HISTORY)
		{
			_undoHistory[0].Release();
			_undoHistory.RemoveAt(0);
		}
		_undoHistory.Add(undo);
	}
}
