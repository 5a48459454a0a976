using System;
using Halfling.Graphics;

namespace Garvetix.Ships.Parts;

/// <summary>
/// A part component with a color output that sprites and effects of its part take their color from.
/// </summary>
internal interface IPartComponentColor
{
	event EventHandler<EventArgs> ColorChanged;

	Color Color { get; }
}
