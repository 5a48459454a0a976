/*
 * Data-only rules for a fixed weapon. They are read through the generic serializer and hashed
 * portably, but only the fields tagged PortableHash enter the hash, and CreateComponent builds the
 * runtime FixedWeapon from them. The deserializing constructor rejects every auto-target type
 * other than ShipParts and defaults enemy structure targeting to on, and
 * ShouldAutoExplicitSelfTarget checks a current target against the configured parts filter.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Garvetix.Simulation.Overlays;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using DrawingColor = System.Drawing.Color;
using Vector2 = Halfling.Geometry.Vector2;

namespace Garvetix.Ships.Parts.Weapons;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "FixedWeapon")]
[ReflectivePortableHashing(Explicit = true)]
class FixedWeaponRules : WeaponRules
{
	[Serialize(Optional = true)]
	[PortableHash]public BuffableAngle? TargetingArc;
	[Serialize(Optional = true)]
	[PortableHash]public BuffableFloat? TargetingRange;
	[Serialize]
	[PortableHash]public WeaponAutoTargetRules AutoTarget;
	[Serialize(Optional = true)]
	[PortableHash]public bool AllowFireInFogOfWar;
	[Serialize(Optional = true)]
	[PortableHash]public ID<PartComponentRules>? ChainFireToggleComponent;
	[Serialize(Optional = true)]
	[PortableHash]public EffectFilter AutoExplicitTargetPartsFilter;
	/// <summary>
	/// Serialized, but unlike the fields above it is left out of the portable hash.
	/// </summary>
	[Serialize(Optional = true)] public CappedLine CoverageLine;

	[GenericConstructor]
	protected FixedWeaponRules(GenericSerialReader reader) : base(reader)
	{
		// This runs after the base constructor has read the data, so any other target type throws
		// while loading.
		if (this.AutoTarget.TargetType != WeaponTargetType.ShipParts)
		{
			throw new Exception("FixedWeapon currently only supports 'ShipParts' as an auto-target TargetType.");
		}
		// When the value is absent from the data it becomes true, and an explicit false in the
		// data is kept.
		if (!reader.HasValueAt(nameof(FixedWeaponRules.AllowEnemyStructureAutoTargeting)))
		{
			this.AllowEnemyStructureAutoTargeting = true;
		}
	}

	public override PartComponent CreateComponent() => new FixedWeapon(this);

	public bool ShouldAutoExplicitSelfTarget(Ship sourceShip, ITarget curTarget)
	{
		if (this.AutoExplicitTargetPartsFilter is null) return false;
		if (curTarget is not Part part) return false;
		return this.AutoExplicitTargetPartsFilter.ValidateHitShipAndPart(part, sourceShip, null, part.Ship);
	}

	protected override int? GetDefaultDirectControlBinding() => 1;
}
