using System;

namespace Garvetix.Ships.Parts;

/// <summary>
/// A part component with an on/off output that other components of its part read by ID (indicators, animations, prerequisites, toggled components).
/// </summary>
internal interface IPartComponentToggle
{
	/// <summary>Raised when <see cref="IsToggleOn"/> or <see cref="IsToggleOnAnticipated"/> changes.</summary>
	event EventHandler<EventArgs> ToggleChanged;

	bool IsToggleOn { get; }
	/// <summary>Whether the toggle is on or is expected to come on once what it waits for arrives (resources, crew).</summary>
	bool IsToggleOnAnticipated { get; }
}
