namespace Garvetix.Gui
{
	/// <summary>
	/// What the ShipLibraryDialog is opened for: loading a ship, saving one, buying one, starting a
	/// play-test, organizing the libraries, or picking a ship for a multiplayer slot, with or without
	/// a budget.
	/// </summary>
	internal enum ShipDialogMode
	{
		Load,
		Save,
		Buy,
		PlayTest,
		Organize,
		Select,
		SelectWithBudget,
	}
}
