namespace Garvetix.Game
{
	/// <summary>
	/// How a part toggle is shown on the command card: one button that steps through the choices, a
	/// switch (OffAlertSwitch is a switch whose off side is shown as an alert), or a button that pops
	/// out one button per choice.
	/// </summary>
	enum PartToggleGuiStyle
	{
		CycledButton,
		Switch,
		OffAlertSwitch,
		Popout,
	}
}
