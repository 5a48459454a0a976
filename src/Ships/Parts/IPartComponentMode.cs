using System;

namespace Garvetix.Ships.Parts;

/// <summary>
/// A part component with a discrete mode output (a number) that other components of its part read.
/// </summary>
internal interface IPartComponentMode
{
	event EventHandler<EventArgs> ModeChanged;

	int Mode { get; }
}
