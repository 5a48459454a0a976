using System.Diagnostics.CodeAnalysis;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Random;

namespace Garvetix.Ships.Parts.Weapons;

internal partial class TurretWeapon
{
	/// <summary>
	/// Picks a part of the ship in the targeting sector: up to TargetChecksPerSearch random parts
	/// are tried, those that ask enemies to pick others first (AvoidEnemyTargeting) only after
	/// the rest.
	/// </summary>
	private bool TryAcquireShipPartTarget(Rand rand, Sector worldSector, Ship? explicitShipTarget, Ship targetShip,
		[MaybeNullWhen(false)] out ITarget target)
	{
		target = null;
		using var parts = TempList<Part>.Alloc();
		using var avoided = TempList<Part>.Alloc();
		targetShip.Parts.DetFindIntersectsWithWorldShape(worldSector, parts);
		for (int i = parts.Count - 1; i >= 0; i--)
		{
			if ((parts[i].Flags & PartFlags.AvoidEnemyTargeting) != 0)
			{
				avoided.Add(parts[i]);
				parts.RemoveAt(i);
			}
		}

		int numTargetChecks = Rules.TargetChecksPerSearch.GetValue(Part);
		for (; numTargetChecks > 0 && (parts.Count > 0 || avoided.Count > 0); numTargetChecks--)
		{
			var part = rand.RemoveElement(parts.Count > 0 ? parts : avoided);
			if (IsTargetValid(part, explicitShipTarget))
			{
				target = part;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Where, in ship space, the turret must aim to hit the target: the targeting emitter's aim
	/// location, which may lead the target, taken as the shot leaves after the fire delay.
	/// </summary>
	private bool TryGetLocalAimLoc(ITarget target, out Vector2 localAimLoc)
	{
		if (GetTargetingEmitter().TryGetAimLocation(target, true, out var worldAimLoc))
		{
			localAimLoc = Ship.DetTransformPointFromWorld(worldAimLoc);
			return true;
		}
		localAimLoc = default;
		return false;
	}

	/// <summary>
	/// Draws the sector the turret covers, as if its ship's origin stood at shipLoc turned to
	/// shipRot: the coverage arc of the rules, around the turret's rest direction, out to its
	/// standard range.
	/// </summary>
	public override void DrawCoverageArea(Vector2 shipLoc, Direction shipRot, Color colorFactor)
	{
		var arc = Rules.CoverageSectorArc;
		if (arc is null || !(arc.OuterRadius > 0))
		{
			return;
		}
		var worldLoc = shipLoc + ShipLocation.RotateAroundOrigin(shipRot);
		var worldRot = shipRot + (float)_baseShipRot;
		var gfx = App.Graphics;
		using (gfx.PushTransformMultiply(Matrix.Transform2D(worldLoc, worldRot.Radians, GetStandardRange() / arc.OuterRadius)))
		{
			arc.Draw(gfx, Vector2.Zero, colorFactor);
		}
	}
}
