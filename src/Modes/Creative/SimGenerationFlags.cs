using System;

namespace Garvetix.Modes.Creative;

/// <summary>
/// What a new creative game generates in each simulation it starts (CreativeSimModeManager.InitSimRoot).
/// </summary>
[Flags]
enum SimGenerationFlags
{
	None = 0,
	/// <summary>Planets and other doodads from the rules' PlanetsGenerator.</summary>
	Planets = 1,
	/// <summary>FTL gates to the neighbouring map nodes from the rules' FtlGatesGenerator.</summary>
	FtlGates = 2,
}
