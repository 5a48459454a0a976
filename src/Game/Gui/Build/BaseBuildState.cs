using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.SelectionStates;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Buffs;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;

using Color = Halfling.Graphics.Color;

namespace Garvetix.Game.Gui.Build;

/// <summary>
/// Base of the build tools. The build mode provider names the ship and how it is built on
/// (blueprints only or the ship itself, mirrored or not); a tool only works while there is a ship.
/// It gives the tools their drawing of prohibited zones, buff areas, removed parts and crew paths,
/// the cost of an update, and sending an update to be applied.
/// </summary>
internal abstract class BaseBuildState : BaseSelectionState
{
	public IBuildModeProvider BuildModeProvider { get; }

	public BuildGuiRules Rules => Game.Rules.GameGui.Build;

	/// <summary>
	/// True while the tool changes only the ship's blueprints, leaving the built ship as it is.
	/// </summary>
	public bool IsEditingBlueprints => BuildModeProvider.IsEditingBlueprints;

	/// <summary>
	/// The FTL drives among the parts about to be added, if the tool adds parts.
	/// </summary>
	public virtual List<PendingFtlDrive>? PendingFtlDrives => null;

	public override bool ClearOnRightClick => true;

	public override bool DisableSplitShipSelection => true;

	public override bool DisableMinimapClicking => true;

	protected BaseBuildState(GameRoot game, IBuildModeProvider buildModeProvider)
		: base(game)
	{
		BuildModeProvider = buildModeProvider ?? throw new ArgumentNullException(nameof(buildModeProvider));
	}

	public sealed override void Input()
	{
		if (BuildModeProvider.Ship == null)
			return;
		InputImpl();
	}

	public sealed override void DrawOverlay()
	{
		Ship? ship = BuildModeProvider.Ship;
		if (ship == null)
			return;
		DrawOverlayImpl();
		List<PendingFtlDrive>? pending = PendingFtlDrives;
		if (pending == null || pending.Count == 0)
			return;
		// Marks the FTL drives about to be added, in the colour of FTL points.
		Color color = Game.Gui.Rules.FtlPointColor;
		Color fill = new Color(color.R, color.G, color.B, color.A * 0.25f);
		using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
		{
			foreach (PendingFtlDrive drive in pending)
				DrawRect((Rect)drive.Part.Rect, color, fill);
		}
	}

	protected abstract void InputImpl();

	protected abstract void DrawOverlayImpl();

	/// <summary>
	/// The mode of a part's toggle as the ship keeps it, or the toggle's default.
	/// </summary>
	public static int GetToggleMode(Ship ship, PartInfo part, ID<PartToggleGuiRules> id)
	{
		var psd = new PartSaveData(part.Rules.ID, part.Location, part.Rotation, part.FlipX);
		if (ship.Metadata.PartUIToggleStates.TryGetValue((psd, id), out int mode))
			return mode;
		return part.Rules.UIToggleComponentsByID[id].Default;
	}

	/// <summary>
	/// The cost of the update: of its blueprints while editing blueprints, else of building it.
	/// The caller owns the returned cost.
	/// </summary>
	protected ShipCost GetCost(ShipUpdateInfo sui, bool returnFinalCost)
	{
		if (IsEditingBlueprints)
			return sui.GetTotalBlueprintCost();
		return sui.GetTotalPhysicalCost(MPValueType.Displayed, returnFinalCost: returnFinalCost);
	}

	protected void DrawCostTextUnderCursor(ShipCost cost, Ship ship, string? extraText)
	{
		base.DrawCostTextUnderCursor(cost, ship, extraText: extraText);
	}

	protected void DrawCostTextUnderCursor(ShipUpdateInfo sui, string? extraText)
	{
		using (ShipCost cost = GetCost(sui, true))
		{
			DrawCostTextUnderCursor(cost, sui.Ship, extraText: extraText);
		}
	}

