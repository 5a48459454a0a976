/*
 * Previews and places parts and doors on a ship's blueprint while a build tool is active. Each
 * frame DrawOverlayImpl calls Refresh for the ship and the pending update in _sui, then draws
 * ghosts, removals, auto doors, crew paths, buffs and cost or error text under the cursor.
 * InputImpl calls Refresh on clicks and, when the result is valid, applies _sui through
 * TryApplyUpdate. The mirror helpers copy held parts and doors across the ship's build
 * centrelines, sharing one set of used tiles. Pooled collections live across frames until
 * OnDeselected releases them, and subclasses supply UpdateAddedParts and the virtual policy hooks.
 */
using Garvetix.Data;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Blueprints.Buffs;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Buffs;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Color = Halfling.Graphics.Color;
using static Garvetix.Game.SelectionStates.BaseSelectionState;


namespace Garvetix.Game.Gui.Build;
internal abstract partial class BaseAddPartsState : BaseBuildState
{
	/// <summary>
	/// Same shape as the unmirrored input MirrorParts takes: held parts paired with their metadata,
	/// possibly null.
	/// </summary>
	private TempHashSet<(PartInfo, PartMetadata)> _unmirroredParts;
	private TempHashSet<DoorInfo> _unmirroredDoors;
	/// <summary>
	/// Held parts drawn as the cursor ghost; their metadata feeds GetToggleMode and
	/// GetPartMetadata, and null metadata means rule defaults.
	/// </summary>
	private TempDictionary<PartInfo, PartMetadata> _parts;
	private TempHashSet<DoorInfo> _doors;
	/// <summary>
	/// Pending ship update: its add and remove lists are drawn, and it is passed to TryApplyUpdate
	/// and GetCost; OnDeselected releases it.
	/// </summary>
	private ShipUpdateInfo _sui;
	/// <summary>
	/// Cell-to-part lookup for parts being added; GetCurrentPartAtCell uses it when the ship has no
	/// part at a cell or that part is being removed.
	/// </summary>
	private TempDictionary<IntVector2, PartInfo> _suiPartsByCell;

	/// <summary>
	/// Placement rectangles: the centre of the first entry is the world point passed to
	/// TryApplyUpdate, MirrorParts appends one entry per mirror axis, and all of them are tested
	/// against _partsAddedThisClick.
	/// </summary>
	private TempList<IntRect> _bounds;
	private List<(BlueprintPart /* Part */, BuffType /* Buff */, float /* Strength */)> _buffReceivers;
	private List<(PartInfo /* Part */, BasePartBuffProviderRules /* Rules */)> _buffProviders;
	private List<BlueprintPartBuffProvider> _receivedBuffProviders;
	private List<(BuffType /* Buff */, IntRect /* Area */, float /* Strength */)> _receivedBuffIcons;
	private Dictionary<PartInfo, List<(List<IntVector2> /* Path */, CappedLine /* Line */)>> _crewPaths;
	private StringBuilder _extraCursorText;
	private bool _valid;
	private InvalidReasons _invalidReasons;
	private bool _forceRefresh;
	private MirrorAxis _prevMirror;
	private bool _prevNoAutoDoors;
	/// <summary>
	/// Rectangles already placed during the current press; cleared once the tool input is no longer
	/// held.
	/// </summary>
	private TempHashSet<IntRect> _partsAddedThisClick;
	private TempList<PendingFtlDrive> _pendingFtlDrives;
	/// <summary>
	/// Keeps a press alive across frames, so holding or releasing the tool only acts after a press
	/// this state saw.
	/// </summary>
	protected bool _isPressed;

	public override List<PendingFtlDrive> PendingFtlDrives => _pendingFtlDrives;

	protected BaseAddPartsState(GameRoot game, IBuildModeProvider buildModeProvider)
		: base(game, buildModeProvider)
	{
	}

	/// <summary>
	/// Makes the next Refresh rebuild the preview instead of reusing stale state from an earlier
	/// selection.
	/// </summary>
	public override void OnSelected()
	{
		_forceRefresh = true;
	}

