namespace Garvetix.Modes.Creative;

/// <summary>
/// Orders of the ships in the ship library and the creative ships toolbox. The names also key the
/// strings "ShipLibrary/SortMode/&lt;name&gt;" and "...Tip".
/// </summary>
enum ShipSortMode
{
	Name,
	CostLow,
	CostHigh,
	CrewLeast,
	CrewMost,
	Newest,
	Oldest,
}
