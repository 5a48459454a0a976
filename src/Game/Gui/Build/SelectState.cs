using System.Collections.Generic;
using System.Linq;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;

using Color = Halfling.Graphics.Color;

namespace Garvetix.Game.Gui.Build;

/// <summary>
/// Build tool that selects parts of the ship: a click selects the part under the cursor (with the
/// contiguous selection key held, and the touching parts of its kind), a drag the parts in its
/// rectangle; while mirroring, their mirrored parts come with them. The delete key removes the
/// selected parts, the delete doors key their doors; copy and cut offer the paste tool the
/// selected parts and the doors between them, and cut removes them.
/// </summary>
internal class SelectState : BaseBuildState
{
	private readonly BuildToolbox _toolbox;
	private readonly HashSet<BlueprintPart> _selected = new HashSet<BlueprintPart>();
	private IntVector2? _dragStart;

	public SelectState(BuildToolbox toolbox) : base(toolbox.Game, toolbox)
	{
		_toolbox = toolbox;
	}

	public override bool TryReset()
	{
		if (_selected.Count == 0)
			return false;
		_selected.Clear();
		return true;
	}

	public override void OnDeselected()
	{
		_selected.Clear();
		_dragStart = null;
	}

	public override void NoInput()
	{
		_dragStart = null;
	}

	public void SelectAll(Ship ship)
	{
		_selected.Clear();
		_selected.UnionWith(ship.BlueprintParts);
	}

	protected override void InputImpl()
	{
		Ship ship = BuildModeProvider.Ship!;
		// Parts no longer on the ship leave the selection.
		_selected.RemoveWhere(bp => !ship.BlueprintParts.HasPart(bp));
		IntVector2 cell = Ship.GetCellFromShipLoc(ship.TransformPointFromWorld(Sim.WorldMouseLoc));
		if (Inputs.Game.UseTool.WasPressed)
			_dragStart = cell;
		else if (_dragStart is IntVector2 start && !Inputs.Game.UseTool)
		{
			_dragStart = null;
			Select(ship, start, cell);
		}
		if (_selected.Count == 0)
			return;
		IntRect bounds = _selected.Select(bp => bp.Rect).Aggregate((a, b) => IntRect.BoundRects(a, b));
		Vector2 worldLoc = ship.TransformPointToWorld(((Rect)bounds).Center);
		if (Inputs.Design.Delete.WasPressed)
			Remove(ship, _selected.ToList(), null, worldLoc);
		else if (Inputs.Design.DeleteDoors.WasPressed)
			Remove(ship, null, _selected.SelectMany(bp => bp.GetBlueprintDoors()).Distinct().ToList(), worldLoc);
		else if (Inputs.Design.CopySelected.WasPressed || Inputs.Design.CutSelected.WasPressed)
		{
			IntVector2 center = bounds.IntCenter;
			bool IsSelectedOrEmpty(IntVector2 c) => ship.BlueprintParts[c] is not BlueprintPart bp || _selected.Contains(bp);
			_toolbox.SetPasteDesign(_selected.Select(bp => new PartInfo(bp.Rules, bp.Location - center, bp.Rotation, bp.FlipX)).ToList(),
				_selected.SelectMany(bp => bp.GetBlueprintDoors()).Distinct()
					.Where(bd => IsSelectedOrEmpty(bd.Location.Cell) && IsSelectedOrEmpty(bd.Location.OppositeCell))
					.Select(bd => new DoorInfo(bd.Rules, bd.Location with { Cell = bd.Location.Cell - center })).ToList());
			if (Inputs.Design.CutSelected.WasPressed)
				Remove(ship, _selected.ToList(), null, worldLoc);
		}
	}

	private void Select(Ship ship, IntVector2 from, IntVector2 to)
	{
		_selected.Clear();
		BlueprintPart? clicked = ship.BlueprintParts[from];
		if (from == to && clicked != null && Inputs.Design.ContiguousSelectionMode)
		{
			_selected.Add(clicked);
			_selected.UnionWith(ship.BlueprintParts.GetContiguousPartsMatchingSelection(clicked, true, false));
		}
		else
		{
			foreach (IntVector2 cell in GetDragRect(from, to))
			{
				if (ship.BlueprintParts[cell] is BlueprintPart bp)
					_selected.Add(bp);
			}
		}
		foreach (BlueprintPart bp in _selected.ToList())
			_selected.UnionWith(ship.BlueprintParts.GetMirroredParts(bp, MirrorClass.Build));
	}

	private static IntRect GetDragRect(IntVector2 from, IntVector2 to)
		=> IntRect.BoundRects(new IntRect(from, new IntVector2(1, 1)), new IntRect(to, new IntVector2(1, 1)));

	protected override void DrawOverlayImpl()
	{
		Ship ship = BuildModeProvider.Ship!;
		Color color = Settings.GetCurrentPlayerColor();
		Color fill = new Color(color.R, color.G, color.B, color.A * 0.25f);
		using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
		{
			foreach (BlueprintPart bp in _selected)
				DrawRect((Rect)bp.Rect, color, fill);
			if (_dragStart is IntVector2 start)
				DrawRect((Rect)GetDragRect(start, Ship.GetCellFromShipLoc(ship.TransformPointFromWorld(Sim.WorldMouseLoc))), color, Color.Zero);
		}
	}
}
