using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Ships.Blueprints.Buffs;
using Garvetix.Ships.Blueprints.Graphics;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Repairs;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Blueprints;

/// <summary>
/// Holds a ship's blueprint parts. It judges their validity (see BlueprintPart), tracks the parts
/// the physical ship does not yet match, keeps the blueprint buff managers, and saves the parts
/// under "BlueprintParts". While a temporary validity check runs (StartTempValidityCheckUpdate),
/// parts are added and removed as lightweight updates: the spatial caches, mass and adjacency are
/// left alone, and new parts get only their lightweight components.
/// </summary>
internal class BlueprintPartsManager : CommonBasePartsManager<BlueprintPart>
{
	/// <summary>
	/// Indicates whether all BlueprintParts are valid.
	/// </summary>
	public bool IsValid => _invalidParts.Count == 0;

	/// <summary>
	/// Every reason some part is invalid for; None while all are valid.
	/// </summary>
	public InvalidReasons InvalidReasons
	{
		get
		{
			var reasons = InvalidReasons.None;
			foreach (var part in _invalidParts)
				reasons |= part.InvalidReasons;
			return reasons;
		}
	}

	public IReadOnlyCollection<BlueprintPart> InvalidParts => _invalidParts;

	/// <summary>
	/// Blueprint parts that no physical part matches and whose construction is not queued, and
	/// those whose physical part is queued for deconstruction.
	/// </summary>
	public IReadOnlyCollection<BlueprintPart> UnmatchedParts => _unmatchedParts;

	public bool MatchesPhysical => _unmatchedParts.Count == 0 && Ship.Parts.UnmatchedParts.Count == 0;

	public bool IsDoingTempValidityCheckUpdate => _tempValidityCheckDepth > 0;

	private readonly HashSet<BlueprintPart> _partsNeedingValidityUpdate = new HashSet<BlueprintPart>();
	private readonly HashSet<BlueprintPart> _invalidParts = new HashSet<BlueprintPart>();
	private readonly HashSet<BlueprintPart> _unmatchedParts = new HashSet<BlueprintPart>();
	private readonly Dictionary<BuffType, BuffManager<BlueprintPartBuffProvider, BlueprintPart>> _buffManagers = new Dictionary<BuffType, BuffManager<BlueprintPartBuffProvider, BlueprintPart>>();
	private int _tempValidityCheckDepth;

	public BlueprintPartsManager(Ship ship)
		: base(ship)
	{
		ship.ComponentsCreated += OnShipComponentsCreated;
		PartAdded += OnBlueprintPartAdded;
		PartRemoving += OnBlueprintPartRemoving;
		PartRemoved += OnBlueprintPartRemoved;

		// Validity is recomputed through a ship component update rather than on every flag, so
		// many changes in one step are checked once.
		var proxy = new CustomUpdateProxy(3, _ => UpdateValidity(), null);
		ship.Components.Add(proxy);
	}

	public void WriteTo(GenericSerialWriter writer)
	{
		if (writer is null)
			throw new ArgumentNullException(nameof(writer));

		writer.WriteToPath("BlueprintParts", GetSaveData());
	}

	public void ReadFrom(GenericSerialReader reader)
	{
		if (reader is null)
			throw new ArgumentNullException(nameof(reader));

		var saveData = reader.ReadFromPath<PartSaveData[]>("BlueprintParts");
		LoadSaveData(saveData, IntVector2.Zero);
	}

	/// <summary>
	/// Adds a blueprint part for each saved one, moved by offset. Saved IDs are first brought up
	/// to the ship's rules; one that names no part there is skipped.
	/// </summary>
	public void LoadSaveData(PartSaveData[] saveData, IntVector2 offset)
	{
		if (saveData is null)
			throw new ArgumentNullException(nameof(saveData));

		foreach (var data in saveData)
		{
			var psd = data;
			if (!Ship.Rules.TryUpgradePartSaveData(ref psd, out _))
				continue;
			CreateBlueprintPart(Ship.Rules.PartsByID[psd.ID], psd.Location + offset, psd.Rotation, psd.FlipX);
		}
	}

	public BlueprintPart CreateBlueprintPart(PartRules rules, IntVector2 loc, int rot, bool flipX)
	{
		var part = new BlueprintPart(rules, loc, rot, flipX, IsDoingTempValidityCheckUpdate);
		AddBlueprintPart(part);
		return part;
	}

	public void AddBlueprintPart(BlueprintPart part)
	{
		if (part is null)
			throw new ArgumentNullException(nameof(part));

		AddPart(part);
	}

	/// <summary>
	/// With removeDoors, the blueprint doors on the part's outline go with it.
	/// </summary>
	public void RemoveBlueprintPart(BlueprintPart part, bool removeDoors)
	{
		if (part is null)
			throw new ArgumentNullException(nameof(part));

		if (removeDoors)
		{
			using var doors = TempList<BlueprintDoor>.Alloc();
			doors.AddRange(part.GetBlueprintDoors());
			foreach (var door in doors)
				Ship.BlueprintDoors.RemoveBlueprintDoor(door);
		}
		RemovePart(part);
	}

