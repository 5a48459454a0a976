// Stands in for the missing Halfling engine: the masks of GUI animation (Halfling.Gui.Animation): which axes of an
// offset or scale, and which channels of a colour, an influencer or tween acts on.
namespace Halfling.Gui.Animation;

[Flags]
public enum DimensionMask
{
	None = 0,
	X = 1,
	Y = 2,
	XY = X | Y,
	Both = XY,
	BothAxes = XY,
}

[Flags]
public enum ColorChannelMask
{
	None = 0,
	R = 1,
	G = 2,
	B = 4,
	A = 8,
	RGB = R | G | B,
	All = R | G | B | A,
	RGBA = All,
	ARGB = All,
	ABGR = All,
}