	/// <summary>
	/// Sends the update to be applied, as blueprints while editing blueprints and else to be
	/// built. Building what the local player cannot afford is refused with the error sound, unless
	/// the confirm partial build key is held where the mode lets construction start short of
	/// resources. Removing parts that the mode refunds only in part is refused likewise while the
	/// Designer settings ask for it to be confirmed, unless the confirm partial refund key is held.
	/// Built updates show their cost floating at <paramref name="worldLoc"/>.
	/// </summary>
	protected virtual bool TryApplyUpdate(ShipUpdateInfo sui, Vector2 worldLoc, Dictionary<PartSaveData, PartMetadata>? partMetadata)
	{
		if (!sui.HasModifications)
			return false;
		if (Settings.RequirePartialRefundConfirmation && !Inputs.Design.ConfirmPartialRefund && sui.IsPartialDeconstructionRefund())
		{
			PlayErrorSound();
			return false;
		}
		bool partial = false;
		using (ShipCost cost = GetCost(sui, true))
		{
			if (!IsEditingBlueprints)
			{
				if (!cost.CanLocalPlayerAfford(sui.Ship, MPValueType.Displayed))
				{
					partial = Inputs.Design.ConfirmPartialBuild && Sim.Mode.AllowInsufficientResources(sui.Ship);
					if (!partial)
					{
						PlayErrorSound();
						return false;
					}
				}
				CreateFloatingCostText(cost, worldLoc);
			}
		}
		UpdateShipFlags flags = partial ? UpdateShipFlags.Build | UpdateShipFlags.AllowPartialConstruction : UpdateShipFlags.Build;
		Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, flags, partMetadata));
		sui.Ship.BuildHistory.RegisterUpdate(sui);
		App.Audio.Play(Rules.PlacePartSound, AudioGroups.Interface);
		return true;
	}

	/// <summary>
	/// Removes the parts and doors, their blueprints while editing blueprints and else the parts
	/// and doors themselves, as an update sent as <see cref="TryApplyUpdate"/> sends it; parts
	/// that may not be removed play the error sound.
	/// </summary>
	protected void Remove(Ship ship, List<BlueprintPart>? parts, List<BlueprintDoor>? doors, Vector2 worldLoc)
	{
		using ShipUpdateInfo sui = ShipUpdateInfo.Alloc(ship);
		if (parts != null && !sui.TryRemoveBlueprintParts(parts, !IsEditingBlueprints, out InvalidReasons _))
		{
			PlayErrorSound();
			return;
		}
		if (doors != null)
			sui.RemoveBlueprintDoors(doors, !IsEditingBlueprints);
		if (TryApplyUpdate(sui, worldLoc, null))
			App.Audio.Play(Rules.RemovePartSound, AudioGroups.Interface);
	}

	/// <summary>
	/// Draws, in ship space, the zones a part placed there keeps other parts out of.
	/// </summary>
	protected void DrawProhibitedZones(PartRules part, IntVector2 loc, int rot, bool flipX)
	{
		foreach (var (_, rect) in part.GetProhibitedRects(loc, rot, flipX))
			DrawRect((Rect)rect, Rules.ProhibitedZoneBorderColor, Rules.ProhibitedZoneFillColor);
	}

	/// <summary>
	/// Draws, in ship space, the cells a buff provider placed there would buff, if its rules show
	/// their range.
	/// </summary>
	protected static void DrawBuffProviderArea(PartInfo provider, BasePartBuffProviderRules rules)
	{
		if (!rules.ShowBuffRange)
			return;
		using TempList<IntVector2> cells = TempList<IntVector2>.Alloc();
		rules.GetExactArea(provider, cells);
		foreach (IntVector2 cell in cells)
			DrawRect(new Rect(cell.X, cell.Y, 1, 1), rules.BuffType.RectBorderColor, rules.BuffType.RectFillColor);
	}

	protected void DrawRemovePartXRect(IntRect rect) => DrawRemovePartXRect((Rect)rect);

	protected void DrawRemovePartXRect(Rect rect)
	{
		DrawXRect(rect, Rules.RemovePartBorderColor, Rules.RemovePartFillColor);
	}

	/// <summary>
	/// Draws, in ship space, the paths crew would walk, through the middle of each cell.
	/// </summary>
	protected void DrawCrewPaths(List<(List<IntVector2> Path, CappedLine Line)> paths)
	{
		App.Graphics.SetToMaterial();
		foreach (var (path, _) in paths)
		{
			for (int i = 1; i < path.Count; i++)
			{
				Vector2 from = new Vector2(path[i - 1].X + 0.5f, path[i - 1].Y + 0.5f);
				Vector2 to = new Vector2(path[i].X + 0.5f, path[i].Y + 0.5f);
				App.Graphics.Draw(new Seg(from, to, Rules.CrewPathColor));
			}
		}
	}

	/// <summary>
	/// Draws, in ship space, a buff's icon over the area it applies to; the icon fades with a
	/// weaker strength.
	/// </summary>
	protected static void DrawBuffIcon(Ship ship, BuffType buff, IntRect area, float strength)
	{
		if (buff.Icon == null)
			return;
		Rect rect = (Rect)area;
		float side = Mathx.Min(Mathx.Min(rect.Width, rect.Height), 1f);
		Vector2 center = rect.Center;
		Vector2 size = new Vector2(side, side);
		App.Graphics.SetToMaterial(buff.Icon);
		App.Graphics.Draw(new Quad(Rect.CenteredOn(ref center, ref size), new Color(1f, 1f, 1f, Mathx.Clamp01(strength))));
	}
}
