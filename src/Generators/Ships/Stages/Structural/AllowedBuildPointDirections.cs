namespace Garvetix.Generators.Ships.Stages.Structural;

using System;

/// <summary>
/// The build point directions a structure module may be attached from (StructureModule
/// .AllowsFromDirection), one flag for each BuildPointDirection.
/// </summary>
[Flags]
internal enum AllowedBuildPointDirections
{
	Center = 1,
	Left = 2,
	Right = 4,
	Up = 8,
	Down = 16,
	All = Center | Left | Right | Up | Down,
}
