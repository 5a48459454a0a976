using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Ships.Parts;

/// <summary>
/// A part component that draws something of its own over or under its part while the part, or its
/// ship, is selected (a weapon's firing arc, a sensor's range). Subclasses draw; the camera scale
/// lets them keep lines a fixed width on screen.
/// </summary>
internal abstract class PartOverlay : PartComponent
{
	protected PartOverlay(PartComponentRules rules) : base(rules)
	{
	}

	/// <summary>Adds the overlays of the part to the list.</summary>
	public static void GetAllOnPart(Part part, ICollection<PartOverlay> overlays)
	{
		if (part == null)
			throw new ArgumentNullException(nameof(part));
		if (overlays == null)
			throw new ArgumentNullException(nameof(overlays));
		foreach (var component in part.Components)
			if (component is PartOverlay overlay)
				overlays.Add(overlay);
	}

	/// <summary>Adds the overlays of every part of the ship to the list.</summary>
	public static void GetAllOnShip(Ship ship, ICollection<PartOverlay> overlays)
	{
		if (ship == null)
			throw new ArgumentNullException(nameof(ship));
		foreach (var part in ship.Parts)
			GetAllOnPart(part, overlays);
	}

	/// <summary>Draws under the ship's other overlays.</summary>
	public abstract void DrawUnderlay(float camScale);

	/// <summary>Draws over the ship.</summary>
	public abstract void DrawOverlay(float camScale);
}
