using System;
using Halfling.Timing;

namespace Garvetix.Ships.Parts;

/// <summary>
/// A part component with a time output, such as how long a projectile still needs to arrive.
/// </summary>
internal interface IPartComponentTime
{
	event EventHandler<EventArgs> TimeChanged;

	Time Time { get; }
}
