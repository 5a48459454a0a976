/*
 * Exposes a ship part to scripts as a read-only view. Each property reads either the part's rule
 * definition (cost, density, flags) or its live state (position, health, fire), and string
 * arguments from scripts are matched against rule IDs. Buff queries first resolve the buff name
 * through the global rules table, then look it up in the part's buff dictionary, which may be
 * absent.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Halfling.Geometry;

namespace Garvetix.Scripting;

public class PartScriptAccess
{
	private readonly Part _part;

	internal PartScriptAccess(Part part)
	{
		// The null check lets every member dereference _part without further checks.
		if (part == null)
			throw new ArgumentNullException(nameof(part));
		_part = part;
	}


	public string ID => _part.Rules.ID.ToString();

	public int Cost => _part.Rules.Cost;

	public float Density => _part.Rules.Density;

	public int MaxHealth => _part.Rules.MaxHealth;

	public bool Flammable => _part.Rules.Flammable;

	public float InitialPenetrationResistance => _part.GetInitialPenetrationResistance(null);

	public float ContinuingPenetrationResistance => _part.GetContinuingPenetrationResistance();

	public int CrewCapacity => _part.Rules.CrewCapacity;

	public bool IsExternal => _part.Rules.IsExternal;

	public bool IsWalled => _part.Rules.IsWalled;

	/// <summary>
	/// Scales the rule cost by the rule's AI factor; for example, factor 0.5 and cost 200 give 100.
	/// </summary>
	public float AIValue => _part.Rules.AIValueFactor * _part.Rules.Cost;

	/// <summary>
	/// Compares the string form of each category ID with the argument and returns on the first
	/// match; an empty category list gives false.
	/// </summary>
	public bool IsInCategory(string category)
	{
		foreach (var partCategory in _part.Rules.TypeCategories)
		{
			if (partCategory.ToString() == category)
			{
				return true;
			}
		}

		return false;
	}

	public bool CanReceiveBuff(string buff)
	{
		// A part whose rules have no receivable-buff list accepts no buff.
		if (_part.Rules.ReceivableBuffIDs != null)
		{
			foreach (var partReceivableBuffID in _part.Rules.ReceivableBuffIDs)
			{
				if (partReceivableBuffID == buff)
				{
					return true;
				}
			}
		}

		return false;
	}


	/// <summary>
	/// Null when the part is not attached to a ship.
	/// </summary>
	public ShipScriptAccess Ship => _part.Ship?.ScriptAccess;

	public IntVector2 Location => _part.Location;

	public int Rotation => _part.Rotation;

	/// <summary>
	/// Right is the part's own direction; left, up and down offset it by 180, -90 and +90 before it
	/// is converted to world space.
	/// </summary>
	public Direction WorldRightDirection => _part.Ship.DetTransformRotationToWorld(_part.Direction);

	public Direction WorldLeftDirection => _part.Ship.DetTransformRotationToWorld(_part.Direction + Angle.OneEighty);

	public Direction WorldUpDirection => _part.Ship.DetTransformRotationToWorld(_part.Direction - Angle.Ninety);

	public Direction WorldDownDirection => _part.Ship.DetTransformRotationToWorld(_part.Direction + Angle.Ninety);

	public IntVector2 Size => _part.Size;

	public IntVector2 PhysicalSize => _part.PhysicalSize;

	public float Mass => _part.Mass;

	public IntRect Rect => _part.Rect;

	public IntRect PhysicalRect => _part.PhysicalRect;

	public Vector2 LocalCenter => _part.LocalPhysicalCenter;

	public Vector2 WorldCenter => _part.WorldPhysicalCenter;

	public int Health => _part.Health;

	public float DamageFraction => _part.DamageFraction;

	public int CreditCostToRepair => _part.CreditCostToRepair;

	public bool IsOnFire => _part.IsOnFire;


	// Buffs

	public bool IsBuffed(string buff)
	{
		var buffType = GameApp.Rules.Buffs[buff];

		// A part with no buff dictionary counts as unbuffed.
		return _part.Buffs?.ContainsKey(buffType) ?? false;
	}

	/// <summary>
	/// Returns null rather than zero when the buff is absent or the part has no buffs, so scripts
	/// can tell the two cases apart.
	/// </summary>
	public float? GetBuffValue(string buff)
	{
		var buffType = GameApp.Rules.Buffs[buff];

		if (_part.Buffs != null && _part.Buffs.TryGetValue(buffType, out var value))
		{
			return value;
		}
		return null;
	}
}
