namespace Garvetix.Ships.Parts;

/// <summary>
/// Which of a part's rectangles a cell lookup tests: the whole rect the part takes in the grid, or
/// only its physical rect (the cells it really fills).
/// </summary>
internal enum PartRectType
{
	Normal,
	Physical,
}
