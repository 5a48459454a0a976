namespace Garvetix
{
	/// <summary>
	/// The tool the build toolbox starts with: grabbing parts to move them, or selecting them.
	/// </summary>
	enum DefaultBuildTool
	{
		Grab,
		Select,
	}
}
