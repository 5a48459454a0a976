using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Resources;

/// <summary>
/// A grid of tiles over the part that each hold one stack of any stackable resource, up to that
/// resource's <see cref="ResourceRules.MaxStackSize"/>. The player may give a tile a preferred
/// resource (kept in the ship's metadata by ship cell); such a tile takes only that resource and
/// pulls it from the ship's other storages.
/// </summary>
internal class FlexResourceGrid : PartComponent, IEnumerable<FlexResourceGrid.ResourceTile>
{
	#region Static

	private static readonly ConditionalWeakTable<Ship, List<FlexResourceGrid>> s_gridsByShip = new();

	/// <summary>The flexible grids on the ship's attached parts, in the order they were attached.</summary>
	public static IEnumerable<FlexResourceGrid> GetAllOnShip(Ship ship)
	{
		if (ship == null)
			throw new ArgumentNullException(nameof(ship));
		if (s_gridsByShip.TryGetValue(ship, out var list))
			return list;
		return Enumerable.Empty<FlexResourceGrid>();
	}

	public static IEnumerable<FlexResourceGrid> GetAllOnPart(Part part)
	{
		if (part == null)
			throw new ArgumentNullException(nameof(part));
		return part.Components.OfType<FlexResourceGrid>();
	}

	#endregion

	#region Fields

	private readonly ResourceTile[] _tiles;

	/// <summary>What each tile holds, by tile index, for saving; a tile with no entry is empty.</summary>
	[Serialize(Optional = true)]
	private Dictionary<int, (ID<ResourceRules> Type, int Amount)> _savedContents = new();

	private bool _isAttached;

	#endregion

	public FlexResourceGrid(FlexResourceGridRules rules) : base(rules)
	{
		Rules = rules;
		_tiles = new ResourceTile[GridWidth * GridHeight];
		for (int y = 0; y < GridHeight; y++)
			for (int x = 0; x < GridWidth; x++)
				_tiles[y * GridWidth + x] = new ResourceTile(this, new IntVector2(x, y));
	}

	#region Properties

	public new FlexResourceGridRules Rules { get; }

	public int GridWidth => Rules.GridRect.Width;
	public int GridHeight => Rules.GridRect.Height;

	public ResourceTile this[int x, int y] => _tiles[y * GridWidth + x];
	/// <summary>The tile at the grid cell, or null when the cell is outside the grid.</summary>
	public ResourceTile? this[IntVector2 gridCell]
		=> gridCell.X >= 0 && gridCell.Y >= 0 && gridCell.X < GridWidth && gridCell.Y < GridHeight ? this[gridCell.X, gridCell.Y] : null;

	public override bool HasSaveState => true;

	#endregion

	#region Methods

	/// <summary>The tile on the given cell of ship space, or null when the grid does not cover it.</summary>
	public ResourceTile? GetShipCellTile(IntVector2 shipCell)
	{
		var rulesCell = Part.Rules.GetRulesRelativeCell(shipCell, Part.Location, Part.Rotation, Part.FlipX);
		return this[rulesCell - Rules.GridRect.Location];
	}

	/// <summary>Fills every tile that has a preferred resource with a full stack of it.</summary>
	public void InitializeToMax()
	{
		foreach (var tile in _tiles)
			if (tile.PreferredResourceType.Confirmed is { } type)
				tile.ReceiveResources(type, int.MaxValue, false, false);
	}

	public IEnumerator<ResourceTile> GetEnumerator() => ((IEnumerable<ResourceTile>)_tiles).GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => _tiles.GetEnumerator();

	public override void WriteTo(Halfling.Serialization.Generic.GenericSerialWriter writer)
	{
		_savedContents.Clear();
		for (int i = 0; i < _tiles.Length; i++)
			if (_tiles[i].ResourceType is { } type)
				_savedContents[i] = (type, _tiles[i].Resources);
		base.WriteTo(writer);
	}

