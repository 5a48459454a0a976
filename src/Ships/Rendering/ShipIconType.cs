namespace Garvetix.Ships.Rendering
{
	/// <summary>
	/// The kinds of icon texture a ShipRenderer draws of its ship (GetIcon, DrawIcon); it keeps one
	/// render target per kind.
	/// </summary>
	internal enum ShipIconType
	{
		/// <summary>
		/// The ship as it looks, drawn through its render layers.
		/// </summary>
		Normal,
	}
}
