/*
 * Keeps the roof decals placed on a ship's cell grid in four indexes that must agree: a per-cell
 * map for point lookups, a map keyed by each decal's top-left location for counting, enumeration
 * and saving, and a spatial tree plus its removal keys for shape queries. AddDecal and RemoveDecal
 * update all four together, raising the "-ing" events before the change and the "-ed" events after
 * it. A decal holds a render primitive only while a ship part touches its footprint inflated by
 * one cell, and the part handlers create or dispose primitives as parts come and go. Mirror
 * queries reflect a decal across each enabled paint axis and report which reflections are actually
 * placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Paint
{
	internal partial class DecalsManager : SimpleShipComponent, IEnumerable<Decal>
	{
		/// <summary>
		/// Each add or remove raises its own pair of events, so Clear or CopyDecalsFrom raise one
		/// Changing/Changed pair per decal rather than one for the whole batch.
		/// </summary>
		public event Action<Decal> DecalAdding;
		public event Action<Decal> DecalAdded;
		public event Action<Decal> DecalRemoving;
		public event Action<Decal> DecalRemoved;
		public event EventHandler<EventArgs> DecalsChanging;
		public event EventHandler<EventArgs> DecalsChanged;

		public ShipRoofRules Rules => Ship.Rules.Roofs;

		/// <summary>
		/// Looks up by any covered cell, not just the top-left, so a decal spanning several cells
		/// is returned for each of them; empty cells give null.
		/// </summary>
		public Decal? this[IntVector2 loc] =>
			_decalsByCell.TryGetValue(loc, out var found) 
				? found.Decal 
				: (Decal?)null;

		public Decal? this[int x, int y] =>
			this[new IntVector2(x, y)];

		private readonly PrimitiveManager<Quad>[] _decalQuads;

		/// <summary>
		/// Every cell in a footprint maps to the same DecalState, so a 2x3 decal has six entries
		/// here but one in each of the other indexes.
		/// </summary>
		private readonly Dictionary<IntVector2, DecalState> _decalsByCell =new Dictionary<IntVector2, DecalState>();
		/// <summary>
		/// One entry per decal keyed by Location, which is why Count reads this map; enumeration,
		/// saving and copying follow its sorted key order.
		/// </summary>
		private readonly SortedDictionary<IntVector2, DecalState> _decalsByTopLeft = new SortedDictionary<IntVector2, DecalState>();
		private readonly GeoTree<DecalState, Rect> _decalsTree = new GeoTree<DecalState, Rect>();
		/// <summary>
		/// The tree removes entries only by the key AddGetKey returned, so that key is kept per
		/// state; DecalState has no equality override, so lookup is by reference.
		/// </summary>
		private readonly Dictionary<DecalState, int> _decalsTreeKeys = new Dictionary<DecalState, int>();

		public int Count => _decalsByTopLeft.Count;

		public DecalsManager(Ship ship, PrimitiveManager<Quad>[] decalQuads) 
			: base(ship)
		{
			if (decalQuads == null) throw new ArgumentNullException(nameof(decalQuads));
			_decalQuads = decalQuads;

			ship.Parts.PartAdded += OnPartAdded;
			ship.Parts.PartRemoved += OnPartRemoved;
		}

		public void Clear()
		{
			// Keys are copied first because RemoveDecal deletes from _decalsByTopLeft, and
			// changing it mid-enumeration would throw.
			using var list = TempList<IntVector2>.Alloc();
			foreach (var i in _decalsByTopLeft.Keys)
				list.Add(i);

			foreach (var i in list)
				RemoveDecal(i);
		}

		public Decal[] GetSaveData()
		{
			using var list = TempList<Decal>.Alloc();

			foreach (var decalState in _decalsByTopLeft.Values)
			{
				// A decal is saved only if a built part or a blueprint part lies within its
				// footprint inflated by one cell; decals with nothing nearby are dropped from the
				// save.
				var rect = decalState.Decal.GetRect(Ship.Rules).Inflate(1);

				if (Ship.Parts.HasPartAt(rect) || Ship.BlueprintParts.HasPartAt(rect))
					list.Add(decalState.Decal);
			}

			return list.ToArray();
		}

		public void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null) throw new ArgumentNullException(nameof(reader));

			// Reads the same "Decals" path that WriteTo writes.
			var decals = reader.ReadFromPath<Decal[]>("Decals");

			LoadSaveData(decals);
		}

		public void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null) throw new ArgumentNullException(nameof(writer));
			writer.WriteToPath("Decals", GetSaveData());
		}

		public void AddDecal(Decal decal, bool replaceExisting = false)
		{
			var roofDecalInfo = Rules.RoofDecals[decal.ID];
			// Footprint size comes from the rules entry for the ID and depends on Rotation.
			var rect = new IntRect(decal.Location, roofDecalInfo.GetSize(decal.Rotation));

			// Checked before any event or change, so a rejected add leaves every index untouched
			// and raises nothing.
			if (!replaceExisting && HasDecalAt(rect))
				throw new ArgumentException("A decal already covers part of this decal's footprint.", nameof(decal));

			DecalAdding?.Invoke(decal);
			DecalsChanging?.Invoke(this, EventArgs.Empty);

			// This single state object is shared by every index entry for the decal.
			var state = new DecalState(decal);

			// Create the decal's primitive if it has one
			if (Ship.Parts.HasPartAt(rect.Inflate(1, 1)))
			{
				CreatePrimitive(state);
			}

			// Mark all the squares covered by it
			for (var row = rect.Top; row < rect.Bottom; row++)
				for (var col = rect.Left; col < rect.Right; col++)
				{
					var loc = new IntVector2(col, row);
					// With replaceExisting, any decal overlapping this cell is removed first.
					// Without it, an occupied footprint was already rejected above, before any
					// change or event.
					if (replaceExisting)
						RemoveDecal(loc);

					// Dictionary.Add throws on a duplicate key; the cell is free here because the
					// earlier check passed or the removal above cleared it.
					_decalsByCell.Add(loc, state);
				}

			// Add to the top left place
			_decalsByTopLeft.Add(decal.Location, state);

			var key = _decalsTree.AddGetKey(state, rect);
			_decalsTreeKeys.Add(state, key);

			DecalAdded?.Invoke(decal);
			DecalsChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// loc may be any cell the decal covers; returns false without events when the cell is
		/// empty.
		/// </summary>
		public bool RemoveDecal(IntVector2 loc)
		{
			if (!_decalsByCell.TryGetValue(loc, out var state)) 
				return false;

			DecalRemoving?.Invoke(state.Decal);
			DecalsChanging?.Invoke(this, EventArgs.Empty);

			// Get rid of primitive if it had one
			if (state.Primitive != null)
			{
				state.Primitive.Dispose();
				state.Primitive = null;
			}

			// Unmark all the squares covered by it
			var roofDecalInfo = Rules.RoofDecals[state.Decal.ID];
			// The footprint is recomputed from the rules, so it must match the size used when the
			// decal was added or cells would be left behind.
			var rect = new IntRect(state.Decal.Location, roofDecalInfo.GetSize(state.Decal.Rotation));
			for (var row = rect.Top; row < rect.Bottom; row++)
				for (var col = rect.Left; col < rect.Right; col++)
					_decalsByCell.Remove(new IntVector2(col, row));

			// Remove from the tree
			_decalsByTopLeft.Remove(state.Decal.Location);
			var key = _decalsTreeKeys[state];
			_decalsTreeKeys.Remove(state);
			_decalsTree.Remove(key);

			DecalRemoved?.Invoke(state.Decal);
			DecalsChanged?.Invoke(this, EventArgs.Empty);
			return true;
		}

		/// <summary>
		/// Copies through AddDecal, so without replaceExisting an overlap throws partway and leaves
		/// the decals copied so far in place; onlyNeeded keeps only decals whose inflated footprint
		/// touches one of this ship's parts.
		/// </summary>
		public void CopyDecalsFrom(DecalsManager decals, bool replaceExisting = false, bool onlyNeeded = false)
		{
			if (onlyNeeded)
			{
				foreach (var state in decals._decalsByTopLeft.Values)
				{
					var roofDecalInfo = Rules.RoofDecals[state.Decal.ID];
					var rect = new IntRect(state.Decal.Location, roofDecalInfo.GetSize(state.Decal.Rotation));

					if (Ship.Parts.HasPartAt(rect.Inflate(1, 1)))
						AddDecal(state.Decal, replaceExisting);
				}
			}
			else
			{
				foreach (var state in decals._decalsByTopLeft.Values)
					AddDecal(state.Decal, replaceExisting);
			}
		}

		public bool HasDecalAt(IntVector2 loc, Predicate<Decal> condition = null) => 
			_decalsByCell.TryGetValue(loc, out var found) 
			&& (condition == null || condition.Invoke(found.Decal));

		public bool HasDecalAt(int row, int column, Predicate<Decal> condition = null) =>
			HasDecalAt(new IntVector2(row, column), condition);

		/// <summary>
		/// Stops at the first matching cell; an empty rect returns false.
		/// </summary>
		public bool HasDecalAt(IntRect rect, Predicate<Decal> condition = null)
		{
			for (var x = rect.Left; x < rect.Right; x++)
			for (var y = rect.Top; y < rect.Bottom; y++)
			{
				if (HasDecalAt(x, y, condition))
					return true;		
			}

			return false;
		}

		public bool HasExactDecal(Decal d)
		{
			if (!_decalsByTopLeft.TryGetValue(d.Location, out var found))
				return false;

			// Only a decal anchored at the same top-left counts; one merely covering that cell
			// does not.
			return d == found.Decal;
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

		/// <summary>
		/// Enumerates lazily, so adding or removing decals during the loop throws.
		/// </summary>
		public IEnumerator<Decal> GetEnumerator()
		{
			foreach (DecalState decalState in _decalsByTopLeft.Values)
				yield return decalState.Decal;
		}

		/// <summary>
		/// Converts world to ship-local coordinates, then to a cell, then uses the cell indexer.
		/// </summary>
		public Decal? GetDecalUnderWorldPoint(Vector2 worldPoint) =>
			GetDecalUnderShipPoint(Ship.TransformPointFromWorld(worldPoint));

		public Decal? GetDecalUnderShipPoint(Vector2 shipPoint) =>
			this[Ship.GetCellFromShipLoc(shipPoint)];

		public bool IntersectsWithLocalShape<T>(T localShape) where T:IShapeMethods<Rect> =>
			_decalsTree.HasIntersectsWith(localShape);

		public IEnumerable<Decal> FindIntersectsWithLocalShape<T>(T localShape) where T:IShapeMethods<Rect> =>
			_decalsTree.FindIntersectsWith(localShape)
				       .Select(geo => geo.Object.Decal);

		public void FindIntersectsWithLocalShape<T>(T localShape, ICollection<Decal> found) where T : IShapeMethods<Rect>
		{
			if (found == null) throw new ArgumentNullException(nameof(found));

			// Pooled list, returned on dispose, so queries don't allocate.
			using var list = TempList<Geo<DecalState, Rect>>.Alloc();
			_decalsTree.FindIntersectsWith(localShape, list);

			for (var i = 0; i < list.Count; i++)
				found.Add(list[i].Object.Decal);
		}

		public bool IntersectsWithWorldShape<T>(T worldShape) where T : IShape, IShapeMethods<Rect>
		{
			var locShape = Ship.TransformShapeFromWorld(worldShape);
			return IntersectsWithLocalShape(locShape);
		}

		public IEnumerable<Decal> FindIntersectsWithWorldShape<T>(T worldShape) where T : IShape, IShapeMethods<Rect>
		{
			var locShape = Ship.TransformShapeFromWorld(worldShape);
			return FindIntersectsWithLocalShape(locShape);
		}

		public void FindIntersectsWithWorldShape<T>(T worldShape, ICollection<Decal> found) where T : IShape, IShapeMethods<Rect>
		{
			var locShape = Ship.TransformShapeFromWorld(worldShape);
			FindIntersectsWithLocalShape(locShape, found);
		}

		/// <summary>
		/// Skips the selected decal itself and other IDs; &amp;&amp; binds tighter than ||, so
		/// without dontCheckOrientation both Rotation and FlipX must match.
		/// </summary>
		public IEnumerable<Decal> GetDecalsMatchingSelection(Decal selectedDecal, bool dontCheckOrientation)
		{
			foreach (DecalState decalState in _decalsByTopLeft.Values)
			{
				var decal = decalState.Decal;
				if (decal == selectedDecal || decal.ID != selectedDecal.ID)
					continue;

				if(dontCheckOrientation || decal.Rotation == selectedDecal.Rotation && decal.FlipX == selectedDecal.FlipX)
					yield return decal;
			}
		}

		public IEnumerable<Decal> GetMirroredDecals(Decal decal, bool exactMirror = false)
		{
			foreach (var pair in GetMirroredDecalsAxes(decal, exactMirror))
				yield return pair.Item1;
		}

		/// <summary>
		/// Each enabled axis reflects every node gathered so far, including reflections from
		/// earlier axes, so with all four axes on there are up to 16 nodes and at most 15 yielded
		/// reflections. Results are lazy and empty when paint mirroring is disabled.
		/// </summary>
		public IEnumerable<(Decal, MirrorAxis)> GetMirroredDecalsAxes(Decal decal, bool exactMirror = false)
		{
			if (!Ship.Metadata.PaintMirrorEnabled)
				yield break;

			using var nodes = TempHashSet<(Decal, MirrorAxis) >.Alloc();
			// Seeds with the input decal under no axis, so the first enabled axis reflects it
			// alone.
			nodes.Add((decal, (MirrorAxis)0));

			// With exactMirror a decal equal to the candidate must be anchored at its top-left;
			// otherwise the decal covering the candidate's location must equal it.
			bool TryMake(Decal d, out Decal found)
			{
				if (exactMirror && HasExactDecal(d))
				{
					found = d;
					return true;
				}

				found = d;
				return !exactMirror && this[d.Location] == d;
			}

			if ((Ship.Metadata.PaintMirrorAxis & MirrorAxis.Vertical) != 0)
			{
				// Snapshot, because nodes grows inside this loop.
				using var startedNodes = TempList<(Decal, MirrorAxis)>.Alloc(nodes);

				foreach ((Decal, MirrorAxis) pair in startedNodes)
				{
					var currentDecal = pair.Item1;
					var currentAxes = pair.Item2;

					var mirrored = currentDecal.MirrorX(Ship.Rules, Ship.Metadata.GetPaintCenterlineX());
					var total = currentAxes | MirrorAxis.Vertical;
					// Added even when nothing is placed there, so later axes also reflect unplaced
					// positions.
					nodes.Add((mirrored, total));

					if (!TryMake(mirrored, out var found))
						continue;

					yield return (found, total);
				}
			    
			}

			// Same step as the vertical axis, reflecting across the horizontal centerline.
			if ((Ship.Metadata.PaintMirrorAxis & MirrorAxis.Horizontal) != 0)
			{
				using var startedNodes = TempList<(Decal, MirrorAxis)>.Alloc(nodes);

				foreach ((Decal, MirrorAxis) pair in startedNodes)
				{
					var currentDecal = pair.Item1;
					var currentAxes = pair.Item2;
					var mirrored = currentDecal.MirrorY(Ship.Rules, Ship.Metadata.GetPaintCenterlineY());
					var total = currentAxes | MirrorAxis.Horizontal;
					nodes.Add((mirrored, total));

					if (!TryMake(mirrored, out var found))
						continue;

					yield return (found, total);
				}
			}

			// Same step for the NE-SW diagonal.
			if ((Ship.Metadata.PaintMirrorAxis & MirrorAxis.DiagonalNESW) != 0)
			{
				using var startedNodes = TempList<(Decal, MirrorAxis)>.Alloc(nodes);

				foreach ((Decal, MirrorAxis) pair in startedNodes)
				{
					var currentDecal = pair.Item1;
					var currentAxes = pair.Item2;
					var mirrored = currentDecal.MirrorNESW(Ship.Rules, Ship.Metadata.GetPaintCenterlineNESW());
					var total = currentAxes | MirrorAxis.DiagonalNESW;
					nodes.Add((mirrored, total));

					if (!TryMake(mirrored, out var found))
						continue;

					yield return (found, total);
				}
			}
			
			// Same step for the NW-SE diagonal.
			if ((Ship.Metadata.PaintMirrorAxis & MirrorAxis.DiagonalNWSE) != 0)
			{
				using var startedNodes = TempList<(Decal, MirrorAxis)>.Alloc(nodes);

				foreach ((Decal, MirrorAxis) pair in startedNodes)
				{
					var currentDecal = pair.Item1;
					var currentAxes = pair.Item2;
					var mirrored = currentDecal.MirrorNWSE(Ship.Rules, Ship.Metadata.GetPaintCenterlineNWSE());
					var total = currentAxes | MirrorAxis.DiagonalNWSE;
					nodes.Add((mirrored, total));

					if (!TryMake(mirrored, out var found))
						continue;

					yield return (found, total);
				}
			}
		}

		#region Event Handlers

		private void OnPartAdded(Part part)
		{
			// A part affects decals whose cells lie in its rect inflated by one cell, matching the
			// proximity test used by AddDecal.
			var rect = part.Rect.Inflate(1, 1);

			for (var row = rect.Top; row < rect.Bottom; row++)
			for (var col = rect.Left; col < rect.Right; col++)
			{
				// Decals that already have a primitive are skipped, so a decal spanning several
				// scanned cells is handled once.
				if (!_decalsByCell.TryGetValue(new IntVector2(col, row), out var decalState) 
				    || decalState.Primitive != null)
					continue;

				CreatePrimitive(decalState);
			}
		}

		private void OnPartRemoved(Part part)
		{
			// The set collects each nearby decal once, however many of its cells fall in the
			// scanned area.
			using var set = TempHashSet<DecalState>.Alloc();
			var rect = part.Rect.Inflate(1, 1);

			for (var row = rect.Top; row < rect.Bottom; row++)
			for (var col = rect.Left; col < rect.Right; col++)
			{
				if (!_decalsByCell.TryGetValue(new IntVector2(col, row), out var decalState) 
				    || decalState.Primitive == null)
					continue;

				set.Add(decalState);
			}

			foreach (var decalState in set)
			{
				var roofDecalInfo = Rules.RoofDecals[decalState.Decal.ID];
				var decalRect = new IntRect(decalState.Decal.Location, roofDecalInfo.GetSize(decalState.Decal.Rotation));

				// Keeps the primitive while any part is still within one cell of the footprint.
				if (Ship.Parts.HasPartAt(decalRect.Inflate(1, 1)))
					continue;

				decalState.Primitive!.Dispose();
				decalState.Primitive = null;
			}
		}

		/// <summary>
		/// Mutable holder for one placed decal; the Decal value is fixed and Primitive is null
		/// whenever no part is nearby.
		/// </summary>
		private class DecalState
		{
			public readonly Decal Decal;
			public ManagedPrimitive<Quad> Primitive;

			public DecalState(Decal decal)
			{
				Decal = decal;
			}
		}

		#endregion
	}
}