	public void Clear()
	{
		// Always removes the first entry until none remain, because each removal shifts the rest.
		while (Count > 0)
			RemoveBlueprintPart(this[0], false);
	}

	/// <summary>
	/// Begins a temporary update, made only to test a change's validity and undone before the
	/// returned handle is disposed. Such updates may nest.
	/// </summary>
	public IDisposable StartTempValidityCheckUpdate()
	{
		_tempValidityCheckDepth++;
		return new TempValidityCheckUpdate(this);
	}

	public BuffManager<BlueprintPartBuffProvider, BlueprintPart> GetBuffManager(BuffType buffType)
	{
		if (buffType == null)
			throw new ArgumentNullException(nameof(buffType));

		if (!_buffManagers.TryGetValue(buffType, out var buffManager))
			_buffManagers.Add(buffType, buffManager = new BuffManager<BlueprintPartBuffProvider, BlueprintPart>(buffType));
		return buffManager;
	}

	/// <summary>
	/// The value of the resources the blueprint parts come stocked with, as their UI toggles are
	/// set in the ship's metadata.
	/// </summary>
	public int GetTotalStoredResourceValue()
	{
		int total = 0;
		var toggleStates = Ship.Metadata.PartUIToggleStates;
		foreach (var part in this)
		{
			var psd = new PartSaveData(part.Rules.ID, part.Location, part.Rotation, part.FlipX);
			total += part.Rules.GetStoredResourcesCost(toggleID => toggleStates.TryGetValue((psd, toggleID), out int mode) ? mode : null);
		}
		return total;
	}

	/// <summary>
	/// Does validity updates for blueprint parts and their dependencies.
	/// </summary>
	/// <returns>Returns <c>IsValid</c>.</returns>
	public bool UpdateValidity()
	{
		// Contiguity is brought up to date before parts are checked; it flags the parts whose
		// contiguity changed.
		Ship.BlueprintContiguity.UpdateContiguity();

		foreach (var part in _partsNeedingValidityUpdate)
		{
			IBlueprintPartMembers members = part;
			members.UpdateValidity(Ship);
			if (part.IsValid)
				_invalidParts.Remove(part);
			else
				_invalidParts.Add(part);
		}
		_partsNeedingValidityUpdate.Clear();

		return IsValid;
	}

	/// <summary>
	/// Schedules the part for validity updating before the next frame is rendered.
	/// </summary>
	public void FlagForValidityUpdate(BlueprintPart part)
	{
		if (part is null)
			throw new ArgumentNullException(nameof(part));
		if (!HasPart(part))
			throw new InvalidOperationException("Can't flag a part for validity checking that is not added to this BlueprintPartsManager.");

		_partsNeedingValidityUpdate.Add(part);
	}

	/// <summary>
	/// Schedules all parts for validity updates before the next frame is rendered.
	/// </summary>
	public void FlagAllForValidityUpdate()
	{
		foreach (var part in this)
			_partsNeedingValidityUpdate.Add(part);
	}

	public void OnConstructionManagerCreated(ConstructionManager cm)
	{
		cm.PartConstructionQueued += OnPartConstructionQueued;
		cm.PartConstructionUnqueued += OnPartConstructionUnqueued;
		cm.PartDeconstructionQueued += OnPartDeconstructionQueued;
		cm.PartDeconstructionUnqueued += OnPartDeconstructionUnqueued;
	}

	protected override bool IsDoingTempLightweightUpdate() => IsDoingTempValidityCheckUpdate;

	private void OnShipComponentsCreated(object? sender, EventArgs e)
	{
		Ship.Parts.PartAdded += OnPhysicalPartAdded;
		Ship.Parts.PartRemoved += OnPhysicalPartRemoved;
		Ship.DestroyedParts.PartAdded += OnDestroyedPartAddedOrRemoved;
		Ship.DestroyedParts.PartRemoved += OnDestroyedPartAddedOrRemoved;
	}

	private void OnBlueprintPartAdded(BlueprintPart part)
	{
		// A new part starts valid and is judged on the next UpdateValidity, together with the
		// parts its placement can make invalid.
		((IBlueprintPartMembers)part).ClearInvalidity();
		_partsNeedingValidityUpdate.Add(part);
		FlagPartsAffectedBy(part);

		if (Ship.Parts.GetMatchingPart(part) is not { } physicalPart)
		{
			if (Ship.OptionalConstructionManager?.IsConstructionQueued(part) != true)
				_unmatchedParts.Add(part);
		}
		else if (Ship.OptionalConstructionManager?.IsDeconstructionQueued(physicalPart, false) == true)
		{
			_unmatchedParts.Add(part);
		}
	}