	/// <summary>
	/// Returns every pooled collection and nulls the fields so the next selection starts empty;
	/// sealed so subclasses cannot skip the cleanup.
	/// </summary>
	public sealed override void OnDeselected()
	{
		_unmirroredParts?.Dispose();
		_unmirroredParts = null;
		_unmirroredDoors?.Dispose();
		_unmirroredDoors = null;
		_parts?.Dispose();
		_parts = null;
		_doors?.Dispose();
		_doors = null;
		_sui?.Release();
		_sui = null;
		_suiPartsByCell?.Dispose();
		_suiPartsByCell = null;
		_bounds?.Dispose();
		_bounds = null;
		_partsAddedThisClick?.Dispose();
		_partsAddedThisClick = null;
		_pendingFtlDrives?.Dispose();
		_pendingFtlDrives = null;
		_isPressed = false;
	}

	protected override void DrawOverlayImpl()
	{
		// Skips the overlay when the GUI consumed input, except while the mouse is over the
		// toolbox context buttons.
		if(Game.Gui.Reacted && !Game.Gui.ShipGui.BuildToolbox.IsMouseOverContextButtons)
			return;
		if(!Refresh(out var ship, false, out var extraCursorText))
			return;
		// Everything below draws in ship-local cell coordinates.
		using(App.Graphics.PushTransformMultiply(ship.WorldTransform)) {
			// Draw prohibited zones around added parts
			foreach(var pi in _parts.Keys)
				DrawProhibitedZones(pi.Rules, pi.Location, pi.Rotation, pi.FlipX);
			// Draw buff provider areas
			if(_buffProviders != null && ShowBuffs()) {
				foreach(var (provider, rules) in _buffProviders) {
					DrawBuffProviderArea(provider, rules);
				}
			}

			// First, draw the blueprints being added
			foreach(PartInfo pi in _sui.BlueprintPartsToAdd) {
				// Held parts are skipped here because the held-parts pass below draws them.
				if(_parts.ContainsKey(pi))
					continue;
				// Rotation counts quarter turns and 1.5707964 is π/2, so rotation 3 gives about
				// 4.712 radians (270°).
				float angle = pi.Rotation * 1.5707964f;
				// The callbacks let the blueprint look at neighbours as they will be after the
				// update, and at the held part's toggle settings.
				pi.Rules.DrawBlueprint(pi.Location, angle, pi.Rotation, pi.FlipX, _valid, true,
					getPartAt: (cell, rectType) => GetCurrentPartAtCell(ship, cell, rectType),
					getToggleMode: toggleID => GetToggleMode(ship, pi, toggleID));
			}
			// Then, the parts and doors that will be removed
			if(Settings.ShowAutoRemovedParts) {
				foreach(var pi in _sui.BlueprintPartsToRemove) {
					IntRect r = pi.Rect;
					DrawRemovePartXRect(r);
				}
				foreach(var di in _sui.BlueprintDoorsToRemove) {
					Vector2 center = di.Location.Center;
					Vector2 size = di.Rules.GetDoorSize(di.Location.Orientation);
					Rect r = Rect.CenteredOn(center, size);
					DrawRemovePartXRect(r);
				}
			}
			// Then, the parts we're currently holding
			foreach(PartInfo pi in _parts.Keys) {
				float angle = pi.Rotation * 1.5707964f;
				pi.Rules.DrawBlueprint(pi.Location, angle, pi.Rotation, pi.FlipX, _valid, true,
					getPartAt: (cell, rectType) => GetCurrentPartAtCell(ship, cell, rectType),
					getToggleMode: toggleID => GetToggleMode(ship, pi, toggleID));
			}
			// Then, the doors we're currently holding
			foreach(var di in _doors)
				di.Rules.DrawBlueprint(di.Location.Center, 0, di.Location.Orientation, Color.White, _valid);
			// Finally, the doors that will be added
			if(_valid) {
				// Only drawn when valid; held doors are skipped because the pass above already
				// drew them.
				foreach(var di in _sui.BlueprintDoorsToAdd) {
					if(!_doors.Contains(di))
						di.Rules.DrawBlueprint(di.Location.Center, 0, di.Location.Orientation, Color.White, true);
				}
			}

			// Draw automatically added doors
			if(ship.Rules.DefaultDoor != null && !SuppressExpensiveAlgorithms()) {
				// Attempt to find new doors that will be added - this allows us to render a little ghost door.
				using var doorsToDraw = TempHashSet<DoorLocation>.Alloc();
				// Only walled parts get automatic door ghosts. Two lookups run per part with
				// opposite flags: the first draws in AutoDoorValidColor, the second in
				// AutoDoorInvalidColor, and both use AutoDoorInvalidCursorColor when invalid.
				// doorsToDraw drops repeats across parts and passes, so a location found by the
				// first lookup keeps its colour.
				foreach(var pi in _parts.Keys) {
					if(!pi.Rules.IsWalled)
						continue;
					// Locations already in BlueprintDoorsToAdd are filtered out because they are
					// drawn above.
					foreach(var dl in _sui.GetHypotheticalBlueprintDoorLocations(pi.Rules, pi.Location, pi.Rotation, pi.FlipX, true, false, !IsEditingBlueprints).Where(dl =>
						_sui.BlueprintDoorsToAdd.All(di => di.Location != dl))) {
						if(!doorsToDraw.Contains(dl)) {
							doorsToDraw.Add(dl);
							Color cursorColor = _valid ? Rules.AutoDoorValidColor : Rules.AutoDoorInvalidCursorColor;
							ship.Rules.DefaultDoor.DrawBlueprint(dl.Center, 0, dl.Orientation, cursorColor, true);
						}
					}
					foreach(var dl in _sui.GetHypotheticalBlueprintDoorLocations(pi.Rules, pi.Location, pi.Rotation, pi.FlipX, false, false, !IsEditingBlueprints).Where(dl =>
						_sui.BlueprintDoorsToAdd.All(di => di.Location != dl))) {
						if(!doorsToDraw.Contains(dl)) {
							doorsToDraw.Add(dl);
							Color cursorColor = _valid ? Rules.AutoDoorInvalidColor : Rules.AutoDoorInvalidCursorColor;
							ship.Rules.DefaultDoor.DrawBlueprint(dl.Center, 0, dl.Orientation, cursorColor, true);
						}
					}
				}
			}

			// Draw crew paths
			if(_valid && ShowCrewPaths() && _crewPaths != null) {
				foreach(var pathsWithPart in _crewPaths.Values)
					DrawCrewPaths(pathsWithPart);
			}

			// Draw buff icons
			if(_valid && ShowBuffs()) {
				if(_buffReceivers != null) {
					foreach(var (part, buff, strength) in _buffReceivers) {
						DrawBuffIcon(ship, buff, part.PhysicalRect, strength);
					}
				}
				if(_receivedBuffProviders != null) {
					foreach(var bpbp in _receivedBuffProviders) {
						IntRect r = bpbp.Part.PhysicalRect;
						DrawRect(r, bpbp.Rules.BuffType.RectBorderColor, bpbp.Rules.BuffType.RectFillColor);
					}
				}
				if(_receivedBuffIcons != null) {
					foreach(var (buff, area, strength) in _receivedBuffIcons)
						DrawBuffIcon(ship, buff, area, strength);
				}
			}

			// Draw cost
			if(_valid) {
				using(var returnedCost = GetCost(_sui, true)) {
					DrawCostTextUnderCursor(_sui, extraCursorText);
				}
			}
			// Draw invalid reason
			else if(TryGetInvalidReasonText(_invalidReasons, out string invalidReasonText)) {
				if(!string.IsNullOrEmpty(extraCursorText))
					invalidReasonText += "\n" + extraCursorText;
				DrawTextUnderCursor(invalidReasonText, error: true);
			}
			// Show "raw" cost
			else {
				// Cost is built from the held parts and doors alone, not from _sui.
				using var unrefundedCost = GetCost(ship, _parts.Keys, _doors, true);
				DrawCostTextUnderCursor(unrefundedCost, ship, extraCursorText);
			}
		}
	}

