namespace Garvetix.Gui
{
	/// <summary>
	/// Whether the LoadSaveGameDialog picks a saved game to load or a file name to save to.
	/// </summary>
	internal enum LoadSaveGameDialogMode
	{
		Load,
		Save,
	}
}