	public override void ReadFrom(Halfling.Serialization.Generic.GenericSerialReader reader)
	{
		base.ReadFrom(reader);
		foreach (var (index, (type, amount)) in _savedContents)
			if (index >= 0 && index < _tiles.Length && amount > 0)
				_tiles[index].SetContents(type, amount);
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		foreach (var tile in _tiles)
			if (tile.ResourceType is { } type || tile.PreferredResourceType.Displayed is not null)
				gui.Label($"<white>{tile.GridCell}:</white> {tile.ResourceType} {tile.Resources} (preferred {tile.PreferredResourceType.Displayed})");
	}

	protected sealed override void OnPartAttached()
	{
		_isAttached = true;
		s_gridsByShip.GetValue(Ship, _ => new List<FlexResourceGrid>()).Add(this);
		foreach (var tile in _tiles)
		{
			// The player's choice for each tile is kept in the ship's metadata, by ship cell.
			var preferred = Ship.Metadata.GetFlexResourceGridType(tile.ShipCell);
			tile.PreferredResourceType = new MPValue<ID<ResourceRules>?>(preferred);
			tile.RefreshRegistration();
		}
	}

	protected sealed override void OnPartDetaching()
	{
		_isAttached = false;
		foreach (var tile in _tiles)
			tile.RefreshRegistration();
		if (s_gridsByShip.TryGetValue(Ship, out var list))
			list.Remove(this);
	}

	#endregion

	/// <summary>
	/// One cell of the grid, holding one stack of a single stackable resource (or nothing).
	/// </summary>
	internal sealed class ResourceTile : ISimpleResourceStorage, IResourceSource, IResourceSink
	{
		private ID<ResourceRules>? _resourceType;
		private int _resources;
		private MPValue<ID<ResourceRules>?> p_preferredResourceType;
		// What the tile is registered under with the ship's resource manager.
		private ID<ResourceRules>? _registeredSourceType;
		private bool _isRegisteredSink;

		public ResourceTile(FlexResourceGrid grid, IntVector2 gridCell)
		{
			Grid = grid;
			GridCell = gridCell;
		}

		public FlexResourceGrid Grid { get; }
		/// <summary>The tile's cell within the grid, (0, 0) at the grid's top left.</summary>
		public IntVector2 GridCell { get; }
		/// <summary>The tile's cell in ship space.</summary>
		public IntVector2 ShipCell
			=> Grid.Part.Rules.GetShipRelativeCell(Grid.Rules.GridRect.Location + GridCell, Grid.Part.Location, Grid.Part.Rotation, Grid.Part.FlipX);
		public Rect Rect => new Rect(ShipCell.X, ShipCell.Y, 1, 1);

		public Ship? Ship => Grid.Ship;
		public Part? Part => Grid.Part;
		public SimRoot Sim => Grid.Sim;

		/// <summary>The resource the tile holds now; null while it is empty.</summary>
		public ID<ResourceRules>? ResourceType => _resourceType;
		public ResourceRules? ResourceTypeRules => _resourceType?.GetResourceRules();

		/// <summary>
		/// The resource the player set for the tile (null: any), shown at once and settled through
		/// multiplayer.
		/// </summary>
		public MPValue<ID<ResourceRules>?> PreferredResourceType
		{
			get => p_preferredResourceType;
			set
			{
				p_preferredResourceType = value;
				RefreshRegistration();
			}
		}

		public int Resources => _resources;
		/// <summary>A full stack of what the tile holds or is set to; nothing while it is empty and unset.</summary>
		public int MaxResources => (_resourceType ?? PreferredResourceType.Confirmed) is { } type ? type.GetResourceRules().MaxStackSize : 0;
		public bool HasResources => _resources > 0;
		public bool IsDrainable => Grid.Rules.IsDrainable;

		public IntRect? TileRect => new IntRect(ShipCell, IntVector2.One);
		public Vector2 Center => Rect.Center;

