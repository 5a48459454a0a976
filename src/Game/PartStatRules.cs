/*
 * Describes a part stat by its ID, a format key and an optional built-in stat that names the
 * PartRules value to show. TryGetDefaultBuiltinStatValues reads that value from a given part and
 * wraps it in PartStatValues, scaling or offsetting some of them for display. It returns false
 * with a null result when no built-in stat is set. It also returns false for stats that are shown
 * only when a part has them and this part does not.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Halfling.PortableHashing;
using Halfling.Serialization;
namespace Garvetix.Game;
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class PartStatRules
{
	public enum BuiltinStat
	{
		Cost,
		Size,
		PhysicalSize,
		Density,
		TotalWeight,
		MaxHealth,
		ExplosiveDamageAbsorption,
		InitialPenetrationResistance,
		ContinuingPenetrationResistance,
		CrewCapacity,
		CrewSpeedFactor,
		CrewCongestedSpeedFactor,
		CrewFireSpeedFactor,
		CommandPointsProvided,
		CommandPointsUsed
	}

	[Serialize]
	public ID<PartStatRules> ID;

	[Serialize]
	public string FormatKey;

	[Serialize(Optional = true)]
	public BuiltinStat? DefaultBuiltinStat;

	public bool TryGetDefaultBuiltinStatValues(PartRules part, [MaybeNullWhen(false)] out PartStatValues statValues)
	{
		if (part == null)
		{
			throw new ArgumentNullException("part");
		}
		if (!DefaultBuiltinStat.HasValue)
		{
			statValues = null;
			return false;
		}
		switch (DefaultBuiltinStat.Value)
		{
		case BuiltinStat.Cost:
			statValues = new PartStatValues(part.Cost);
			return true;
		case BuiltinStat.Size:
			statValues = new PartStatValues(part.Size.X, part.Size.Y);
			return true;
		case BuiltinStat.PhysicalSize:
		{
			var physicalSize = part.GetPhysicalSize(0);
			statValues = new PartStatValues(physicalSize.X, physicalSize.Y);
			return true;
		}
		case BuiltinStat.Density:
			statValues = new PartStatValues(part.Density);
			return true;
		case BuiltinStat.TotalWeight:
			statValues = new PartStatValues(part.GetTotalWeight());
			return true;
		case BuiltinStat.MaxHealth:
			statValues = new PartStatValues(part.MaxHealth);
			return true;
		case BuiltinStat.ExplosiveDamageAbsorption:
			// Stored as a fraction and shown as a percent: a minimum base value of 0.25 yields 25.
			statValues = new PartStatValues(part.ExplosiveDamageAbsorption.Min.BaseValue * 100f);
			return true;
		case BuiltinStat.InitialPenetrationResistance:
			// Only resistance above 1 is reported, as the excess over 1: 1.5 yields 0.5, while 1.0
			// or less yields no stat.
			if (part.InitialPenetrationResistance.Min.BaseValue > 1f)
			{
				statValues = new PartStatValues(part.InitialPenetrationResistance.Min.BaseValue - 1f);
				return true;
			}
			break;
		case BuiltinStat.ContinuingPenetrationResistance:
			if (part.ContinuingPenetrationResistance.Min.BaseValue > 1f)
			{
				statValues = new PartStatValues(part.ContinuingPenetrationResistance.Min.BaseValue - 1f);
				return true;
			}
			break;
		// Crew capacity and both command point stats are shown only when they are positive.
		case BuiltinStat.CrewCapacity:
			if (part.CrewCapacity > 0)
			{
				statValues = new PartStatValues(part.CrewCapacity);
				return true;
			}
			break;
		case BuiltinStat.CrewSpeedFactor:
			if (part.CrewSpeedFactor.IsNonZero)
			{
				// Four values in the order left, right, up, down, each multiplied by 100; a factor
				// whose IsNonZero is false gives no stat.
				statValues = new PartStatValues(part.CrewSpeedFactor.Left * 100f, part.CrewSpeedFactor.Right * 100f, part.CrewSpeedFactor.Up * 100f, part.CrewSpeedFactor.Down * 100f);
				return true;
			}
			break;
		case BuiltinStat.CrewCongestedSpeedFactor:
			if (part.CrewCongestedSpeedFactor.IsNonZero)
			{
				statValues = new PartStatValues(part.CrewCongestedSpeedFactor.Left * 100f, part.CrewCongestedSpeedFactor.Right * 100f, part.CrewCongestedSpeedFactor.Up * 100f, part.CrewCongestedSpeedFactor.Down * 100f);
				return true;
			}
			break;
		case BuiltinStat.CrewFireSpeedFactor:
			if (part.CrewFireSpeedFactor.IsNonZero)
			{
				statValues = new PartStatValues(part.CrewFireSpeedFactor.Left * 100f, part.CrewFireSpeedFactor.Right * 100f, part.CrewFireSpeedFactor.Up * 100f, part.CrewFireSpeedFactor.Down * 100f);
				return true;
			}
			break;
		case BuiltinStat.CommandPointsProvided:
			if (part.CommandPointsProvided > 0)
			{
				statValues = new PartStatValues(part.CommandPointsProvided);
				return true;
			}
			break;
		case BuiltinStat.CommandPointsUsed:
			if (part.CommandPointsUsed > 0)
			{
				statValues = new PartStatValues(part.CommandPointsUsed);
				return true;
			}
			break;
		// Reached only for a DefaultBuiltinStat value outside the declared members, such as an
		// integer cast to the enum.
		default:
			throw new ArgumentOutOfRangeException();
		}
		// Cases that break out of the switch end here, for parts whose value did not pass that
		// case's check.
		statValues = null;
		return false;
	}
}
