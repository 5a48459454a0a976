/*
 * Keeps every nugget of the simulation, each holding a quantity of one resource type, and mirrors
 * it into a scene parent node, an ID lookup, a list of moving nuggets, a render batch for its grid
 * cell and a spatial tree of selection circles. AddNugget and RemoveNugget keep all of these in
 * step, and removal swaps the last entry into the hole so the indices stored on each nugget
 * through INuggetMembers stay valid. Point and shape queries go through the tree, while the Det
 * queries scan the list in order using each nugget's DetWorldSelectionCircle. The drop methods
 * turn a resource amount into new nuggets using the mode's drop chance and repair cost, and
 * GetExpectedResourceDrop predicts that yield for parts and doors. Update and FixedUpdate step
 * only the non-static nuggets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes;
using Garvetix.Ships;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Construction;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Scene2D;

namespace Garvetix.Resources;

internal partial class SimNuggetManager : 
	SimComponent,
	IReadOnlyCollection<Nugget>,
	Nugget.ISimNuggetManagerMembers
{
	public NuggetRules Rules => GameApp.Rules.Nuggets;

	public int Count => _nuggets.Count;

	/// <summary>
	/// Returns null rather than throwing when no nugget has the ID.
	/// </summary>
	public Nugget this[ObjectID id] 
		=> _nuggetsByID.TryGetValue(id, out var nugget) ? nugget : null;

	/// <summary>
	/// Positions are not stable: removing any nugget but the last moves the last nugget into the
	/// freed slot.
	/// </summary>
	public Nugget this[int i] => _nuggets[i];

	/// <summary>
	/// Holds every nugget as a child at the same position it has in _nuggets; RemoveNugget depends
	/// on the two lists staying parallel.
	/// </summary>
	private readonly SceneNode _nuggetsParent =	new("Nuggets Parent");
	private readonly List<Nugget> _nuggets = new();
	/// <summary>
	/// Only non-static nuggets; these are the only ones Update and FixedUpdate step.
	/// </summary>
	private readonly List<Nugget> _dynamicNuggets = new();
	private readonly Dictionary<ObjectID, Nugget> _nuggetsByID = new();
	
	public event EventHandler<Nugget>? NuggetAdded;
	public event EventHandler<Nugget>? NuggetRemoved;

	/// <summary>
	/// Registers itself and the nuggets' parent node with the simulation, so building the manager
	/// is enough to make it run and draw.
	/// </summary>
	public SimNuggetManager(SimRoot sim) : base(sim)
	{
		UpdateBucket = 4;
		FixedUpdateBucket = 11;
		sim.Components.Add(this);
		sim.Children.Add(_nuggetsParent);
	}

	/// <summary>
	/// Only the nugget count feeds the hash, not locations or quantities.
	/// </summary>
	public void GetIntegrityHash(IntegrityHash iHash)
	{
		_nuggets.Count.GetIntegrityHash(iHash);
	}

	public void WriteTo(Halfling.Serialization.Generic.GenericSerialWriter writer)
	{
		if (writer is null) throw new ArgumentNullException(nameof(writer));
		writer.WriteToPath("Nuggets", _nuggets);
	}

	public void ReadFrom(Halfling.Serialization.Generic.GenericSerialReader reader)
	{
		if (reader is null) throw new ArgumentNullException(nameof(reader));

		// A reader without a "Nuggets" value leaves the manager as it is. Each read nugget goes
		// through AddNugget so it gets its index, batch and tree entries, and AddNugget throws if
		// a nugget already has a Sim.
		if (reader.HasValueAt("Nuggets"))
		{
			var nuggets = reader
				.ReadFromPath<List<Nugget>>("Nuggets");

			foreach(var nugget in nuggets)
			{
				AddNugget(nugget);
			}
		}
	}
	
	#region Render Batches
	/// <summary>
	/// Draws the nuggets of one grid cell as a single list of quads. Quad i always belongs to
	/// _nuggets[i], and each nugget's BatchIndex records that slot.
	/// </summary>
	private class NuggetRenderBatch : SimComponent, IDisposable
	{
		public int Count => _nuggets.Count;

		private readonly List<Nugget> _nuggets = new();
		private readonly GraphicsList<CrewQuadCombined> _quads;
		private readonly Rect _bounds;

		public NuggetRenderBatch(SimRoot sim, Rect bounds) : base(sim)
		{
			_bounds = bounds;
			_quads = new GraphicsList<CrewQuadCombined>(App.Graphics);
			RenderBucket = 3160;
			RenderLayer = 7;
		}

		public void Dispose()
		{
			_quads.Dispose();
		}

		public void AddNugget(Nugget n)
		{
			((INuggetMembers)n).BatchIndex = _nuggets.Count;
			_nuggets.Add(n);

			ref var quad = ref _quads.AllocOne();

			n.InitializeQuad(Sim, out quad);
		}

		/// <summary>
		/// Swap-remove: with four nuggets, removing slot 1 copies slot 3's nugget and quad into
		/// slot 1, drops slot 3 and sets the moved nugget's BatchIndex to 1. Removing the last slot
		/// just drops it. The removed nugget ends with BatchIndex -1.
		/// </summary>
		public void RemoveNugget(Nugget n)
		{
			var i = ((INuggetMembers)n).BatchIndex;
			var lastI = _nuggets.Count - 1;
			
			if (i < lastI)
			{
				_nuggets[i] = _nuggets[lastI];
				_nuggets.RemoveAt(lastI);
				_quads[i] = _quads[lastI];
				_quads.RemoveAt(lastI);
				((INuggetMembers)_nuggets[i]).BatchIndex = i;
			}
			else
			{
				_nuggets.RemoveAt(lastI);
				_quads.RemoveAt(lastI);
			}

			((INuggetMembers)n).BatchIndex = -1;
		}
		
		/// <summary>
		/// Looks the quad up by the nugget's BatchIndex, so the nugget must currently be in this
		/// batch; OnQuantityChanged writes through the returned ref.
		/// </summary>
		public ref CrewQuadCombined GetQuad(Nugget n, bool readOnly = false)
		{
			var i = ((INuggetMembers)n).BatchIndex;
			return ref _quads.GetRef(i, readOnly);
		}

		protected override void Draw(SceneViewport viewport, SceneCamera camera, 
			SceneRoot root, RotRect viewRect)
		{
			void _Draw(Halfling.Graphics.Material mat)
			{
				App.Graphics.SetToMaterial(mat);
				_quads.Draw(App.Graphics);
			}
			
			// When normals or diffuse targets exist, the quads are first drawn into each with the
			// matching atlas material. Each target's texture slot is cleared before drawing into
			// it and set back afterwards, so it is not bound as an input while being written, and
			// the previous render target is restored before the main draw, which always happens.
			if (Sim.Rendering.NormalsTarget != null || Sim.Rendering.DiffuseTarget != null)
			{
				var prevTarget = App.Graphics.RenderTarget;
				if (Sim.Rendering.NormalsTarget != null)
				{
					App.Graphics.SetTexture(ShaderConstantIDs.NormalsTarget, null);
					App.Graphics.RenderTarget = Sim.Rendering.NormalsTarget;
					_Draw(GameApp.Rules.Crew.SpaceCrewNormalsAtlasMaterial);
				}
				if (Sim.Rendering.DiffuseTarget != null)
				{
					App.Graphics.SetTexture(ShaderConstantIDs.DiffuseTarget, null);
					App.Graphics.RenderTarget = Sim.Rendering.DiffuseTarget;
					_Draw(GameApp.Rules.Crew.SpaceCrewDiffuseAtlasMaterial);
				}
				App.Graphics.RenderTarget = prevTarget;
				if (Sim.Rendering.NormalsTarget != null)
				{
					App.Graphics.SetTexture(ShaderConstantIDs.NormalsTarget,
						Sim.Rendering.NormalsTarget);
				}
				if (Sim.Rendering.DiffuseTarget != null)
				{
					App.Graphics.SetTexture(ShaderConstantIDs.DiffuseTarget,
						Sim.Rendering.DiffuseTarget);
				}
			}

			_Draw(GameApp.Rules.Crew.SpaceCrewAtlasMaterial);
		}

		/// <summary>
		/// Reports the fixed cell rectangle, not the nuggets' actual extent.
		/// </summary>
		protected override Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			return _bounds;
		}
	}
	#endregion

	/// <summary>
	/// Side length of the square cells that group nuggets into render batches.
	/// </summary>
	private const float BATCH_CELL_SIZE = 500;
	private readonly Dictionary<IntVector2, NuggetRenderBatch> _batches = new();
	
	/// <summary>
	/// Creates a cell's batch on first use, with bounds of the cell rectangle inflated by 2, and
	/// registers it with the simulation so it draws. The cell is stored on the nugget because
	/// removal must find the same batch.
	/// </summary>
	private void AddToRenderBatch(Nugget n, IntVector2 cell)
	{
		if (!_batches.TryGetValue(cell, out var batch))
		{
			var bounds = new Rect(
					cell.X * BATCH_CELL_SIZE,
					cell.Y * BATCH_CELL_SIZE,
					BATCH_CELL_SIZE, BATCH_CELL_SIZE
				).Inflate(2f);
			batch = new NuggetRenderBatch(Sim, bounds);
			Sim.Components.Add(batch);
			_batches.Add(cell, batch);
		}

		batch.AddNugget(n);
		((INuggetMembers)n).BatchCell = cell;
	}

	/// <summary>
	/// A batch that becomes empty is unregistered and disposed, so only occupied cells keep a
	/// batch.
	/// </summary>
	private void RemoveFromRenderBatch(Nugget n, IntVector2 cell)
	{
		var batch = _batches[cell];
		batch.RemoveNugget(n);

		if (batch.Count == 0)
		{
			_batches.Remove(cell);
			Sim.Components.Remove(batch);
			batch.Dispose();
		}
	}

	/// <summary>
	/// Floor, not truncation, sends negative coordinates to negative cells: location (1250, -10)
	/// gives (floor(2.5), floor(-0.02)) = (2, -1).
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static IntVector2 GetBatchCell(Vector2 loc)
	{
		return new IntVector2(
			(int)Mathx.Floor(loc.X / BATCH_CELL_SIZE), 
			(int)Mathx.Floor(loc.Y / BATCH_CELL_SIZE)
		);
	}

	/// <summary>
	/// Spatial index of each nugget's selection circle, used by FindUnderPoint and
	/// FindIntersectingWith.
	/// </summary>
	private readonly GeoTree<Nugget, Circle> _visualNuggetTree = new()
	{
		BoundsInflate = 10f
	};

	/// <summary>
	/// Keys returned by the tree when adding, needed to remove that nugget's entry later.
	/// </summary>
	private readonly Dictionary<Nugget, int> _visualNuggetTreeKeys = new();
	
	#region Methods
	public void AddNugget(Nugget nugget)
	{
		if (nugget is null) throw new ArgumentNullException(nameof(nugget));
		// A nugget belongs to at most one simulation; one that already has a Sim is rejected
		// before any structure changes.
		if (nugget.Sim != null)
		{
			throw new InvalidOperationException(
				"The specified nugget is already in a game simulation.");
		}

		((INuggetMembers)nugget).Index = _nuggets.Count;
		// Node and list are appended together so the nugget's Index matches its slot in both.
		_nuggetsParent.Children.Add(nugget);
		_nuggets.Add(nugget);

		if (!nugget.IsStatic)
		{
			_dynamicNuggets.Add(nugget);
		}
		
		// Dictionary.Add throws if another nugget already has this UniqueID.
		_nuggetsByID.Add(nugget.UniqueID, nugget);

		// The batch cell and the tree circle both use the location at the moment of adding, and
		// the circle's radius comes from the nugget's SelectionRadius rule.
		AddToRenderBatch(nugget, GetBatchCell(nugget.Location));

		var location = nugget.Location;
		_visualNuggetTreeKeys.Add(nugget, 
			_visualNuggetTree.AddGetKey(nugget, 
				new Circle(ref location, nugget.Rules.SelectionRadius), 0));
		
		// Raised only after every structure holds the nugget.
		NuggetAdded?.Invoke(this, nugget);
	}

	public void RemoveNugget(Nugget nugget)
	{
		if (nugget is null) throw new ArgumentNullException(nameof(nugget));
		// Only a nugget whose Sim is this manager's simulation can be removed.
		if (nugget.Sim != Sim)
		{
			throw new InvalidOperationException(
				"The specified nugget is not in the game simulation.");
		}

		// The tree entry is removed first, using the key stored at add time.
		_visualNuggetTree.Remove(_visualNuggetTreeKeys[nugget]);
		_visualNuggetTreeKeys.Remove(nugget);
		
		// The batch is the one of the cell where the nugget was added: a drifting nugget leaves it.
		RemoveFromRenderBatch(nugget, ((INuggetMembers)nugget).BatchCell);
		
		_nuggetsByID.Remove(nugget.UniqueID);
		
		var i = ((INuggetMembers)nugget).Index;
		
		// Swap-remove in both parallel lists: with five nuggets, removing index 1 moves the nugget
		// at 4 into slot 1 and sets its Index to 1. The last entry is taken off the end before
		// being written into slot i, so it is never held in two slots, and overwriting slot i
		// drops the removed nugget.
		if (i < _nuggets.Count - 1)
		{
			var lastI = _nuggets.Count - 1;
			var last = _nuggets[lastI];
			_nuggetsParent.Children.RemoveAt(lastI);
			_nuggets.RemoveAt(lastI);
			((INuggetMembers)last).Index = i;
			_nuggetsParent.Children[i] = last;
			_nuggets[i] = last;
		}
		else
		{
			_nuggetsParent.Children.RemoveAt(i);
			_nuggets.RemoveAt(i);
		}
		
		((INuggetMembers)nugget).Index = -1;

		// List.Remove searches the whole dynamic list, so cost grows with the number of moving
		// nuggets.
		if (!nugget.IsStatic)
		{
			_dynamicNuggets.Remove(nugget);
		}
		
		NuggetRemoved?.Invoke(this, nugget);
	}
	
	public void Clear()
	{
		// Iterates a copy because each RemoveNugget reorders _nuggets; the pooled copy is released
		// by the using declaration.
		using var nuggetsCopy = TempList<Nugget>.Alloc(this);
		foreach (var nugget in nuggetsCopy)
		{
			RemoveNugget(nugget);
		}
	}
	#endregion

	#region Enumeration
	/// <summary>
	/// Enumerates in index order, which changes whenever a nugget other than the last is removed.
	/// </summary>
	public IEnumerator<Nugget> GetEnumerator() => _nuggets.GetEnumerator();

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() 
		=> _nuggets.GetEnumerator();
	#endregion

	#region Spatial
	/// <summary>
	/// Tests against the tree circles, so results reflect each nugget's location when it was added.
	/// The optional condition filters matches before they are added to found.
	/// </summary>
	public void FindUnderPoint(Vector2 worldPoint, ICollection<Nugget> found, Predicate<Nugget> condition = null)
	{
		using var temp = TempList<Geo<Nugget, Circle>>.Alloc();
		_visualNuggetTree.FindContains(worldPoint, temp, uint.MaxValue, null);

		for (var i = 0; i < temp.Count; i++)
		{
			var nugget = temp[i].Object;

			if (condition == null || condition(nugget))
			{
				found.Add(nugget);
			}
		}
	}
	
	/// <summary>
	/// Same tree lookup as FindUnderPoint, but for any shape that can be tested against both
	/// rectangles and circles.
	/// </summary>
	public void FindIntersectingWith<TShape>(TShape worldShape, ICollection<Nugget> found, Predicate<Nugget> condition = null) 
		where TShape : IShapeMethods<Rect>, IShapeMethods<Circle>
	{
		if (found is null) throw new ArgumentNullException(nameof(found));
		
		using var temp = TempList<Geo<Nugget, Circle>>.Alloc();
		_visualNuggetTree.FindIntersectsWith(worldShape, temp);
		for (var i = 0; i < temp.Count; i++)
		{
			var nugget = temp[i].Object;

			if (condition == null || condition(nugget))
			{
				found.Add(nugget);
			}
		}
	}
		
	/// <summary>
	/// Scans every nugget in list order using DetWorldSelectionCircle instead of the tree, and
	/// keeps only nuggets of the given resource type.
	/// </summary>
	public void DetFindIntersectingWith(ID<ResourceRules> resourceType, IBounded2DShape worldShape, 
		ICollection<Nugget> found, Predicate<Nugget> condition = null)
	{
		if (worldShape is null) throw new ArgumentNullException(nameof(worldShape));
		if (found is null) throw new ArgumentNullException(nameof(found));
		
		for (var i = 0; i < _nuggets.Count; i++)
		{
			var nugget = _nuggets[i];
			
			if (nugget.ResourceType == resourceType)
			{
				var circle = nugget.DetWorldSelectionCircle;
				if (((IShapeMethods<Circle>)worldShape).IntersectsWith(ref circle))
				{
					if (condition == null || condition(nugget))
					{
						found.Add(nugget);
					}
				}
			}
		}
	}
		
	/// <summary>
	/// Sums, per requested resource type, the quantity (or getNuggetCount) of nuggets whose Det
	/// circle touches the shape, and adds positive sums to totals. Slot i stands for ID i+1, and -1
	/// marks a type not asked for. Example: types {2}, three IDs gives [-1, 0, -1]; a type-2 nugget
	/// of quantity 5 inside the shape makes slot 1 equal to 5, then totals gets 5 added for ID 2.
	/// </summary>
	public void DetCountIntersectingWith(
		HashSet<ID<ResourceRules>> resourceTypes,
		IBounded2DShape worldShape,
		Dictionary<ID<ResourceRules>, int> totals,
		Func<Nugget, int>? getNuggetCount = null)
	{
		if (resourceTypes is null) throw new ArgumentNullException(nameof(resourceTypes));
		if (worldShape is null) throw new ArgumentNullException(nameof(worldShape));
		if (totals is null) throw new ArgumentNullException(nameof(totals));

		using var subTotalsArray = TempArray<int>.AllocMin(ID<ResourceRules>.Count);
		for (int i = 0; i < subTotalsArray.Array.Length; i++)
		{
			var resourceType = (ID<ResourceRules>)(i + 1);
			if (!resourceTypes.Contains(resourceType))
			{
				subTotalsArray.Array[i] = -1;
			}
		}

		// The two loops differ only in where each nugget's count comes from.
		if (getNuggetCount != null)
		{
			for (var n = 0; n < _nuggets.Count; n++)
			{
				var nugget = _nuggets[n];
				var rType = ((int)nugget.ResourceType) - 1;
				if (subTotalsArray.Array[rType] >= 0)
				{
					var circle = nugget.DetWorldSelectionCircle;
					if (((IShapeMethods<Circle>)worldShape).IntersectsWith(ref circle))
					{
						subTotalsArray.Array[rType] += getNuggetCount(nugget);
					}
				}
			}
		}
		else
		{
			for (var n = 0; n < _nuggets.Count; n++)
			{
				var nugget = _nuggets[n];
				var rType = ((int)nugget.ResourceType) - 1;
				if (subTotalsArray.Array[rType] >= 0)
				{
					var circle = nugget.DetWorldSelectionCircle;
					if (((IShapeMethods<Circle>)worldShape).IntersectsWith(ref circle))
					{
						subTotalsArray.Array[rType] += nugget.Quantity;
					}
				}
			}
		}
		
		// Only totals above zero are added, so a type with no matching nugget leaves totals
		// untouched.
		for (int i = 0; i < subTotalsArray.Array.Length; i++)
		{
			var total = subTotalsArray.Array[i];
			if (total > 0)
			{
				var resourceType = (ID<ResourceRules>)(i + 1);
				totals.AddCount(resourceType, total);
			}
		}
	}

	/// <summary>
	/// Single-type form of the count above; returns 0 when no nugget of that type touches the
	/// shape.
	/// </summary>
	public int DetCountIntersectingWith(ID<ResourceRules> resourceType,
		IBounded2DShape worldShape,
		Func<Nugget, int>? getNuggetCount = null)
	{
		if (worldShape is null) throw new ArgumentNullException(nameof(worldShape));

		int total = 0;

		if (getNuggetCount != null)
		{
			for (var n = 0; n < _nuggets.Count; n++)
			{
				var nugget = _nuggets[n];
				if (nugget.ResourceType == resourceType)
				{
					var circle = nugget.DetWorldSelectionCircle;
					if (((IShapeMethods<Circle>)worldShape).IntersectsWith(ref circle))
					{
						total += getNuggetCount(nugget);
					}
				}
			}
		}
		else
		{
			for (var n = 0; n < _nuggets.Count; n++)
			{
				var nugget = _nuggets[n];
				if (nugget.ResourceType == resourceType)
				{
					var circle = nugget.DetWorldSelectionCircle;
					if (((IShapeMethods<Circle>)worldShape).IntersectsWith(ref circle))
					{
						total += nugget.Quantity;
					}
				}
			}
		}
		
		return total;
	}
	#endregion

	#region Drops
	/// <summary>
	/// Returns the quantity actually dropped. A partly damaged part can switch to a full repair:
	/// quantity 10, dropChance 0.5, full chance 1 and repair cost 3 give a salvage total of 5 and a
	/// repair total of 7, so quantity becomes 7 at chance 1.
	/// </summary>
	public int DropNuggets(ID<ResourceRules> resourceType,
		int quantity, RotRect worldRect, NuggetDropSource dropSource,
		float salvageFraction, bool destroyed, bool isPlayer, Ship? sourceShip, Vector2 inheritVelocity)
	{
		if (quantity <= 0) return 0;
		
		var resRules = resourceType.GetResourceRules();
		var dropChance = Sim.Mode.GetNuggetDropChance(resRules, dropSource, salvageFraction, isPlayer, sourceShip);
		if (dropSource == NuggetDropSource.Part 
		    && dropChance < 1f && salvageFraction > 0f
		    && salvageFraction < 1f)
		{
			// Evaluate complete salvages and repairs
			// Only choose a complete repair if it
			// yields more nuggets than just a partial salvage
			var salvageTotal = quantity * dropChance;
			var fullDropChance = Sim.Mode.GetNuggetDropChance(resRules, dropSource, 1f, isPlayer, sourceShip);
			var repairCost = Sim.Mode.GetRepairCost(resRules, quantity, 1f - salvageFraction, isPlayer);
			var repairTotal = quantity * fullDropChance - repairCost;
			if (repairTotal > salvageTotal)
			{
				quantity -= repairCost;
				dropChance = fullDropChance;
			}
		}

		// A chance of zero or less drops nothing, even after the repair check.
		if (dropChance <= 0f) return 0;
		
		if (dropChance < 1f)
		{
			if (isPlayer && !destroyed)
			{
				// No randomness involved for player-built parts
				quantity = (int)Mathx.Ceiling(quantity * dropChance);
			}
			else
			{
				// n keeps the starting quantity so decrements do not shorten the loop; each unit
				// survives when the random value is at most the chance.
				for (int n = quantity, i = 0; i < n; i++)
				{
					if (Sim.Rand.Single() > dropChance)
					{
						quantity--;
					}
				}
			}
		}

		// destroyed becomes the boost flag, so only destroyed sources scatter their nuggets.
		DropNuggets(resourceType, quantity, worldRect, inheritVelocity, destroyed, isPlayer);

		return quantity;
	}

	/// <summary>
	/// Drops the whole quantity as nuggets of at most MaxPerNugget each, at random points inside
	/// the world rect, moving with the given velocity. A boost scatters them outwards, as from a
	/// destroyed part. A player's nuggets are marked salvageable, as refunds of construction are.
	/// </summary>
	public void DropNuggets(ID<ResourceRules> resourceType, int quantity, RotRect worldRect,
		Vector2 inheritVelocity, bool addBoost, bool isPlayer)
	{
		// Example: 25 units with MaxPerNugget 10 become nuggets of 10, 10 and 5.
		var maxPerNugget = resourceType.GetResourceRules().MaxPerNugget;
		var flags = isPlayer ? NuggetFlags.Salvageable : NuggetFlags.None;
		while (quantity > 0)
		{
			var amount = Mathx.Min(maxPerNugget, quantity);
			var velocity = inheritVelocity;
			if (addBoost)
				velocity += Sim.Rand.Direction().Vector * (Sim.Rand.Single() * Rules.DropBoostSpeed);
			// Each nugget gets its own random point in the rect and random direction.
			AddNugget(new Nugget(resourceType, amount, Sim.Rand.PointInside(worldRect), Sim.Rand.Direction(), flags, velocity));
			quantity -= amount;
		}
	}
	#endregion

	#region Exploitation Checks
	/// <summary>
	/// Predicts the drop for a part type without running any randomness. The part's own share is
	/// floored alone, then underlying parts are added through recursion with implicitRepair false,
	/// so the repair choice is made once, at the top level, over the combined resources.
	/// </summary>
	public int GetExpectedResourceDrop(ID<ResourceRules> resourceType, PartRules part,
		float salvageFraction,
		bool builtByPlayer,
		bool includeUnderlying,
		Ship? sourceShip,
		bool implicitRepair = true)
	{
		if (part is null) throw new ArgumentNullException(nameof(part));
		
		var partResource = part.ResourcesMinusUnderlying.GetCount(resourceType);
		var dropChance = Sim.Mode.GetNuggetDropChance(resourceType.GetResourceRules(), NuggetDropSource.Part, salvageFraction, builtByPlayer, sourceShip);
		int r = (int)Mathx.Floor(partResource * dropChance);

		if (includeUnderlying)
		{
			if (part.UnderlyingPart != default)
			{
				var underlying = part.ShipRules.PartsByID[part.UnderlyingPart];
				// The underlying part is treated as healthier than the top part:
				// DestroyedPartHealthFraction 0.5 and salvageFraction 0.4 give Lerp(0.5, 1, 0.4) =
				// 0.7.
				var underlyingFraction = Mathx.Lerp(
					part.DestroyedPartHealthFraction, 1f, salvageFraction);
				r += GetExpectedResourceDrop(resourceType, underlying, 
					underlyingFraction, builtByPlayer, includeUnderlying, sourceShip, implicitRepair: false);
			}
			else if (part.UnderlyingPartPerTile != default)
			{
				var underlying = part.ShipRules.PartsByID[part.UnderlyingPartPerTile];
				var underlyingFraction = Mathx.Lerp(
					part.DestroyedPartHealthFraction, 1f, salvageFraction);
				var underlyingPerTile = GetExpectedResourceDrop(resourceType, underlying, 
					underlyingFraction, builtByPlayer, includeUnderlying, sourceShip, implicitRepair: false);
				// Per-tile underlying parts are counted once per tile of the unrotated size, so a
				// 2 by 3 part multiplies by 6.
				var size = part.GetPhysicalSize(0);
				var underlyingTotal = underlyingPerTile * (size.X * size.Y);
				r += underlyingTotal;
			}
		}

		// Mirrors the repair choice in DropNuggets and keeps whichever of salvage or repair yields
		// more.
		if (implicitRepair && salvageFraction < 1f && dropChance < 1f)
		{
			var resources = includeUnderlying ? part.ResourcesByType.GetCount(resourceType) : partResource;
			var fullDropChance = Sim.Mode.GetNuggetDropChance(resourceType.GetResourceRules(), NuggetDropSource.Part, 1f, builtByPlayer, sourceShip);
			var repairCost = Sim.Mode.GetRepairCost(resourceType.GetResourceRules(), resources, 1f - salvageFraction, builtByPlayer);
			var repairResources = (int)Mathx.Floor(resources * fullDropChance) - repairCost;
			r = Mathx.Max(r, repairResources);
		}
		
		return r;
	}

	/// <summary>
	/// Same estimate for a placed part, with salvageFraction from its state: health 30 plus salvage
	/// damage 10 over max 80 gives 0.5, clamped to 0..1. A part under construction yields exactly
	/// its stored resources plus any underlying parts, with no repair.
	/// </summary>
	public int GetExpectedResourceDrop(ID<ResourceRules> resourceType,
		Part part,
		bool includeUnderlying,
		bool implicitRepair = true
		)
	{
		if (part is null) throw new ArgumentNullException(nameof(part));
		
		var rules = part.Rules;
		var salvageFraction =
			Mathx.Clamp01((part.Health + part.SalvageDamage) / (float)part.Rules.MaxHealth);
		var builtByPlayer = part.Flags.HasFlag(PartFlags.BuiltByPlayer);
		
		int r;
		int partResource;
		
		if (part.IsUnderConstruction)
		{
			var tracker = PartConstructionTracker.GetConstructionTracker(part);
			r = tracker.GetStoredResources(resourceType);
			partResource = 0;
			
			implicitRepair = false;
		}
		else
		{
			partResource = rules.ResourcesMinusUnderlying.GetCount(resourceType);
			var dropChance = Sim.Mode.GetNuggetDropChance(resourceType.GetResourceRules(), 
				NuggetDropSource.Part, salvageFraction, builtByPlayer, part.Ship);
			r = (int)Mathx.Floor(partResource * dropChance);
		}

		if (includeUnderlying)
		{
			if (rules.UnderlyingPart != default)
			{
				var underlying = rules.ShipRules.PartsByID[rules.UnderlyingPart];
				var underlyingFraction = Mathx.Lerp(
					rules.DestroyedPartHealthFraction, 1f, salvageFraction);
				r += GetExpectedResourceDrop(resourceType, underlying, 
					underlyingFraction, builtByPlayer, includeUnderlying, part.Ship, implicitRepair: false);
			}
			else if (rules.UnderlyingPartPerTile != default)
			{
				var underlying = rules.ShipRules.PartsByID[rules.UnderlyingPartPerTile];
				var underlyingFraction = Mathx.Lerp(
					rules.DestroyedPartHealthFraction, 1f, salvageFraction);
				var underlyingPerTile = GetExpectedResourceDrop(resourceType, underlying, 
					underlyingFraction, builtByPlayer, includeUnderlying, part.Ship, implicitRepair: false);
				// Uses the part's rotation, so the tile count matches its placed footprint.
				var size = rules.GetPhysicalSize(part.Rotation);
				var underlyingTotal = underlyingPerTile * (size.X * size.Y);
				r += underlyingTotal;
			}
		}

		// Unlike the rules overload, this applies whenever salvageFraction is below 1, without
		// checking the drop chance.
		if (implicitRepair && salvageFraction < 1f)
		{
			var resources = includeUnderlying ? rules.ResourcesByType.GetCount(resourceType) : partResource;
			var fullDropChance = Sim.Mode.GetNuggetDropChance(resourceType.GetResourceRules(), 
				NuggetDropSource.Part, 1f, builtByPlayer, part.Ship);
			var repairCost = Sim.Mode.GetRepairCost(resourceType.GetResourceRules(), resources, 1f - salvageFraction, builtByPlayer);
			var repairResources = (int)Mathx.Floor(resources * fullDropChance) - repairCost;
			r = Mathx.Max(r, repairResources);
		}
		
		return r;
	}

	/// <summary>
	/// A door under construction returns its stored resources; otherwise the drop uses fraction 1.
	/// First throws if the door's resources list lacks the type.
	/// </summary>
	public int GetExpectedResourceDrop(ID<ResourceRules> resourceType,
		Door door)
	{
		if (door is null) throw new ArgumentNullException(nameof(door));
		
		var rules = door.Rules;
		var builtByPlayer = door.Flags.HasFlag(DoorFlags.BuiltByPlayer);

		if (door.IsUnderConstruction)
		{
			var tracker = DoorConstructionTracker.GetConstructionTracker(door);
			return tracker.GetStoredResources(resourceType);
		}
		
		var partResource = rules.Resources.First(r => r.ID == resourceType).Amount;
		var dropChance = Sim.Mode.GetNuggetDropChance(
			resourceType.GetResourceRules(), NuggetDropSource.Part, 1f, builtByPlayer, door.Ship);
		return (int)Mathx.Floor(partResource * dropChance);
	}
	#endregion

	#region Interface/Callbacks
	/// <summary>
	/// Takes the nugget out of the per-frame update list.
	/// </summary>
	void Nugget.ISimNuggetManagerMembers.ConvertToStatic(Nugget nugget)
	{
		var removed = _dynamicNuggets.Remove(nugget);
	}
	/// <summary>
	/// Puts the nugget back into the per-frame update list.
	/// </summary>
	void Nugget.ISimNuggetManagerMembers.ConvertToDynamic(Nugget nugget)
	{
		_dynamicNuggets.Add(nugget);
	}
	/// <summary>
	/// Rebuilds the nugget's quad in place, in the batch of the cell recorded when it was added.
	/// </summary>
	void Nugget.ISimNuggetManagerMembers.OnQuantityChanged(Nugget nugget)
	{
		var batch = _batches[((INuggetMembers)nugget).BatchCell];
		ref var quad = ref batch.GetQuad(nugget);
		nugget.InitializeQuad(Sim, out quad);
	}
	#endregion

	#region Simulation
	/// <summary>
	/// Slots the manager writes on each nugget: Index in _nuggets, BatchIndex in its batch, and
	/// BatchCell as the batch key; both indices become -1 on removal.
	/// </summary>
	public interface INuggetMembers
	{
		int Index { get; set; }
		int BatchIndex { get; set; }
		IntVector2 BatchCell { get; set; }

		void UpdateDynamic(float t, float dt);
		void FixedUpdateDynamic(float dt);
	}

	protected override void Update(SceneRoot root)
	{
		// Passes the fixed updater's TValue and the frame delta to each moving nugget.
		var t = Sim.FixedUpdater.TValue;
		var dt = (float)Sim.Clock.DeltaTime;
		for (int i = 0; i < _dynamicNuggets.Count; i++)
		{
			((INuggetMembers)_dynamicNuggets[i]).UpdateDynamic(t, dt);
		}
	}

	protected override void FixedUpdate(Halfling.Timing.FixedUpdater fixedUpdater, 
		SceneRoot root)
	{
		// Every moving nugget advances by the fixed interval.
		var dt = (float)Sim.FixedUpdater.Interval;
		for (int i = 0; i < _dynamicNuggets.Count; i++)
		{
			((INuggetMembers)_dynamicNuggets[i]).FixedUpdateDynamic(dt);
		}
	}
	#endregion
}