	/// <summary>
	/// Held parts read the toggle from their own metadata, falling back to the rule default for
	/// that toggle; other parts defer to the base class lookup.
	/// </summary>
	private int GetToggleMode(Ship ship, PartInfo part, ID<PartToggleGuiRules> id)
	{
		if(_parts.TryGetValue(part, out var meta)){
			if(meta?.UIToggles != null && meta.UIToggles.TryGetValue(id, out int toggleMode))
				return toggleMode;
			return part.Rules.UIToggleComponentsByID[id].Default;
		}
		return BaseBuildState.GetToggleMode(ship, part, id);
	}

	protected override void InputImpl()
	{
		// Reading UseTool as a bool means the tool is held, so releasing it ends the current
		// click's record.
		if(_partsAddedThisClick != null && _partsAddedThisClick.Count > 0 && !Inputs.Game.UseTool)
			_partsAddedThisClick.Clear();
		bool execOnRelease = ExecuteOnRelease();
		// Enters on a fresh press, on each held frame after one, or on the release frame when
		// execute-on-release is on.
		if(Inputs.Game.UseTool.WasPressed || _isPressed && (Inputs.Game.UseTool || (execOnRelease && Inputs.Game.UseTool.WasReleased))) {
			if(!Refresh(out var ship, true, out string extraCursorText))
				return;
			// In release mode, action happens only on the release frame; in press-only mode, only
			// on the press frame; otherwise on every held frame.
			if(!execOnRelease || Inputs.Game.UseTool.WasReleased) {
				if(!ExecuteOnPressOnly() || Inputs.Game.UseTool.WasPressed) {
					_partsAddedThisClick ??= TempHashSet<IntRect>.Alloc();
					// Places only when valid and, if same-click overwrite is prevented, no current
					// bound overlaps a rectangle placed earlier in this click. Dragging a 2x2 part
					// one cell sideways overlaps the last placement, so nothing is placed until
					// the cursor moves clear.
					if(_valid && (!PreventSameClickOverwrite() || !_partsAddedThisClick.Any(r => _bounds.Any(ir => r.IntersectsWith(ir))))) {
						if(TryApplyUpdate(_sui, ship.TransformPointToWorld(((Rect)_bounds[0]).Center), GetPartMetadata())) {
							// Recording every bound, mirrored ones included, keeps mirrored copies
							// from being stamped over during the same drag.
							_partsAddedThisClick?.AddRange(_bounds);
							_forceRefresh = true;
						}
					}
					else if(_partsAddedThisClick.Count == 0) {
						PlayErrorSound();
						foreach(var pi in _parts.Keys)
							FlashProhibitingParts(ship, pi);
					}
				}
			}
			// Stays pressed only while held, so the release frame clears it after acting.
			_isPressed = Inputs.Game.UseTool;
		}
		else
			_isPressed = false;
	}
	/// <summary>
	/// Builds a PartSaveData-keyed map only for held parts that carry metadata; returns null when
	/// none do, so no dictionary is allocated.
	/// </summary>
	Dictionary<PartSaveData, PartMetadata>? GetPartMetadata()
	{
		Dictionary<PartSaveData, PartMetadata>? partMetadata = null;
		foreach((PartInfo pi, PartMetadata? meta) in _parts) {
			if(meta != null) {
				partMetadata ??= new();
				PartSaveData psd = new PartSaveData(pi);
				partMetadata.Add(psd, meta);
			}
		}
		return partMetadata;
	}

