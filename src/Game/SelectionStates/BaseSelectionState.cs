/*
 * Base class for selection states: it holds the game root and supplies default, do-nothing hooks
 * and flags that subclasses override to change input, drawing and camera behaviour. It also
 * provides shared helpers for drawing boxes and labels, snapping points to part cells and door
 * locations, and building cost text. The GetCost overloads all total a raw cost for the ship's
 * construction mode; they can then pass it through GetFinalCost, which weighs it against the
 * ship's usable, buyable and refundable resources. The text renderer and the set of flashing doors
 * are static, so every selection state shares them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Modes;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Blueprints.Graphics;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Pooling;

namespace Garvetix.Game.SelectionStates;

internal abstract partial class BaseSelectionState : ISelectionState
{
	/// <summary>
	/// Doors currently mid-flash, shared by all states, so one door is never flashed twice at the
	/// same time.
	/// </summary>
	private static readonly HashSet<CommonBaseDoor> s_flashingDoors = new();

	/// <summary>
	/// One renderer is reused by every DrawText call, and each call overwrites its text, rect,
	/// scale and alignment, so settings do not carry over between calls.
	/// </summary>
	private static readonly TextRenderer s_textRenderer = new(string.Empty, IntRect.Zero, PerformanceMode.Performance)
	{
		Font = WidgetRules.Instance.ShadowFont,
		Color = WidgetRules.Instance.Label.TextRenderer.Color,
		OversizeMode = OversizeMode.Flow,
		FontSize = 16,
		XmlFormatting = true,
		UseOrthographicTransforms = true
	};

	public GameRoot Game { get; }

	public SimRoot Sim => Game.Sim;

	public MapRoot Map => Game.Map;

	public bool IsSelected => Game.Gui.GetSelectionState(true) == this;

	/// <summary>
	/// These flags default to the permissive or unrestricted choice; a subclass overrides only the
	/// ones it needs to change.
	/// </summary>
	public virtual bool ClearOnEscape => true;

	public virtual bool ClearOnRightClick => false;

	public virtual bool DisableMiniviewClickToFocus => false;

	public virtual bool DisablePanUsingKeys => false;

	public virtual bool DisablePanUsingMouse => false;

	public virtual bool DisableRotateUsingKeys => false;

	public virtual bool DisableCameraZoom => false;

	public virtual bool DisableSplitShipSelection => false;

	public virtual bool DisableSelectionOverlays => false;

	public virtual bool DisableMinimapClicking => false;

	public virtual bool AllowShipSelectionHotkeys => false;

	public virtual bool AllowPartSelectionHotkeys => false;

	public virtual bool AllowStandardMiniviewInteraction => false;

	public virtual IndicatorInteractionsMode AllowIndicatorInteractions => IndicatorInteractionsMode.None;

	public virtual bool IsTempDisabled => false;

	protected BaseSelectionState(GameRoot game)
	{
		// The property getters read Game without checking it, which is why a null game is rejected
		// here.
		Game = game ?? throw new ArgumentNullException("game");
	}

	public virtual void OnSelected()
	{
	}

	public virtual void OnDeselected()
	{
	}

	public virtual bool TryReset()
	{
		return false;
	}

	public virtual void DrawUnderlay()
	{
	}

	public virtual void DrawOverlay()
	{
	}

	public virtual void DrawGuiOverlay()
	{
	}

	public virtual void DrawMiniviewOverlay()
	{
	}

	public virtual void DrawMapUnderlay(float scale)
	{
	}

	public virtual void DrawMapOverlay(float scale)
	{
	}

	void ISelectionState.Input()
	{
		// The explicit interface method sends each frame to exactly one of Input or NoInput, so an
		// override of Input runs only while world mouse input is enabled.
		if (Inputs.WorldMouseInputEnabled)
		{
			Input();
		}
		else
		{
			NoInput();
		}
	}

	public virtual void Input()
	{
	}

	public virtual void NoInput()
	{
	}

	public virtual void InputMiniview()
	{
	}

	public static void DrawRect(Rect rect, Color borderColor, Color fillColor)
	{
		// The fill is drawn first so the four border segments end up on top of it.
		App.Graphics.SetToMaterial();
		App.Graphics.Draw(new Quad(rect, fillColor));
		App.Graphics.Draw(new Seg(rect.LeftEdge, borderColor));
		App.Graphics.Draw(new Seg(rect.TopEdge, borderColor));
		App.Graphics.Draw(new Seg(rect.RightEdge, borderColor));
		App.Graphics.Draw(new Seg(rect.BottomEdge, borderColor));
	}

	public static void DrawXRect(Rect rect, Color borderColor, Color fillColor)
	{
		App.Graphics.SetToMaterial();
		App.Graphics.Draw(new Quad(rect, fillColor));
		App.Graphics.Draw(new Seg(rect.LeftEdge, borderColor));
		App.Graphics.Draw(new Seg(rect.TopEdge, borderColor));
		App.Graphics.Draw(new Seg(rect.RightEdge, borderColor));
		App.Graphics.Draw(new Seg(rect.BottomEdge, borderColor));
		// Besides the box, this overload draws both diagonals, corner to corner, to form an X.
		App.Graphics.Draw(new Seg(new Segment(rect.TopLeftCorner, rect.BottomRightCorner), borderColor));
		App.Graphics.Draw(new Seg(new Segment(rect.TopRightCorner, rect.BottomLeftCorner), borderColor));
	}

	public static void DrawText(Vector2 screenLoc, string text, HAlignment hAlignment = HAlignment.Left, VAlignment vAlignment = VAlignment.Top, bool background = true)
	{
		// An empty string draws nothing, not even the background; text must not be null, since its
		// Length is read.
		if (text.Length == 0)
		{
			return;
		}
		s_textRenderer.Text = text;
		// The rect has zero size, so the position acts as an anchor and the alignment decides
		// which way the text grows from it.
		s_textRenderer.Rect = new IntRect((IntVector2)screenLoc, IntVector2.Zero);
		s_textRenderer.FontScale = GuiRoot.GlobalUIScale;
		s_textRenderer.HAlignment = hAlignment;
		s_textRenderer.VAlignment = vAlignment;
		if (background)
		{
			using (App.Graphics.PushTransform(Matrix.ProjectionOrthographic(App.Graphics, 1f)))
			{
				App.Graphics.SetToMaterial();
				// The backing box is the text's bounding rect grown by 4 on each side and filled
				// half-transparent black, drawn under the orthographic transform before the text.
				Rect rect = s_textRenderer.BoundingRect.Inflate(4f);
				App.Graphics.Draw(new Quad(rect, new Color(0f, 0f, 0f, 0.5f)));
			}
		}
		s_textRenderer.Draw();
	}

	protected static IntVector2 GetPartLoc(Vector2 shipPoint, IntVector2 partSize)
	{
		Vector2 vector = shipPoint;
		// Shifts the point back by half the part's size minus half a cell before converting it to
		// a cell. For example, point (10, 5) with size (3, 2) becomes (9, 4.5).
		vector.X += -(float)partSize.X / 2f + 0.5f;
		vector.Y += -(float)partSize.Y / 2f + 0.5f;
		return Ship.GetCellFromShipLoc(vector);
	}

	protected static DoorLocation? GetClosestValidBlueprintDoorLoc(Ship ship, Vector2 shipPoint, params DoorLocation[] doors)
	{
		DoorLocation? result = null;
		// 0.09 is 0.3 squared, so only door centres closer than 0.3 to the point qualify; because
		// the comparison is strict, the earlier door wins a tie.
		float closestDistanceSquared = 0.09f;
		for (int i = 0; i < doors.Length; i++)
		{
			DoorLocation doorLoc = doors[i];
			BlueprintPart partAtCell = ship.BlueprintParts[doorLoc.Cell];
			BlueprintPart partAtOppositeCell = ship.BlueprintParts[doorLoc.OppositeCell];
			if (partAtCell == null && partAtOppositeCell == null)
			{
				// Skip when no part is on either side of the door.
				continue;
			}
			if (partAtCell == partAtOppositeCell)
			{
				// Skip when one part covers both cells, which puts the door inside that part.
				continue;
			}
			// Skip when neither side is walled and both sides share the same external state; an
			// empty cell counts as external. For example, an empty cell next to an unwalled
			// external part is skipped, but an empty cell next to an unwalled internal part is
			// kept.
			if ((partAtCell == null || !partAtCell.Rules.IsWalled) && (partAtOppositeCell == null || !partAtOppositeCell.Rules.IsWalled) && (partAtCell?.Rules.IsExternal ?? true) == (partAtOppositeCell?.Rules.IsExternal ?? true))
			{
				continue;
			}
			float distanceSquared = shipPoint.DistanceSquaredTo(doorLoc.Center);
			if (distanceSquared < closestDistanceSquared)
			{
				result = doorLoc;
				closestDistanceSquared = distanceSquared;
			}
		}
		return result;
	}

	protected void CreateFloatingCostText(ShipCost cost, Vector2 pos)
	{
		using TempStringBuilder tempStringBuilder = TempStringBuilder.Alloc(out StringBuilder builder);
		// A credit line is added only when the amount is non-zero, and one line follows for each
		// resource entry.
		if (cost.Credits != 0)
		{
			builder.AppendLine(cost.Credits.ToXmlCostString());
		}
		foreach (var (resourceType, amount) in cost.Resources)
		{
			ResourceRules resourceRules = resourceType.GetResourceRules();
			builder.AppendLine(resourceRules.GetXmlResourceCostString(amount));
		}
		if (builder.Length > 0)
		{
			// Trim drops the newline that AppendLine leaves at the end; if the builder is empty,
			// no floating text is created.
			string text = builder.ToString().Trim();
			Game.Gui.CreateFloatingText(text, pos, Color.White, xmlFormatting: true);
		}
	}

	protected void DrawCostTextUnderCursor(ShipCost cost, Ship ship, bool showInsufficientCredits = true, bool showInsufficientResources = true, string extraText = null)
	{
		string text = cost.GetXmlCostText(ship, showInsufficientCredits, showInsufficientResources);
		if (!string.IsNullOrEmpty(extraText))
		{
			// The extra text goes on its own line, or stands alone when the cost text is empty.
			text = ((text.Length <= 0) ? extraText : (text + "\n" + extraText));
		}
		DrawTextUnderCursor(text, true);
		// The money label shows the credits the cost would take (or give back) for the same frame.
		Game.Gui.PlayerMoneyLabel.AddOneFrameAnticipated(-cost.Credits);
	}

	protected ShipCost GetCost(Ship ship, IEnumerable<PartInfo> parts, IEnumerable<DoorInfo> doors, bool returnFinalCost = true)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		ShipCost shipCost = ShipCost.Alloc();
		ConstructionMode constructionMode = Sim.Mode.GetConstructionMode(ship);
		// Unknown modes throw. In InstantCredits mode the rules' Cost values are summed; the two
		// resource modes add up each resource amount; InstantFree leaves the cost empty.
		switch (constructionMode)
		{
		case ConstructionMode.InstantCredits:
			if (parts != null)
			{
				foreach (PartInfo part in parts)
				{
					shipCost.Credits += part.Rules.Cost;
				}
			}
			if (doors != null)
			{
				foreach (DoorInfo door in doors)
				{
					shipCost.Credits += door.Rules.Cost;
				}
			}
			break;
		default:
			throw new ArgumentOutOfRangeException();
		case ConstructionMode.InstantResources:
		case ConstructionMode.CrewResources:
			if (parts != null)
			{
				foreach (PartInfo part in parts)
				{
					foreach (var (resourceType, amount) in part.Rules.Resources)
					{
						shipCost.Resources.AddCount(resourceType, amount);
					}
				}
			}
			if (doors != null)
			{
				foreach (DoorInfo door in doors)
				{
					foreach (var (resourceType, amount) in door.Rules.Resources)
					{
						shipCost.Resources.AddCount(resourceType, amount);
					}
				}
			}
			break;
		case ConstructionMode.InstantFree:
			break;
		}
		// When a final cost is requested, the raw cost is disposed and the final one replaces it;
		// the caller then owns whichever ShipCost comes back.
		if (returnFinalCost)
		{
			ShipCost finalCost = GetFinalCost(ship, shipCost, constructionMode);
			shipCost.Dispose();
			shipCost = finalCost;
		}
		return shipCost;
	}

	protected ShipCost GetCost(Ship ship, PartRules part, int count, bool returnFinalCost = true)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		if (part == null)
		{
			throw new ArgumentNullException("part");
		}
		ShipCost shipCost = ShipCost.Alloc();
		ConstructionMode constructionMode = Sim.Mode.GetConstructionMode(ship);
		switch (constructionMode)
		{
		case ConstructionMode.InstantCredits:
			// Each unit costs the same, so the total is the unit price times count; for example,
			// Cost 50 with count 3 gives 150 credits.
			shipCost.Credits = part.Cost * count;
			break;
		default:
			throw new ArgumentOutOfRangeException();
		case ConstructionMode.InstantResources:
		case ConstructionMode.CrewResources:
			foreach (var (resourceType, amount) in part.Resources)
			{
				// Each resource amount is scaled by count; for example, 4 of a resource with count
				// 3 adds 12.
				shipCost.Resources.AddCount(resourceType, amount * count);
			}
			break;
		case ConstructionMode.InstantFree:
			break;
		}
		if (returnFinalCost)
		{
			ShipCost finalCost = GetFinalCost(ship, shipCost, constructionMode);
			shipCost.Dispose();
			shipCost = finalCost;
		}
		return shipCost;
	}

	protected ShipCost GetCost(Ship ship, DoorRules door, int count, bool returnFinalCost = true)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		if (door == null)
		{
			throw new ArgumentNullException("door");
		}
		ShipCost shipCost = ShipCost.Alloc();
		ConstructionMode constructionMode = Sim.Mode.GetConstructionMode(ship);
		switch (constructionMode)
		{
		case ConstructionMode.InstantCredits:
			shipCost.Credits = door.Cost * count;
			break;
		default:
			throw new ArgumentOutOfRangeException();
		case ConstructionMode.InstantResources:
		case ConstructionMode.CrewResources:
			foreach (var (resourceType, amount) in door.Resources)
			{
				shipCost.Resources.AddCount(resourceType, amount * count);
			}
			break;
		case ConstructionMode.InstantFree:
			break;
		}
		if (returnFinalCost)
		{
			ShipCost finalCost = GetFinalCost(ship, shipCost, constructionMode);
			shipCost.Dispose();
			shipCost = finalCost;
		}
		return shipCost;
	}

	private ShipCost GetFinalCost(Ship ship, ShipCost cost, ConstructionMode conMode)
	{
		using TempDictionary<ID<ResourceRules>, int> usable = TempDictionary<ID<ResourceRules>, int>.Alloc();
		// Only in CrewResources mode is true passed for the flag here. All three lookups use
		// displayed multiplayer values, so the final cost agrees with what the player sees.
		ship.Resources.GetUsableConstructionResources(usable, conMode == ConstructionMode.CrewResources, MPValueType.Displayed);
		using TempDictionary<ID<ResourceRules>, TempList<(int, int)>> buyable = TempDictionary<ID<ResourceRules>, TempList<(int, int)>>.Alloc();
		ship.Resources.GetBuyableConstructionResources(buyable, MPValueType.Displayed);
		using TempDictionary<ID<ResourceRules>, TempList<(int, int)>> refundable = TempDictionary<ID<ResourceRules>, TempList<(int, int)>>.Alloc();
		ship.Resources.GetRefundableConstructionResources(refundable, MPValueType.Displayed);
		ShipCost finalCost = ShipCost.GetItemFinalCost(Sim, cost, usable, buyable, refundable, null, false);
		// The TempList values are disposed one by one after GetItemFinalCost has read them; the
		// dictionaries themselves are released when their using scopes end.
		foreach (TempList<(int, int)> value in ((Dictionary<ID<ResourceRules>, TempList<(int, int)>>)buyable).Values)
		{
			value.Dispose();
		}
		foreach (TempList<(int, int)> value in ((Dictionary<ID<ResourceRules>, TempList<(int, int)>>)refundable).Values)
		{
			value.Dispose();
		}
		return finalCost;
	}

	protected async void FlashProhibitingDoor(CommonBaseDoor door)
	{
		// Add fails for a door already in the set, so a repeated request while that door is
		// flashing does nothing; the door is removed once the flash sequence completes.
		if (s_flashingDoors.Add(door))
		{
			await BlueprintRenderer.FlashInvalidDoor(door, Game.Rules.GameGui.Build.ErrorFlashCount, Game.Rules.GameGui.Build.ErrorFlashInterval);
			s_flashingDoors.Remove(door);
		}
	}

	protected void PlayErrorSound()
	{
		Game.Gui.PlayErrorSound();
	}

	protected static bool TryGetInvalidReasonText(InvalidReasons reasons, [MaybeNullWhen(false)] out string text)
	{
		// Only one reason is reported, chosen in a fixed priority order. For example, ExistingPart
		// together with Blocked yields the ExistingPart text.
		if (reasons == InvalidReasons.None)
		{
			text = null;
			return false;
		}
		if (reasons.HasFlag(InvalidReasons.ExistingPart))
		{
			// The lookup key is the prefix followed by the enum member's name.
			text = Strings.GetText("BuildBox/InvalidReasons/" + InvalidReasons.ExistingPart);
		}
		else if (reasons.HasFlag(InvalidReasons.MaxBordersExceeded))
		{
			text = Strings.GetText("BuildBox/InvalidReasons/" + InvalidReasons.MaxBordersExceeded);
		}
		else if (reasons.HasFlag(InvalidReasons.ProhibitedZones))
		{
			text = Strings.GetText("BuildBox/InvalidReasons/" + InvalidReasons.ProhibitedZones);
		}
		else if (reasons.HasFlag(InvalidReasons.NotContiguous))
		{
			text = Strings.GetText("BuildBox/InvalidReasons/" + InvalidReasons.NotContiguous);
		}
		else if (reasons.HasFlag(InvalidReasons.CategorySlotsExceeded))
		{
			text = Strings.GetText("BuildBox/InvalidReasons/" + InvalidReasons.CategorySlotsExceeded);
		}
		else if (reasons.HasFlag(InvalidReasons.Blocked))
		{
			text = Strings.GetText("BuildBox/InvalidReasons/" + InvalidReasons.Blocked);
		}
		else if (reasons.HasFlag(InvalidReasons.NotAllowed))
		{
			text = Strings.GetText("BuildBox/InvalidReasons/" + InvalidReasons.NotAllowed);
		}
		else
		{
			// Reached when only flags missing from this list are set; the result then matches the
			// None case.
			text = null;
			return false;
		}
		return true;
	}
}
