namespace Garvetix
{
	/// <summary>
	/// The tool the paint toolbox starts with for decals: grabbing decals to move them, or selecting
	/// them.
	/// </summary>
	enum DefaultDecalTool
	{
		Grab,
		Select,
	}
}