		public void AddResources(int amount)
		{
			if (_resourceType is not { } type)
				return;
			SetContents(type, Mathx.Clamp(_resources + amount, 0, type.GetResourceRules().MaxStackSize));
		}

		public override string ToString() => $"{{Tile {GridCell} of {Grid}}}";

		/// <summary>
		/// Sets what the tile holds; an empty tile forgets its resource. The registration with the
		/// ship follows the change.
		/// </summary>
		internal void SetContents(ID<ResourceRules> type, int amount)
		{
			if (amount <= 0)
			{
				_resources = 0;
				_resourceType = null;
			}
			else
			{
				_resources = amount;
				_resourceType = type;
				_lastResourceType = type;
			}
			RefreshRegistration();
		}

		/// <summary>
		/// Keeps the tile registered with the ship's resource manager as a source while it holds
		/// something it may give, and as a sink while it has a preferred resource to pull.
		/// </summary>
		internal void RefreshRegistration()
		{
			var manager = Grid._isAttached ? Grid.Ship?.Resources : null;

			// The ship's totals count what the tile holds, and its room: a full stack of its preferred
			// resource (explicit), else of what it holds (implicit), else one untyped slot.
			if (_countedIn != null)
				CountTotals(_countedIn, _countedTotals, -1);
			_countedIn = manager;
			_countedTotals = (_resourceType, _resources, PreferredResourceType.Confirmed);
			if (manager != null)
				CountTotals(manager, _countedTotals, 1);

			ID<ResourceRules>? sourceType = manager != null && HasResources ? _resourceType : null;
			if (sourceType != _registeredSourceType)
			{
				// The manager files sources by their type, so a new type needs a new registration.
				if (_registeredSourceType != null)
					Grid.Ship!.Resources.UnregisterSource(this);
				_registeredSourceType = null;
				if (sourceType != null)
				{
					manager!.RegisterSource(this);
					_registeredSourceType = sourceType;
				}
			}

			bool shouldBeSink = manager != null && PreferredResourceType.Confirmed != null;
			if (shouldBeSink != _isRegisteredSink)
			{
				if (shouldBeSink)
					manager!.RegisterSink(this);
				else
					Grid.Ship!.Resources.UnregisterSink(this);
				_isRegisteredSink = shouldBeSink;
			}
		}

		private ID<ResourceRules> _lastResourceType;
		private ResourceManager? _countedIn;
		private (ID<ResourceRules>? Held, int Amount, ID<ResourceRules>? Preferred) _countedTotals;

		private static void CountTotals(ResourceManager manager, (ID<ResourceRules>? Held, int Amount, ID<ResourceRules>? Preferred) totals, int sign)
		{
			if (totals.Held is { } held)
				manager.UpdateStoredResourceTotal(held, sign * totals.Amount);
			if (totals.Preferred is { } preferred)
			{
				manager.UpdateExplicitCapacityTotal(preferred, sign * preferred.GetResourceRules().MaxStackSize);
				manager.UpdateImplicitCapacityTotal(preferred, sign * preferred.GetResourceRules().MaxStackSize);
				return;
			}
			manager.UpdateExplicitCapacityTotal(null, sign);
			if (totals.Held is { } implicitType)
				manager.UpdateImplicitCapacityTotal(implicitType, sign * implicitType.GetResourceRules().MaxStackSize);
			else
				manager.UpdateImplicitCapacityTotal(null, sign);
		}

		#region IResourceSource

		// A tile emptied by a job stays a source of what it held, for the jobs that took from it.
		ID<ResourceRules> IResourceSource.ResourceType => _resourceType ?? _lastResourceType;

		/// <summary>A tile that holds its preferred resource keeps it; any other tile gives it up to tiles that prefer it.</summary>
		public int SortPriority => _resourceType != null && _resourceType == PreferredResourceType.Confirmed
			? ResourceManager.SORT_PRIORITY_PREFERRED_TYPE
			: ResourceManager.SORT_PRIORITY_IMPLICIT_TYPE;