	/// <summary>
	/// Three passes: parts whose prohibition covers this part's physical cells in a category it is
	/// prohibited by; existing parts inside cells this part prohibits whose rules list that
	/// category; and parts occupying its normal rect. In the last pass, with overwrite allowed,
	/// physically overlapping parts are skipped, and the flag is true only when the physical rects
	/// do not meet.
	/// </summary>
	void FlashProhibitingParts(Ship ship, PartInfo pi)
	{
		IntRect r = pi.PhysicalRect;
		// Flash parts that are in the way
		foreach(var cat in pi.Rules.ProhibitedBy) {
			foreach(var cell in r) {
				foreach(var part in ship.BlueprintParts.GetPartsCausingProhibition(cat, cell))
					Game.Gui.FlashProhibitingPart(part, true);
			}
		}
		// Flash parts inside the cells this part prohibits
		foreach((ID<ProhibitCategory> cat, IntVector2 cell) in pi.Rules.GetProhibitedCells(pi.Location, pi.Rotation, pi.FlipX)) {
			BlueprintPart? part = ship.BlueprintParts[cell, PartRectType.Physical];
			if(part != null && part.Rules.ProhibitedBy.Contains(cat))
				Game.Gui.FlashProhibitingPart(part, false);
		}
		foreach(IntVector2 cell in pi.Rules.GetRect(pi.Location, pi.Rotation)) {
			BlueprintPart? part = ship.BlueprintParts[cell, PartRectType.Normal];
			if(part != null) {
				if(Settings.BuildAllowOverwrite && part.PhysicalRect.IntersectsWith(r))
					continue;
				Game.Gui.FlashProhibitingPart(part, !part.PhysicalRect.IntersectsWith(r));
			}
		}
	}

