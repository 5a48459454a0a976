/*
 * Save record for one placed part, holding its rules ID, cell location, rotation and horizontal
 * flip, with helpers that measure a whole saved layout.
 */
using System;
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Ships.Blueprints;

[ReflectiveSerialization(Explicit = true)]
internal partial record struct PartSaveData
{
	/// <summary>
	/// Data keyed RulesID or IDString also loads into this field.
	/// </summary>
	[Serialize(AlternateAliases = new[] { "RulesID", "IDString" })] public ID<PartRules> ID;
	[Serialize] public IntVector2 Location;
	[Serialize(Optional = true)] public int Rotation;
	[Serialize(Optional = true)] public bool FlipX;

	public PartSaveData(ID<PartRules> id, IntVector2 loc, int rot, bool flipX)
	{
		ID = id;
		Location = loc;
		Rotation = rot;
		FlipX = flipX;
	}

	public static IntVector2 GetCenter(ShipRules shipRules, PartSaveData[] parts)
	{
		return GetBounds(shipRules, parts).IntCenter;
	}

	public static IntRect GetBounds(ShipRules shipRules, PartSaveData[] parts)
	{
		if(parts == null)
			throw new ArgumentNullException(nameof(parts));

		// Starts empty so that the first part's rect seeds the bounds; each later rect is combined
		// into the running value with BoundRects.
		IntRect? bounds = null;
		foreach(PartSaveData pd in parts)
		{
			IntRect partRect = GetPartRect(shipRules, pd);
			if(!bounds.HasValue)
				bounds = partRect;
			else
			{
				var b = bounds.Value;
				bounds = IntRect.BoundRects(ref b, ref partRect);
			}
		}
		
		// An empty array yields IntRect.Zero, so GetCenter then returns the center of that rect.
		return bounds ?? IntRect.Zero;
	}
}
