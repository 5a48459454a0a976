namespace Garvetix.Game
{
	/// <summary>
	/// When the selected toggles are in different modes, which one the button shows: the first or
	/// the last of them in the order of the choices.
	/// </summary>
	enum PartToggleDisplayOrder
	{
		First,
		Last,
	}
}
