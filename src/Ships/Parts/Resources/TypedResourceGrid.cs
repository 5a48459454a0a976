/*
 * Holds one resource as an array of per-tile amounts, indexed row by row, with one ResourceTile
 * object per cell that reads and writes its slot through the grid. The tiles, not the grid, are
 * handed to the resource manager as sources, so crew pick up from single cells while whole-grid
 * adds and removals spread across them. Saved amounts are resized and clamped when the component
 * is added to a part, and a per-ship weak table lists the grids between attach and detach.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Resources;

/// <summary>
/// A storage of one resource laid out as a grid of tiles over the part (a cargo hold), each tile
/// holding up to <see cref="TypedResourceGridRules.MaxResourcesPerTile"/>. Crew take from and bring
/// to single tiles; added resources fill the tiles in order and removed ones come from the last
/// tiles first.
/// </summary>
internal class TypedResourceGrid : BaseResourceStorage, IEnumerable<TypedResourceGrid.ResourceTile>
{
	#region Static

	/// <summary>
	/// Keyed weakly by ship, so an entry does not keep its ship alive; the list is made on the
	/// first attach for that ship.
	/// </summary>
	private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Ship, List<TypedResourceGrid>> s_gridsByShip = new();

	/// <summary>The typed grids on the ship's attached parts, in the order they were attached.</summary>
	public static IEnumerable<TypedResourceGrid> GetAllOnShip(Ship ship)
	{
		if (ship == null)
			throw new ArgumentNullException(nameof(ship));
		// The stored list itself is returned, not a copy, so it reflects later attaches and
		// detaches.
		if (s_gridsByShip.TryGetValue(ship, out var list))
			return list;
		return Enumerable.Empty<TypedResourceGrid>();
	}

	#endregion

	#region Fields

	/// <summary>
	/// Built once in the constructor with width times height tiles; its length is the grid's fixed
	/// tile count.
	/// </summary>
	private readonly ResourceTile[] _tiles;
	/// <summary>
	/// Filled from a save, so its length may differ from the tile count until OnAddedToPart2 fixes
	/// it.
	/// </summary>
	[Serialize(Optional = true)]
	private int[] _resources;

	#endregion

	public override event EventHandler<EventArgs>? MaxResourcesChanged;

	public TypedResourceGrid(TypedResourceGridRules rules) : base(rules)
	{
		Rules = rules;
		// Row-major order: with width 3, cell (1, 2) is index 2 * 3 + 1 = 7, the same index the
		// tile keeps as _index.
		_tiles = new ResourceTile[GridWidth * GridHeight];
		_resources = new int[_tiles.Length];
		for (int y = 0; y < GridHeight; y++)
			for (int x = 0; x < GridWidth; x++)
				_tiles[y * GridWidth + x] = new ResourceTile(this, new IntVector2(x, y), y * GridWidth + x);
	}

	#region Properties

	public new TypedResourceGridRules Rules { get; }

	public int GridWidth => Rules.GridRect.Width;
	public int GridHeight => Rules.GridRect.Height;
	public int MaxResourcesPerTile => Rules.MaxResourcesPerTile;

	/// <summary>
	/// Callers must keep x and y inside the grid; only the IntVector2 indexer checks bounds.
	/// </summary>
	public ResourceTile this[int x, int y] => _tiles[y * GridWidth + x];
	/// <summary>The tile at the grid cell, or null when the cell is outside the grid.</summary>
	public ResourceTile? this[IntVector2 gridCell]
		=> gridCell.X >= 0 && gridCell.Y >= 0 && gridCell.X < GridWidth && gridCell.Y < GridHeight ? this[gridCell.X, gridCell.Y] : null;

	public override int Resources
	{
		get
		{
			// Summed over every tile on each read, since no running total is kept.
			int total = 0;
			for (int i = 0; i < _resources.Length; i++)
				total += _resources[i];
			return total;
		}
		set => AddResources(value - Resources);
	}

	/// <summary>
	/// Depends only on the rules, so it changes only when the tile count or per-tile limit does.
	/// </summary>
	public override int MaxResources => _tiles.Length * MaxResourcesPerTile;

	#endregion

	#region Methods

	/// <summary>Fills the tiles from the first one on; removes from the last one back.</summary>
	public override void AddResources(int amount)
	{
		if (amount == 0)
			return;
		bool changed = false;
		if (amount > 0)
		{
			// With 10 per tile, amounts [10, 4, 0] and 9 added: tile 1 takes 6, tile 2 takes 3,
			// giving [10, 10, 3]; anything left after the last tile is dropped.
			for (int i = 0; i < _resources.Length && amount > 0; i++)
			{
				int added = Mathx.Min(amount, MaxResourcesPerTile - _resources[i]);
				if (added > 0)
				{
					_resources[i] += added;
					amount -= added;
					changed = true;
				}
			}
		}
		else
		{
			// Removing 5 from [10, 10, 3]: tile 2 gives 3, tile 1 gives 2, giving [10, 8, 0].
			for (int i = _resources.Length - 1; i >= 0 && amount < 0; i--)
			{
				int removed = Mathx.Min(-amount, _resources[i]);
				if (removed > 0)
				{
					_resources[i] -= removed;
					amount += removed;
					changed = true;
				}
			}
		}
		// A single change event per call, however many tiles were touched.
		if (changed)
			OnResourcesChanged();
	}

	/// <summary>Fills every tile to its capacity.</summary>
	public void InitializeToMax() => AddResources(MaxResources - Resources);

	public IEnumerator<ResourceTile> GetEnumerator() => ((IEnumerable<ResourceTile>)_tiles).GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => _tiles.GetEnumerator();

	/// <summary>
	/// Each tile is its own source, so pickups target cells rather than the grid as a whole.
	/// </summary>
	protected override void RegisterSources(ResourceManager manager)
	{
		foreach (var tile in _tiles)
			manager.RegisterSource(tile);
	}

	protected override void UnregisterSources(ResourceManager manager)
	{
		foreach (var tile in _tiles)
			manager.UnregisterSource(tile);
	}

	protected sealed override void OnAddedToPart2(Part part)
	{
		// A save made with another grid size keeps what fits.
		if (_resources.Length != _tiles.Length)
		{
			var resources = new int[_tiles.Length];
			// Keeps the leading tiles in row order; tiles past the new length are dropped and new
			// ones start empty.
			Array.Copy(_resources, resources, Mathx.Min(_resources.Length, resources.Length));
			_resources = resources;
		}
		// Saved amounts may be negative or above a smaller per-tile limit, so each is brought into
		// range.
		for (int i = 0; i < _resources.Length; i++)
			_resources[i] = Mathx.Clamp(_resources[i], 0, MaxResourcesPerTile);
		// Raised on every add to a part because capacity follows the rules rather than buffs.
		MaxResourcesChanged?.Invoke(this, EventArgs.Empty);
		OnValueChanged();
	}

	protected sealed override void OnPartAttached2()
	{
		s_gridsByShip.GetValue(Ship, _ => new List<TypedResourceGrid>()).Add(this);
	}

	protected sealed override void OnPartDetaching2()
	{
		// Detaching without a list for the ship does nothing.
		if (s_gridsByShip.TryGetValue(Ship, out var list))
			list.Remove(this);
	}

	/// <summary>
	/// Changes one tile only, with no spill into others: a tile at 8 of 10 given 5 ends at 10 and 3
	/// are dropped.
	/// </summary>
	private void AddTileResources(int index, int amount)
	{
		int newAmount = Mathx.Clamp(_resources[index] + amount, 0, MaxResourcesPerTile);
		if (newAmount == _resources[index])
			return;
		_resources[index] = newAmount;
		OnResourcesChanged();
	}

	#endregion

	/// <summary>
	/// One cell of the grid: a place crew take the grid's resource from and bring it to.
	/// </summary>
	internal sealed class ResourceTile : ISimpleResourceStorage, IResourceSource, IResourceSink
	{
		/// <summary>
		/// The tile's slot in the grid's amount array.
		/// </summary>
		private readonly int _index;

		public ResourceTile(TypedResourceGrid grid, IntVector2 gridCell, int index)
		{
			Grid = grid;
			GridCell = gridCell;
			_index = index;
		}

		public TypedResourceGrid Grid { get; }
		/// <summary>The tile's cell within the grid, (0, 0) at the grid's top left.</summary>
		public IntVector2 GridCell { get; }
		/// <summary>The tile's cell in ship space.</summary>
		public IntVector2 ShipCell
			=> Grid.Part.Rules.GetShipRelativeCell(Grid.Rules.GridRect.Location + GridCell, Grid.Part.Location, Grid.Part.Rotation, Grid.Part.FlipX);
		/// <summary>The tile's rect in ship space.</summary>
		public Rect Rect => new Rect(ShipCell.X, ShipCell.Y, 1, 1);

		public Ship? Ship => Grid.Ship;
		public Part? Part => Grid.Part;
		public SimRoot Sim => Grid.Sim;
		public ID<ResourceRules> ResourceType => Grid.ResourceType;
		public ResourceRules ResourceTypeRules => Grid.ResourceTypeRules;

		/// <summary>
		/// The amount lives in the grid's array; the tile holds none of its own.
		/// </summary>
		public int Resources => Grid._resources[_index];
		public int MaxResources => Grid.MaxResourcesPerTile;
		public bool HasResources => Resources > 0;
		public bool IsDrainable => Grid.IsDrainable;
		public bool SuppliesResources => Grid.SuppliesResources;

		public IntRect? TileRect => new IntRect(ShipCell, IntVector2.One);
		public Vector2 Center => Rect.Center;

		public void AddResources(int amount) => Grid.AddTileResources(_index, amount);

		public override string ToString() => $"{{Tile {GridCell} of {Grid}}}";

		#region IResourceSource

		public int SortPriority => Grid.SortPriority;

		public Destination GetPickUpDestination() => new Destination(Grid.Part);

		public Destination GetCrewSearchOrigin() => new Destination(Grid.Part);

		public bool IsWithinSightOfTeam(int team) => Grid.IsWithinSightOfTeam(team);

		public int GiveResources(CrewSoul crew, float dt, int maxToGive = int.MaxValue)
		{
			if (crew == null)
				throw new ArgumentNullException(nameof(crew));
			// Bounded by the request, the tile's amount and the resource's nugget size: a tile
			// with 7 and nugget size 5 gives 5.
			int amount = Mathx.Min(Mathx.Min(maxToGive, Resources), ResourceTypeRules.MaxPerNugget);
			if (amount <= 0)
				return 0;
			// The crew's new load is what they already carry of this type plus the amount taken.
			int carried = crew.CarriedResource.QuantityOfType(ResourceType);
			crew.CarriedResource = new CarriedResource(carried + amount, ResourceType);
			AddResources(-amount);
			Grid.PlayOneShotMediaEffects(ResourceTypeRules.StackPickupMediaEffects);
			return amount;
		}

		public int SubtractResources(int amount)
		{
			// A negative request counts as zero, so this never adds.
			int removed = Mathx.Min(Mathx.Max(amount, 0), Resources);
			if (removed > 0)
				AddResources(-removed);
			return removed;
		}

		#endregion

		#region IResourceSink

		/// <summary>
		/// All tiles share the grid's priorities, so sinks and sources rank the same whatever the
		/// cell.
		/// </summary>
		public int GetSortPriority(bool externalDelivery, MPValueType valueType) => Grid.GetSortPriority(externalDelivery, valueType);

		/// <summary>
		/// Room in this tile alone; another resource type gets none.
		/// </summary>
		public int GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch)
			=> resourceType == ResourceType ? MaxResources - Resources : 0;

		public Destination GetDeliveryDestination(CrewSoul? crew, Destination? pickupDest) => new Destination(Grid.Part);

		public int? GetBaseRolePriority(Role role, ID<ResourceRules> resourceType) => Grid.GetBaseRolePriority(role, resourceType);

		public int ReceiveResources(ID<ResourceRules> resourceType, int amount, bool sticky, bool playSound = true)
		{
			// Never takes more than this tile's room, even if other tiles of the grid have space.
			int received = Mathx.Min(amount, GetRemainingCapacity(resourceType, false));
			if (received <= 0)
				return 0;
			AddResources(received);
			if (playSound)
				Grid.PlayOneShotMediaEffects(ResourceTypeRules.StackReceiveMediaEffects);
			return received;
		}

		#endregion
	}
}
