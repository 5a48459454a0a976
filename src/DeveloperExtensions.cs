/*
 * Lets world-space debug shapes be drawn through DeveloperTools by handing it a delegate that
 * reads the simulation viewport's world-to-viewport transform. Every method checks dev and sim for
 * null first. Extension methods can be called on a null receiver, and a null sim would otherwise
 * only fail later, inside the delegate. After the checks, each method forwards its shape, color,
 * duration and, for circles, side count unchanged.
 */
using System;
using Garvetix.Simulation;
using Halfling.Developer;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;

namespace Garvetix;

internal static class DeveloperExtensions
{
	public static void DrawRect(this DeveloperTools dev, RotRect rect, Color color, SimRoot sim, Time duration = default(Time))
	{
		if (dev == null)
		{
			throw new ArgumentNullException("dev");
		}
		if (sim == null)
		{
			throw new ArgumentNullException("sim");
		}
		// The lambda captures sim and reads Viewport.WorldToViewportTransform each time it is
		// invoked, so it yields the transform current at that moment, not one fixed when DrawRect
		// was called.
		dev.DrawRect(rect, color, () => sim.Viewport.WorldToViewportTransform, duration);
	}

	public static void DrawFilledRect(this DeveloperTools dev, RotRect rect, Color color, SimRoot sim, Time duration = default(Time))
	{
		if (dev == null)
		{
			throw new ArgumentNullException("dev");
		}
		if (sim == null)
		{
			throw new ArgumentNullException("sim");
		}
		dev.DrawFilledRect(rect, color, () => sim.Viewport.WorldToViewportTransform, duration);
	}

	public static void DrawLine(this DeveloperTools dev, Segment segment, Color color, SimRoot sim, Time duration = default(Time))
	{
		if (dev == null)
		{
			throw new ArgumentNullException("dev");
		}
		if (sim == null)
		{
			throw new ArgumentNullException("sim");
		}
		dev.DrawLine(segment, color, () => sim.Viewport.WorldToViewportTransform, duration);
	}

	/// <summary>
	/// sides defaults to 32 and is passed on unchecked, so any range rule on it belongs to
	/// DeveloperTools.
	/// </summary>
	public static void DrawCircle(this DeveloperTools dev, Circle circle, Color color, SimRoot sim, Time duration = default(Time), int sides = 32)
	{
		if (dev == null)
		{
			throw new ArgumentNullException("dev");
		}
		if (sim == null)
		{
			throw new ArgumentNullException("sim");
		}
		dev.DrawCircle(circle, color, () => sim.Viewport.WorldToViewportTransform, duration, sides);
	}

	public static void DrawFilledCircle(this DeveloperTools dev, Circle circle, Color color, SimRoot sim, Time duration = default(Time), int sides = 32)
	{
		if (dev == null)
		{
			throw new ArgumentNullException("dev");
		}
		if (sim == null)
		{
			throw new ArgumentNullException("sim");
		}
		dev.DrawFilledCircle(circle, color, () => sim.Viewport.WorldToViewportTransform, duration, sides);
	}
}
