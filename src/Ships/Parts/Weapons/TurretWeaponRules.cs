/*
 * Holds the settings for a turret weapon and creates the TurretWeapon component from them. When
 * loaded, the constructor prepares two displays from the turret's unbuffed arc, which is ValidArc
 * when set and FiringArc otherwise. It prebuilds the blueprint arc quads when BlueprintArcSprite
 * is set, and it centres CoverageSectorArc on the turret's forward direction. DrawBlueprint reuses
 * those prebuilt quads on each call, moving them to the part's placed location and direction. The
 * sprite, radius, segment count and coverage renderer carry no PortableHash tag, unlike the
 * gameplay fields.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Simulation;
using Halfling;
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.Timing;
using static Halfling.Extensions;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;

using Vec2 = Halfling.Geometry.Vector2;
using FMath = Halfling.Mathx;
using Halfling.Physics2D.Collision;
using Halfling.Physics2D.Dynamics;

namespace Garvetix.Ships.Parts.Weapons;
[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "TurretWeapon")]
[ReflectivePortableHashing(Explicit = true)]
class TurretWeaponRules : WeaponRules
{
	// Serialized fields

	[Serialize, PortableHash]
	public BuffableAngle FiringArc;

	[Serialize(Optional = true), PortableHash]
	public BuffableFloat? TargetingRange;

	[Serialize(Optional = true), PortableHash]
	public BuffableAngle? TargetingArc;

	[Serialize(Optional = true), PortableHash]
	public BuffableFloat? ValidRange;

	/// <summary>
	/// When set, this replaces FiringArc for both the blueprint arc quads and the coverage sector
	/// prepared in the constructor.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public BuffableAngle? ValidArc;

	[Serialize, PortableHash]
	public BuffableAngle RotateSpeed;

	[Serialize, PortableHash]
	public BuffableAngle FireThresholdAngle;

	[Serialize(Optional = true), PortableHash]
	public bool AllowFireWithBlockedLOS;

	[Serialize(Optional = true), PortableHash]
	public bool AllowFireInFogOfWar;

	/// <summary>
	/// Field initializers run before the base constructor reads the data, so defaults like this one
	/// hold only when the data gives no value.
	/// </summary>
	[Serialize(Optional = true), PortableHash]
	public bool ReturnToCenter = true;

	[Serialize(Optional = true), PortableHash]
	public BuffableFloat TargetSearchesPerSecond = 2f;
	[Serialize(Optional = true), PortableHash]	
	public int InstantSearchesAfterTargetLost = 1;

	[Serialize(Optional = true), PortableHash]
	public BuffableInt TargetChecksPerSearch = 1;

    [Serialize(Optional = true), PortableHash]
    public bool AimIncludesEmitterOffset = true;

    [Serialize(Optional = true), PortableHash]
	public Time HoldTargetWhileFiring;

	[Serialize(Optional = true), PortableHash]
	public Time HoldTargetAfterCancel;

	[Serialize(Optional = true), PortableHash]
	public ID<PartComponentRules>? AllowRotationToggle;

	[Serialize(Optional = true), PortableHash]
	public bool ResetRotationIfNotAllowed;

	/// <summary>
	/// A non-null sprite decides IsBlueprintDrawable and whether the constructor builds
	/// _blueprintArcQuads at all.
	/// </summary>
	[Serialize(Optional = true)]
	public ISprite? BlueprintArcSprite;

	/// <summary>
	/// Read only while the constructor builds the quads, so changing it afterwards does not resize
	/// the drawn arc.
	/// </summary>
	[Serialize(Optional = true)]
	public float BlueprintArcRadius;

	[Serialize(Optional = true)]
	public int BlueprintArcSpriteSegments;

	/// <summary>
	/// The constructor overwrites this renderer's Arc, so any arc given in the data is replaced by
	/// the turret's own arc.
	/// </summary>
	[Serialize(Optional = true)]
	public CircleRenderer? CoverageSectorArc;
	
	[Serialize, PortableHash]
    public WeaponAutoTargetRules[] AutoTargets;

	[Serialize(Optional = true), PortableHash]
	public float AutoTargetCrewSafetyDist;

    [Serialize(Optional = true), PortableHash]
    public bool PreventOverlappingTargets;

	[Serialize(Optional = true), PortableHash]
	public float TargetPathThickness;
	
	// Non-Serialized fields

	private readonly GraphicsArray<Quad>? _blueprintArcQuads;

	/// <summary>
	/// Depends only on whether a sprite was loaded, matching the early return in DrawBlueprint when
	/// no quads were built.
	/// </summary>
	public override Boolean IsBlueprintDrawable
	{
		get
		{
			return BlueprintArcSprite != null;
		}
	}

	/// <summary>
	/// The base constructor has read the serialized fields by the time this body runs, so the
	/// sprite and arcs checked here are already loaded.
	/// </summary>
	[GenericConstructor]
	protected TurretWeaponRules(GenericSerialReader reader) : base(reader)
	{
		if(BlueprintArcSprite != null)
			_blueprintArcQuads = CreateArcQuads(BlueprintArcSprite, BlueprintArcSpriteSegments);

		if(CoverageSectorArc != null)
		{
			var arc = ValidArc ?? FiringArc;
			// Passing a null buff dictionary gives the unbuffed arc, so the sector shows the base
			// coverage whatever buffs the ship later has.
			Halfling.Geometry.Angle arcrange = arc.GetValue((IReadOnlyDictionary<BuffType, float>?)null);
			// Starting at minus half the arc makes the sector symmetric about direction zero: an
			// arc of a quarter turn starts at minus one eighth of a turn and spans a quarter turn.
			CoverageSectorArc.Arc = new Halfling.Geometry.Arc((Direction)(-(float)arcrange / 2), arcrange);
		}
	}

	/// <summary>
	/// Each call makes a new TurretWeapon that keeps a reference to this rules object.
	/// </summary>
	public override PartComponent CreateComponent()
	{
		return new TurretWeapon(this);
	}

	/// <summary>
	/// The quads of the turret's arc (the valid arc when one is set, else the firing arc, unbuffed)
	/// at BlueprintArcRadius, for the sprite.
	/// </summary>
	private GraphicsArray<Quad> CreateArcQuads(ISprite sprite, int segments)
	{
		// Uses the same unbuffed choice of arc as the coverage sector, so both displays agree on
		// the turret's reach.
		Halfling.Geometry.Angle arc = (ValidArc ?? FiringArc).GetValue((IReadOnlyDictionary<BuffType, float>?)null);
		return CreateArcQuads(sprite, segments, BlueprintArcRadius, arc);
	}

	/// <summary>
	/// Draws the turret's arc over the blueprint of the part, placed at topLeft with the part's
	/// turn and flip; red where the part may not be placed.
	/// </summary>
	public override void DrawBlueprint(PartRules partRules, Vec2 topLeft, float radians, int rot, bool flipX, bool valid, bool isAtCursor,
		Func<IntVector2, PartRectType, PartInfo?> getPartAt, Func<ID<PartToggleGuiRules>, int?> getToggleMode)
	{
		// No quads exist when no sprite was loaded, so there is nothing to draw.
		if (_blueprintArcQuads is null)
			return;
		// Half the part's unrotated size gives its centre, and Location offsets from it: a 2 by 4
		// part with Location (0, 1) yields (1, 2) + (0, 1) = (1, 3).
		var rulesLocation = (Vec2)partRules.GetSize(0) / 2f + Location;
		var location = topLeft + partRules.GetShipRelativePoint(rulesLocation, IntVector2.Zero, rot, flipX);
		// Combines the weapon's total rotation on the part with the part's own turn and flip, so
		// the arc faces where the turret points on the ship.
		var direction = PartRules.GetShipRelativeDirection(GetTotalRotation(partRules), rot, flipX);
		var gfx = App.Graphics;
		// The quads are built around the origin, so this transform places and turns them;
		// disposing the push at the end of the block restores the previous transform.
		using (gfx.PushTransformMultiply(Matrix.Transform2D(location, direction.Radians, 1f)))
		{
			gfx.SetToMaterial(BlueprintArcSprite);
			// The arc turns red when the placement is not valid.
			gfx.Color = valid ? Color.White : Color.Red;
			_blueprintArcQuads.Draw(gfx, 0, _blueprintArcQuads.Size);
		}
	}
}