		public bool SuppliesResources => true;

		public Destination GetPickUpDestination() => new Destination(Grid.Part);

		public Destination GetCrewSearchOrigin() => new Destination(Grid.Part);

		public bool IsWithinSightOfTeam(int team) => Grid.Part.IsWithinSightOfTeam(team);

		public int GiveResources(CrewSoul crew, float dt, int maxToGive = int.MaxValue)
		{
			if (crew == null)
				throw new ArgumentNullException(nameof(crew));
			if (_resourceType is not { } type)
				return 0;
			var rules = type.GetResourceRules();
			int amount = Mathx.Min(Mathx.Min(maxToGive, _resources), rules.MaxPerNugget);
			if (amount <= 0)
				return 0;
			int carried = crew.CarriedResource.QuantityOfType(type);
			crew.CarriedResource = new CarriedResource(carried + amount, type);
			SetContents(type, _resources - amount);
			Grid.PlayOneShotMediaEffects(rules.StackPickupMediaEffects);
			return amount;
		}

		public int SubtractResources(int amount)
		{
			if (_resourceType is not { } type)
				return 0;
			int removed = Mathx.Min(Mathx.Max(amount, 0), _resources);
			if (removed > 0)
				SetContents(type, _resources - removed);
			return removed;
		}

		#endregion

		#region IResourceSink

		/// <summary>What the tile takes: its preferred resource, else what it holds; default (any) for an empty, unset tile.</summary>
		ID<ResourceRules> IResourceSink.ResourceType => PreferredResourceType.Confirmed ?? _resourceType ?? default;

		public ID<ResourceRules> GetResourceType(MPValueType valueType) => PreferredResourceType.GetValue(valueType) ?? _resourceType ?? default;

		public ID<ResourceRules>? GetManualReceivableResourceType(MPValueType valueType) => GetResourceType(valueType);

		public bool AllowMultipleReceivedTypes => _resourceType == null && PreferredResourceType.Confirmed == null;

		public int GetSortPriority(bool externalDelivery, MPValueType valueType)
		{
			if (PreferredResourceType.GetValue(valueType) != null)
				return ResourceManager.SORT_PRIORITY_PREFERRED_TYPE;
			if (_resourceType != null)
				return ResourceManager.SORT_PRIORITY_IMPLICIT_TYPE;
			return ResourceManager.SORT_PRIORITY_ANY_TYPE;
		}

		public int GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch)
		{
			if (_resourceType is { } held && held != resourceType)
				return 0;
			if (!allowPreferredTypeMismatch && PreferredResourceType.Confirmed is { } preferred && preferred != resourceType)
				return 0;
			var rules = resourceType.GetResourceRules();
			if (!rules.IsStackable)
				return 0;
			return rules.MaxStackSize - _resources;
		}

		public Destination GetDeliveryDestination(CrewSoul? crew, Destination? pickupDest) => new Destination(Grid.Part);

		public int? GetBaseRolePriority(Role role, ID<ResourceRules> resourceType)
		{
			if (role == null || !role.Priorities.TryGetValue(new PriorityKey(Grid.Part.Rules.ID, Grid.Rules.ID), out int priority))
				priority = Grid.Rules.DefaultPriority;
			return priority > 0 ? priority : null;
		}

		public int ReceiveResources(ID<ResourceRules> resourceType, int amount, bool sticky, bool playSound = true)
		{
			int received = Mathx.Min(amount, GetRemainingCapacity(resourceType, true));
			if (received <= 0)
				return 0;
			SetContents(resourceType, _resources + received);
			if (playSound)
				Grid.PlayOneShotMediaEffects(resourceType.GetResourceRules().StackReceiveMediaEffects);
			return received;
		}

		#endregion
	}
}
