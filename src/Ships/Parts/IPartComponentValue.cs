using System;

namespace Garvetix.Ships.Parts;

/// <summary>
/// A part component with a numeric output that other components of its part read by ID.
/// </summary>
internal interface IPartComponentValue
{
	event EventHandler<EventArgs> ValueChanged;

	float Value { get; }
}