	/// <summary>
	/// Starts the shared tile set with every original part's tiles, then applies each set axis in
	/// turn. Each axis mirrors the originals and the copies earlier axes made, so vertical plus
	/// horizontal gives up to four sets. Only the unmirrored bounds are mirrored, though, so that
	/// case adds two bound entries, not three.
	/// </summary>
	void MirrorParts(Ship ship, HashSet<(PartInfo /* PartInfo */, PartMetadata?)> unmirroredParts, HashSet<DoorInfo> unmirroredDoors,
		IntRect unmirroredBounds, Dictionary<PartInfo, PartMetadata?> mirroredParts, HashSet<DoorInfo> mirroredDoors, List<IntRect> bounds, MirrorAxis mirror)
	{
		using var usedTiles = TempHashSet<IntVector2>.Alloc();

		foreach(var (pi, _) in unmirroredParts) {
			MarkTilesUsed(pi, usedTiles);
		}

		if((mirror & MirrorAxis.Vertical) != 0) {
			MirrorPartsX(unmirroredParts, unmirroredDoors, mirroredParts, mirroredDoors, ship, usedTiles);
			IntRect mirroredBounds = MirrorBoundsX(unmirroredBounds, ship);
			bounds.Add(mirroredBounds);
		}
		if((mirror & MirrorAxis.Horizontal) != 0) {
			MirrorPartsY(unmirroredParts, unmirroredDoors, mirroredParts, mirroredDoors, ship, usedTiles);
			IntRect mirroredBounds = MirrorBoundsY(unmirroredBounds, ship);
			bounds.Add(mirroredBounds);
		}
		if((mirror & MirrorAxis.DiagonalNESW) != 0) {
			MirrorPartsNESW(unmirroredParts, unmirroredDoors, mirroredParts, mirroredDoors, ship, usedTiles);
			IntRect mirroredBounds = MirrorBoundsNESW(unmirroredBounds, ship);
			bounds.Add(mirroredBounds);
		}
		if((mirror & MirrorAxis.DiagonalNWSE) != 0) {
			MirrorPartsNWSE(unmirroredParts, unmirroredDoors, mirroredParts, mirroredDoors, ship, usedTiles);
			IntRect mirroredBounds = MirrorBoundsNWSE(unmirroredBounds, ship);
			bounds.Add(mirroredBounds);
		}
	}