	private void OnBlueprintPartRemoving(BlueprintPart part)
	{
		// Dropped from every set so a removed part is neither updated later nor keeps IsValid
		// false.
		_partsNeedingValidityUpdate.Remove(part);
		_invalidParts.Remove(part);
		_unmatchedParts.Remove(part);
	}

	private void OnBlueprintPartRemoved(BlueprintPart part)
	{
		// The parts the removed one counted against are judged again without it.
		FlagPartsAffectedBy(part);
	}

	/// <summary>
	/// Flags the parts whose validity the given part's presence decides: those it prohibits, and
	/// those sharing a category the ship rules limit.
	/// </summary>
	private void FlagPartsAffectedBy(BlueprintPart part)
	{
		foreach (var (category, cell) in part.GetProhibitedCells())
		{
			var other = this[cell, PartRectType.Physical];
			if (other is not null && other != part && other.Rules.ProhibitedBy?.Contains(category) == true)
				_partsNeedingValidityUpdate.Add(other);
		}

		foreach (var category in part.Rules.TypeCategories)
		{
			if (!Ship.Rules.CategoryMaximums.ContainsKey(category))
				continue;
			foreach (var other in GetPartsInCategory(category))
			{
				if (other != part)
					_partsNeedingValidityUpdate.Add(other);
			}
		}
	}

	private void OnPhysicalPartAdded(Part part)
	{
		if (GetMatchingPart(part) is BlueprintPart blueprintPart)
		{
			// The part became matched with an existing BlueprintPart.
			if (Ship.OptionalConstructionManager?.IsDeconstructionQueued(part, false) != true)
				_unmatchedParts.Remove(blueprintPart);
			_partsNeedingValidityUpdate.Add(blueprintPart);
			RefreshVisibility(blueprintPart);
		}
	}

	private void OnPhysicalPartRemoved(Part part)
	{
		if (GetMatchingPart(part) is BlueprintPart blueprintPart)
		{
			// A blueprint part already queued for construction is not counted as unmatched, since
			// the build is pending.
			if (Ship.OptionalConstructionManager?.IsConstructionQueued(blueprintPart) != true)
				_unmatchedParts.Add(blueprintPart);
			_partsNeedingValidityUpdate.Add(blueprintPart);
			RefreshVisibility(blueprintPart);
		}
	}

	private void OnDestroyedPartAddedOrRemoved(DestroyedPart part)
	{
		if (GetMatchingPart(part) is BlueprintPart blueprintPart)
		{
			_partsNeedingValidityUpdate.Add(blueprintPart);
			RefreshVisibility(blueprintPart);
		}
	}

	/// <summary>
	/// Delta mode hides blueprint parts that a physical or destroyed part matches, so their
	/// graphics follow those parts coming and going.
	/// </summary>
	private void RefreshVisibility(BlueprintPart part)
	{
		if (Ship.OptionalBlueprintRenderer == null || Sim == null)
			return;
		foreach (var component in part.Components)
		{
			if (component is BaseBlueprintPartGraphicsComponent graphics)
				graphics.RefreshVisibility(Sim.Overlays.BlueprintGraphicsMode);
		}
	}

	private void OnPartConstructionQueued(QueuedPartConstruction qpc)
	{
		if (GetExactPart(qpc.Part, PartRectType.Normal) is { } part)
			_unmatchedParts.Remove(part);
	}

	private void OnPartConstructionUnqueued(QueuedPartConstruction qpc)
	{
		// Only unmatched again when nothing was built, since cancelling a finished build leaves
		// the part matched.
		if (GetExactPart(qpc.Part, PartRectType.Normal) is { } part && part.MatchingPhysicalPart == null)
			_unmatchedParts.Add(part);
	}

	private void OnPartDeconstructionQueued(QueuedPartDeconstruction qpd)
	{
		if (GetMatchingPart(qpd.Part) is BlueprintPart part)
			_unmatchedParts.Add(part);
	}

	private void OnPartDeconstructionUnqueued(QueuedPartDeconstruction qpd)
	{
		if (GetMatchingPart(qpd.Part) is BlueprintPart part)
			_unmatchedParts.Remove(part);
	}

	private sealed class TempValidityCheckUpdate : IDisposable
	{
		private BlueprintPartsManager? _manager;

		public TempValidityCheckUpdate(BlueprintPartsManager manager) => _manager = manager;

		public void Dispose()
		{
			if (_manager is not null)
			{
				_manager._tempValidityCheckDepth--;
				_manager = null;
			}
		}
	}

	/// <summary>
	/// Explicitly implemented so only the manager can change a part's validity.
	/// </summary>
	public interface IBlueprintPartMembers
	{
		void UpdateValidity(Ship ship);
		void ClearInvalidity();
	}
}
