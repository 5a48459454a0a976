using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Repairs;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;

namespace Garvetix.Game.Gui.Build;

/// <summary>
/// Build tool that repairs the ship: a click on a damaged part repairs it, on a destroyed part
/// rebuilds it (with its doors when the settings ask), and anywhere else on the ship repairs all
/// of its damage, rebuilds its destroyed parts and hires again the crew the repair may hire. The
/// repair is sent as a repair update: built at once or queued for the crew, as the mode builds.
/// </summary>
internal class RepairState : BaseBuildState
{
	public RepairState(GameRoot game, IBuildModeProvider buildModeProvider)
		: base(game, buildModeProvider)
	{
	}

	protected override void InputImpl()
	{
		if (!Inputs.Game.UseTool.WasPressed)
			return;
		Ship ship = BuildModeProvider.Ship!;
		ShipUpdateInfo sui = ShipUpdateInfo.Alloc(ship);
		if (!AddRepairs(sui, ship))
		{
			sui.Release();
			return;
		}
		SendRepair(sui, Sim.WorldMouseLoc);
	}

	protected override void DrawOverlayImpl()
	{
		Ship ship = BuildModeProvider.Ship!;
		using (ShipUpdateInfo sui = ShipUpdateInfo.Alloc(ship))
		{
			if (!AddRepairs(sui, ship) || !sui.HasModifications)
				return;
			using (ShipCost cost = sui.GetTotalPhysicalCost(MPValueType.Displayed))
				DrawCostTextUnderCursor(cost, ship, null);
		}
	}

	/// <summary>
	/// Fills the update with the repair a click under the cursor asks for; false when the cursor
	/// is not on the ship.
	/// </summary>
	private bool AddRepairs(ShipUpdateInfo sui, Ship ship)
	{
		IntVector2 cell = Ship.GetCellFromShipLoc(ship.TransformPointFromWorld(Sim.WorldMouseLoc));
		bool hireCrew = Sim.Mode.RepairHiresCrew(ship);
		DestroyedPart? destroyed = ship.DestroyedParts[cell];
		Part? part = ship.Parts[cell];
		if (destroyed != null)
		{
			sui.TryRebuildPart(destroyed, Settings.RepairAutoDoors, hireCrew, out _);
			return true;
		}
		if (part == null)
			return false;
		if (ship.Parts.DamagedRepairableParts.Contains(part))
		{
			sui.RepairPart(part);
			return true;
		}
		ConstructionFlags flags = ConstructionFlags.RebuildDestroyed | ConstructionFlags.RepairExisting;
		if (hireCrew)
			flags |= ConstructionFlags.HireCrew;
		if (sui.TryConstruct(flags, ship.Crew.KilledCrew) && !Settings.RepairAutoDoors)
			sui.DoorsToAdd.Clear();
		return true;
	}

	/// <summary>
	/// Sends the repair, once the player can pay for it (or may go into debt for it, as the mode
	/// says); a repair of nothing or one refused plays the error sound. Releases the update.
	/// </summary>
	private async void SendRepair(ShipUpdateInfo sui, Vector2 worldLoc)
	{
		using (sui)
		{
			if (!sui.HasModifications)
			{
				PlayErrorSound();
				return;
			}
			using ShipCost cost = sui.GetTotalPhysicalCost(MPValueType.Displayed);
			if (!await Game.Gui.ValidateRepairDebt(cost, sui.Ship))
			{
				PlayErrorSound();
				return;
			}
			CreateFloatingCostText(cost, worldLoc);
			Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, UpdateShipFlags.Repair | UpdateShipFlags.UpdateDestroyed));
			App.Audio.Play(Rules.PlacePartSound, AudioGroups.Interface);
		}
	}
}