	/// <summary>
	/// Reflects the bounds across the ship's X build centreline range; the next three do the same
	/// for Y and the two diagonals.
	/// </summary>
	static IntRect MirrorBoundsX(IntRect unmirroredBounds, Ship ship)
	{
		Range<int> centerlineX = ship.Metadata.GetBuildCenterlineX();
		return Ship.MirrorRectX(unmirroredBounds, centerlineX);
	}
	static IntRect MirrorBoundsY(IntRect unmirroredBounds, Ship ship)
	{
		Range<int> centerlineY = ship.Metadata.GetBuildCenterlineY();
		return Ship.MirrorRectY(unmirroredBounds, centerlineY);
	}
	static IntRect MirrorBoundsNESW(IntRect unmirroredBounds, Ship ship)
	{
		Range<int> centerlineNESW = ship.Metadata.GetBuildCenterlineNESW();
		return Ship.MirrorRectNESW(unmirroredBounds, centerlineNESW);
	}
	static IntRect MirrorBoundsNWSE(IntRect unmirroredBounds, Ship ship)
	{
		Range<int> centerlineNWSE = ship.Metadata.GetBuildCenterlineNWSE();
		return Ship.MirrorRectNWSE(unmirroredBounds, centerlineNWSE);
	}

	/// <summary>
	/// Unless overlaps are allowed, the whole axis is dropped if any mirrored original lands on a
	/// used tile; a part straddling the centreline mirrors onto itself and stops mirroring on this
	/// axis. Even with overlaps allowed, each copy is still added only if its tiles are free.
	/// </summary>
	void MirrorPartsX(HashSet<(PartInfo, PartMetadata?)> unmirroredParts, HashSet<DoorInfo> unmirroredDoors, Dictionary<PartInfo, PartMetadata?> mirroredParts, HashSet<DoorInfo> mirroredDoors,
		Ship ship, HashSet<IntVector2> usedTiles)
	{
		Range<int> centerlineX = ship.Metadata.GetBuildCenterlineX();
		if(!AllowOverlappingMirrors()) {
			foreach(var (pi, _) in unmirroredParts) {
				var mirroredPart = pi.MirrorX(centerlineX);
				if(CheckTilesUsed(mirroredPart, usedTiles))
					return;
			}
		}
		// Snapshots the parts because mirroredParts is added to in the loop, and changing a
		// Dictionary while enumerating it throws.
		using var allParts = TempList<(PartInfo, PartMetadata?)>.Alloc();
		allParts.AddRange(unmirroredParts);
		allParts.AddRange(mirroredParts.Select(kvp => (kvp.Key, kvp.Value)));
		foreach(var (pi, meta) in allParts) {
			PartInfo mirroredPart = pi.MirrorX(centerlineX);
			if(CheckAndMarkTileUsed(mirroredPart, usedTiles)) {
				// Each copy gets its own cloned metadata, flipped to match; null metadata stays
				// null.
				var newMeta = meta?.Clone();
				newMeta?.FlipX(pi, mirroredPart, ship.Rules, centerlineX);
				mirroredParts.Add(mirroredPart, newMeta);
			}
		}
		// Doors are snapshotted for the same reason and mirrored with no tile check; the set drops
		// repeats.
		using var allDoors = TempList<DoorInfo>.Alloc();
		allDoors.AddRange(unmirroredDoors);
		allDoors.AddRange(mirroredDoors);
		foreach(var di in allDoors) {
			mirroredDoors.Add(di.MirrorX(centerlineX));
		}
	}
	/// <summary>
	/// Same steps as MirrorPartsX, reflected across the Y centreline.
	/// </summary>
	void MirrorPartsY(HashSet<(PartInfo, PartMetadata?)> unmirroredParts, HashSet<DoorInfo> unmirroredDoors, Dictionary<PartInfo, PartMetadata?> mirroredParts, HashSet<DoorInfo> mirroredDoors,
		Ship ship, HashSet<IntVector2> usedTiles)
	{
		Range<int> centerlineY = ship.Metadata.GetBuildCenterlineY();
		if(!AllowOverlappingMirrors()) {
			foreach(var (pi, _) in unmirroredParts) {
				var mirroredPart = pi.MirrorY(centerlineY);
				if(CheckTilesUsed(mirroredPart, usedTiles))
					return;
			}
		}
		using var allParts = TempList<(PartInfo, PartMetadata?)>.Alloc();
		allParts.AddRange(unmirroredParts);
		allParts.AddRange(mirroredParts.Select(kvp => (kvp.Key, kvp.Value)));
		foreach(var (pi, meta) in allParts) {
			PartInfo mirroredPart = pi.MirrorY(centerlineY);
			if(CheckAndMarkTileUsed(mirroredPart, usedTiles)) {
				var newMeta = meta?.Clone();
				newMeta?.FlipY(pi, mirroredPart, ship.Rules, centerlineY);
				mirroredParts.Add(mirroredPart, newMeta);
			}
		}
		using var allDoors = TempList<DoorInfo>.Alloc();
		allDoors.AddRange(unmirroredDoors);
		allDoors.AddRange(mirroredDoors);
		foreach(var di in allDoors) {
			mirroredDoors.Add(di.MirrorY(centerlineY));
		}
	}
	/// <summary>
	/// Same steps as MirrorPartsX, reflected across the NE-SW diagonal centreline.
	/// </summary>
	void MirrorPartsNESW(HashSet<(PartInfo, PartMetadata?)> unmirroredParts, HashSet<DoorInfo> unmirroredDoors, Dictionary<PartInfo, PartMetadata?> mirroredParts, HashSet<DoorInfo> mirroredDoors,
		Ship ship, HashSet<IntVector2> usedTiles)
	{
		Range<int> centerlineNESW = ship.Metadata.GetBuildCenterlineNESW();
		if(!AllowOverlappingMirrors()) {
			foreach(var (pi, _) in unmirroredParts) {
				var mirroredPart = pi.MirrorNESW(centerlineNESW);
				if(CheckTilesUsed(mirroredPart, usedTiles))
					return;
			}
		}
		using var allParts = TempList<(PartInfo, PartMetadata?)>.Alloc();
		allParts.AddRange(unmirroredParts);
		allParts.AddRange(mirroredParts.Select(kvp => (kvp.Key, kvp.Value)));
		foreach(var (pi, meta) in allParts) {
			PartInfo mirroredPart = pi.MirrorNESW(centerlineNESW);
			if(CheckAndMarkTileUsed(mirroredPart, usedTiles)) {
				var newMeta = meta?.Clone();
				newMeta?.FlipNESW(pi, mirroredPart, ship.Rules, centerlineNESW);
				mirroredParts.Add(mirroredPart, newMeta);
			}
		}
		using var allDoors = TempList<DoorInfo>.Alloc();
		allDoors.AddRange(unmirroredDoors);
		allDoors.AddRange(mirroredDoors);
		foreach(var di in allDoors) {
			mirroredDoors.Add(di.MirrorNESW(centerlineNESW));
		}
	}
	/// <summary>
	/// Same steps as MirrorPartsX, reflected across the NW-SE diagonal centreline.
	/// </summary>
	void MirrorPartsNWSE(HashSet<(PartInfo, PartMetadata?)> unmirroredParts, HashSet<DoorInfo> unmirroredDoors, Dictionary<PartInfo, PartMetadata?> mirroredParts, HashSet<DoorInfo> mirroredDoors,
		Ship ship, HashSet<IntVector2> usedTiles)
	{
		Range<int> centerlineNWSE = ship.Metadata.GetBuildCenterlineNWSE();
		if(!AllowOverlappingMirrors()) {
			foreach(var (pi, _) in unmirroredParts) {
				var mirroredPart = pi.MirrorNWSE(centerlineNWSE);
				if(CheckTilesUsed(mirroredPart, usedTiles))
					return;
			}
		}
		using var allParts = TempList<(PartInfo, PartMetadata?)>.Alloc();
		allParts.AddRange(unmirroredParts);
		allParts.AddRange(mirroredParts.Select(kvp => (kvp.Key, kvp.Value)));
		foreach(var (pi, meta) in allParts) {
			PartInfo mirroredPart = pi.MirrorNWSE(centerlineNWSE);
			if(CheckAndMarkTileUsed(mirroredPart, usedTiles)) {
				var newMeta = meta?.Clone();
				newMeta?.FlipNWSE(pi, mirroredPart, ship.Rules, centerlineNWSE);
				mirroredParts.Add(mirroredPart, newMeta);
			}
		}
		using var allDoors = TempList<DoorInfo>.Alloc();
		allDoors.AddRange(unmirroredDoors);
		allDoors.AddRange(mirroredDoors);
		foreach(var di in allDoors) {
			mirroredDoors.Add(di.MirrorNWSE(centerlineNWSE));
		}
	}

