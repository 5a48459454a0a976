using System;
using Garvetix.Ships.Parts;
using Halfling.Geometry;

namespace Garvetix.Ships.Blueprints;

internal partial record struct PartSaveData
{
	/// <summary>
	/// Throws ArgumentNullException on a null part.
	/// </summary>
	public PartSaveData(CommonBasePart part)
	{
		if(part is null)
			throw new ArgumentNullException(nameof(part));

		ID = part.Rules.ID;
		Location = part.Location;
		Rotation = part.Rotation;
		FlipX = part.FlipX;
	}

	public PartSaveData(PartInfo pi)
	{
		ID = pi.Rules.ID;
		Location = pi.Location;
		Rotation = pi.Rotation;
		FlipX = pi.FlipX;
	}

	/// <summary>
	/// The cells the saved part covers, from its rules in the ship's rules.
	/// </summary>
	public static IntRect GetPartRect(ShipRules shipRules, PartSaveData psd)
	{
		if(shipRules == null)
			throw new ArgumentNullException(nameof(shipRules));
		return shipRules.PartsByID[psd.ID].GetRect(psd.Location, psd.Rotation);
	}

	/// <summary>
	/// The part's location on the ship: the top-left cell of its rect.
	/// </summary>
	public static IntVector2 GetPartLocation(ShipRules shipRules, PartSaveData psd)
	{
		return GetPartRect(shipRules, psd).Location;
	}
}
