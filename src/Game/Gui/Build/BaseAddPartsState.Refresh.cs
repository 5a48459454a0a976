using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Buffs;
using Garvetix.Ships.Parts.Ftl;
using Garvetix.Simulation.Overlays;
using Halfling.Geometry;
using Halfling.Pooling;

namespace Garvetix.Game.Gui.Build;

internal abstract partial class BaseAddPartsState
{
	/// <summary>
	/// Brings the parts and doors about to be added up to date with the cursor and the build mode,
	/// mirrored as the mode asks, and works out the ship update that adds them and whether it is
	/// valid. The update is worked out again only when the held parts, the mirror axes or the
	/// automatic doors changed, or when <paramref name="force"/> is set. Returns false when there
	/// is no ship to build on or nothing to add.
	/// </summary>
	private bool Refresh(out Ship ship, bool force, out string? extraCursorText)
	{
		extraCursorText = null;
		ship = BuildModeProvider.Ship!;
		if (ship == null || !CanEdit(ship))
			return false;

		_unmirroredParts ??= TempHashSet<(PartInfo, PartMetadata)>.Alloc();
		_unmirroredDoors ??= TempHashSet<DoorInfo>.Alloc();
		_parts ??= TempDictionary<PartInfo, PartMetadata>.Alloc();
		_doors ??= TempHashSet<DoorInfo>.Alloc();
		_suiPartsByCell ??= TempDictionary<IntVector2, PartInfo>.Alloc();
		_bounds ??= TempList<IntRect>.Alloc();
		_pendingFtlDrives ??= TempList<PendingFtlDrive>.Alloc();

		Vector2 shipMouseLoc = ship.TransformPointFromWorld(Sim.WorldMouseLoc);
		bool changed = UpdateAddedParts(ship, shipMouseLoc, _unmirroredParts, _unmirroredDoors, force || _forceRefresh, out extraCursorText);
		MirrorAxis mirror = BuildModeProvider.Mirror ?? 0;
		bool noAutoDoors = BuildModeProvider.NoAutoDoors;
		if (!changed && !force && !_forceRefresh && mirror == _prevMirror && noAutoDoors == _prevNoAutoDoors && _sui != null)
			return _parts.Count > 0 || _doors.Count > 0;

		_forceRefresh = false;
		_prevMirror = mirror;
		_prevNoAutoDoors = noAutoDoors;

		_parts.Clear();
		foreach (var (pi, meta) in _unmirroredParts)
			_parts[pi] = meta;
		_doors.Clear();
		_doors.UnionWith(_unmirroredDoors);
		_bounds.Clear();
		_suiPartsByCell.Clear();
		_pendingFtlDrives.Clear();
		_sui?.Release();
		_sui = null;
		_buffProviders = null;
		_crewPaths = null;
		_valid = false;
		_invalidReasons = InvalidReasons.None;

		if (_parts.Count == 0 && _doors.Count == 0)
			return false;

		// The first bounds entry is the rect of the unmirrored parts and doors; mirroring adds one
		// entry per axis.
		IntRect? unmirroredBounds = null;
		foreach (var (pi, _) in _unmirroredParts)
			unmirroredBounds = unmirroredBounds is IntRect b ? IntRect.BoundRects(b, pi.Rect) : pi.Rect;
		foreach (DoorInfo di in _unmirroredDoors)
		{
			var cellRect = new IntRect(di.Location.Cell, new IntVector2(1, 1));
			unmirroredBounds = unmirroredBounds is IntRect b ? IntRect.BoundRects(b, cellRect) : cellRect;
		}
		_bounds.Add(unmirroredBounds!.Value);
		if (mirror != 0)
			MirrorParts(ship, _unmirroredParts, _unmirroredDoors, unmirroredBounds.Value, _parts, _doors, _bounds, mirror);

		_sui = ShipUpdateInfo.Alloc(ship);
		bool allowOverwrite = Settings.BuildAllowOverwrite || ForceAllowOverwrite();
		bool mirrorPhysical = !IsEditingBlueprints;
		List<PartInfo> partList = _parts.Keys.ToList();
		if (partList.Count > 0)
		{
			_valid = _sui.TryAddBlueprintParts(partList, mirrorPhysical, allowOverwrite, !noAutoDoors, Sim.Mode.AllowAddCrew(ship, true), out _invalidReasons,
				_doors.Count > 0 ? _doors.ToList() : null);
		}
		else
		{
			_valid = _sui.TryAddBlueprintDoors(_doors.ToList(), mirrorPhysical, allowOverwrite);
			if (!_valid)
				_invalidReasons = InvalidReasons.NotAllowed;
		}

		foreach (PartInfo pi in _sui.BlueprintPartsToAdd)
		{
			foreach (IntVector2 cell in pi.Rect)
				_suiPartsByCell[cell] = pi;
		}
		if (_valid && Settings.BuildShowNearestPaths && !SuppressExpensiveAlgorithms())
			_crewPaths = GetNearestPaths(ship, partList);
		foreach (PartInfo pi in partList)
		{
			foreach (PartComponentRules component in pi.Rules.Components)
			{
				switch (component)
				{
					case BasePartBuffProviderRules buffRules:
						(_buffProviders ??= new()).Add((pi, buffRules));
						break;
					case FtlDriveRules ftlRules:
						_pendingFtlDrives.Add(new PendingFtlDrive(pi, ftlRules));
						break;
				}
			}
		}
		return true;
	}

	/// <summary>
	/// The paths that crew would walk, over the blueprints as the update leaves them, from each
	/// part to the nearest crew source that could serve it and to the nearest supplier of each
	/// resource it takes.
	/// </summary>
	private Dictionary<PartInfo, List<(List<IntVector2> Path, CappedLine Line)>> GetNearestPaths(Ship ship, List<PartInfo> parts)
	{
		var pathfinder = new BlueprintPathfinder(ship, _sui);
		var paths = new Dictionary<PartInfo, List<(List<IntVector2>, CappedLine)>>();
		foreach (PartInfo pi in parts)
		{
			var partPaths = new List<(List<IntVector2>, CappedLine)>();
			var path = new List<IntVector2>();
			if (pi.Rules.CanBeCrewSourceTarget && !float.IsPositiveInfinity(pathfinder.GetPathToNearestCrewSource(pi, path)))
				partPaths.Add((path, Sim.Rules.SimGui.SelectedShipCrewLine));
			foreach (ID<ResourceRules> type in pi.Rules.CanBeResourceSupplierTargetForTypes ?? Enumerable.Empty<ID<ResourceRules>>())
			{
				path = new List<IntVector2>();
				if (!float.IsPositiveInfinity(pathfinder.GetPathToNearestResourceSupplier(pi, type, (p, id) => GetToggleMode(ship, p, id), path)))
					partPaths.Add((path, Sim.Rules.SimGui.SelectedShipCrewLine));
			}
			paths[pi] = partPaths;
		}
		return paths;
	}
}