	/// <summary>
	/// Scans the part's normal Rect, not its physical one, with exclusive Right and Bottom. Left 2,
	/// Right 4, Top 0, Bottom 1 checks (2,0) and (3,0); an empty rect returns false.
	/// </summary>
	static bool CheckTilesUsed(PartInfo part, HashSet<IntVector2> tiles){
		IntRect r = part.Rect;
		for(int row = r.Top; row < r.Bottom; row++) {
			for(int col = r.Left; col < r.Right; col++) {
				if(tiles.Contains(new IntVector2(col, row)))
					return true;
			}
		}
		return false;
	}
	static void MarkTilesUsed(PartInfo part, HashSet<IntVector2> tiles){
		IntRect r = part.Rect;
		for(int row = r.Top; row < r.Bottom; row++) {
			for(int col = r.Left; col < r.Right; col++) {
				tiles.Add(new IntVector2(col, row));
			}
		}
	}
	/// <summary>
	/// All or nothing: tiles are marked only when none were taken.
	/// </summary>
	static bool CheckAndMarkTileUsed(PartInfo part, HashSet<IntVector2> tiles){
		if(CheckTilesUsed(part, tiles))
			return false;
		MarkTilesUsed(part, tiles);
		return true;
	}

	/// <summary>
	/// Returns the ship's part at the cell unless the pending update removes it, else a part being
	/// added whose rect of the requested type contains the cell. The lookup entry is checked
	/// against that rect type again, and an unknown type throws.
	/// </summary>
	PartInfo? GetCurrentPartAtCell(Ship ship, IntVector2 cell, PartRectType rectToCheck)
	{
		if(ship.BlueprintParts[cell, rectToCheck] is BlueprintPart bp) {
			PartInfo current = (PartInfo)bp;
			if(!_sui.BlueprintPartsToRemove.Contains(current))
				return current;
		}
		// If there's no part here or it will be removed, check the parts being added
		if(_suiPartsByCell.TryGetValue(cell, out PartInfo pi)) {
			switch(rectToCheck) {
				case PartRectType.Normal:
					if(pi.Rect.Contains(cell))
						return pi;
					break;
				case PartRectType.Physical:
					if(pi.PhysicalRect.Contains(cell))
						return pi;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(rectToCheck), rectToCheck, null);
			}
		}
		return null;
	}
	/// <summary>
	/// Policy hooks subclasses may override; these are the defaults.
	/// </summary>
	protected virtual bool CanEdit(Ship ship) => true;
	protected virtual bool ForceAllowOverwrite() => false;
	protected virtual bool SuppressExpensiveAlgorithms() => false;
	protected virtual bool ShowCrewPaths() => Settings.ShowCrewPaths;
	protected virtual bool ShowBuffs() => true;
	protected virtual bool PreventSameClickOverwrite() => true;
	protected virtual bool AllowOverlappingMirrors() => false;
	protected virtual bool ExecuteOnRelease() => false;
	protected virtual bool ExecuteOnPressOnly() => false;
	/// <summary>
	/// Subclasses fill the given sets with the held parts and doors for a ship-space mouse
	/// position, and may return cursor text.
	/// </summary>
	protected abstract bool UpdateAddedParts(Ship ship, Vector2 shipMouseLoc, HashSet<(PartInfo PartInfo, PartMetadata PartMetadata)> parts, HashSet<DoorInfo> doors, bool force, out string? cursorText);
}
