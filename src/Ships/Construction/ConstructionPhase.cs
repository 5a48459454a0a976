namespace Garvetix.Ships.Construction
{
	/// <summary>
	/// A stage of a queued construction, for the area it takes (ConstructionTicket.GetRectFor):
	/// Final is the area of the finished part.
	/// </summary>
	internal enum ConstructionPhase
	{
		Final,
	}
}
