/*
 * Applies creative-mode rules inside a running simulation, reading switches such as friendly fire,
 * fog of war, construction mode and resource drops from the CreativeGameModeManager. InitSimRoot
 * fills a new map with planets and FTL gates when the generation flags ask for them. Camera and
 * auto-builder settings are optional serialized properties.
 */
using Garvetix.Crew;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Resources;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Network;
using Garvetix.Modes.Creative.Gui;
using System.Collections.Generic;

namespace Garvetix.Modes.Creative;

[SerialDerivedType(TypeName = "CreativeMode")]
class CreativeSimModeManager : SimModeManager
{
	public CreativeModeRules Rules => GameApp.Rules.CreativeMode;
	public CreativeGameModeManager GameMode => (CreativeGameModeManager)Game.Mode;

	public override bool AllowLastPartDeletion => true;

	[Serialize(Optional = true)]
	public CameraHelper.ConfigState CameraHelperConfig { get; set; }

	[Serialize(Optional = true)]
	public AutoBuilder.ConfigState AutoBuilderConfig { get; set; }

	public override bool AllowFreeBuild => true;

	public CreativeSimModeManager(SimRoot sim)
		: base(sim)
	{
	}

	/// <summary>
	/// Used when reading a save. The SimRoot comes from the outer serial operation, and a nested
	/// operation registers this manager as the SimModeManager so objects read inside it can find it
	/// before ReflectiveRead fills the properties.
	/// </summary>
	[GenericConstructor]
	protected CreativeSimModeManager(GenericSerialReader reader)
		: base(SerialState.CurrentOperation.GetCustomObject<SimRoot>())
	{
		using (var ser = SerialState.BeginOperation())
		{
			ser.SetCustomObject<SimModeManager>(this);
			reader.ReflectiveRead(this);
		}
	}

	public override void InitSimRoot()
	{
		if ((GameMode.SimGenerationFlags & SimGenerationFlags.Planets) != 0)
		{
			Rules.PlanetsGenerator.Generate(Sim, Sim.Rand, true, Vector2.Zero, 0f);

			// After planet generation, the zoom jumps to its maximum and the target is set equal
			// to it, so the view has no pending zoom toward an older target.
			Sim.Camera.ViewController.FRZoomScale = Sim.Camera.ViewController.FRMaxZoomScale;
			Sim.Camera.ViewController.FRTargetZoomScale = Sim.Camera.ViewController.FRZoomScale;
		}
		if ((GameMode.SimGenerationFlags & SimGenerationFlags.FtlGates) != 0)
		{
			Rules.FtlGatesGenerator.Generate(Sim, Sim.Rand, true, Vector2.Zero, 0f);
		}
	}

	public override bool IncludeInIntegrityHash(Ship ship)
	{
		return true;
	}

	public override float GetNuggetDropChance(ResourceRules rr, NuggetDropSource dropSource, float salvageFraction, bool isPlayer, Ship sourceShip)
	{
		// With drops enabled, the base chance uses the real salvage fraction. Otherwise it is
		// taken at full salvage and scaled linearly; for example, 0.4 at a fraction of 0.25 gives
		// 0.1. Both paths pass isPlayer as true.
		if (GameMode.DestructionDropsResources)
		{
			return base.GetNuggetDropChance(rr, dropSource, salvageFraction, true, sourceShip);
		}
		else
		{
			float salvageChance = base.GetNuggetDropChance(rr, dropSource, 1, true, sourceShip);
			return salvageChance * salvageFraction;
		}
	}

	public override bool CanDamage(int sourcePlayer, int targetPlayer, HealthType? healthType, bool isExplicitlyTargeted, bool isSameShip)
	{
		// Friendly fire lets every non-structural hit through, including a null health type, since
		// null never equals Structural.
		if (GameMode.FriendlyFire && healthType != HealthType.Structural)
			return true;

		return base.CanDamage(sourcePlayer, targetPlayer, healthType, isExplicitlyTargeted, isSameShip);
	}

	public override bool TeamHasUnlimitedSight(int team)
	{
		return !GameMode.FogOfWar;
	}

	public override bool AllowUnlimitedSelfDestruct()
	{
		return true;
	}

	public override ConstructionMode GetConstructionMode(Ship ship)
	{
		// A ship's own override wins over the mode's construction mode.
		return ship.Rules.OverrideConstructionMode ?? GameMode.ConstructionMode;
	}

	public override bool AllowAddCrew(Ship ship, bool automatic)
	{
		// Easy and Grindy allow every change; other modes allow only manual ones, where automatic
		// is false.
		return GameMode.ConstructionMode is ConstructionMode.Easy or ConstructionMode.Grindy || !automatic;
	}

	public override bool AllowRemoveCrew(Ship ship, bool automatic, out bool givesRefund)
	{
		// Removal always reports a refund, whatever the result.
		givesRefund = true;
		return GameMode.ConstructionMode is ConstructionMode.Easy or ConstructionMode.Grindy || !automatic;
	}

	public override bool AllowDeleteCarriedResource(CrewSoul crew)
	{
		return true;
	}

	public override void OnPlayerLeft(int playerIndex, MessengerID playerID)
	{
		base.OnPlayerLeft(playerIndex, playerID);

		// Drops the leaving player's entry from CullLocks, which is keyed by network ID.
		CullLocks.Remove(playerID);
	}

	public override void OnShipSplit(Ship oldShip, List<Ship> newShips)
	{
		base.OnShipSplit(oldShip, newShips);

		GameMode.CameraHelper?.OnShipSplit(oldShip, newShips);
	}
}
