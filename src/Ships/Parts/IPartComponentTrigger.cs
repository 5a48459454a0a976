using System;

namespace Garvetix.Ships.Parts;

/// <summary>
/// A part component that fires a trigger, such as a timer running out or a weapon firing, that other components of its part listen to.
/// </summary>
internal interface IPartComponentTrigger
{
	event EventHandler<EventArgs> Triggered;
}
