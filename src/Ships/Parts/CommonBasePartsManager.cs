using Garvetix.Data;
using Garvetix.Ships.Blueprints;
using Halfling;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Halfling.IO;
using Halfling.Pooling;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts
{
	internal abstract partial class CommonBasePartsManager<TPart>
		: SimpleShipComponent, IEnumerable<TPart>
		where TPart : CommonBasePart
	{
		#region Static

		public interface ICommonBasePartMembers
		{
			Ship Ship { set; }

			void OnShipActivated();
			void OnShipDeactivated();
			void OnAdjacentPartAdded(CommonBasePart adjPart);
			void OnAdjacentPartRemoved(CommonBasePart adjPart);
		}

		#endregion

		#region Fields

		private readonly List<TPart> _orderedParts = new List<TPart>();
		private readonly Dictionary<IntVector2, TPart> _partsByCell = new Dictionary<IntVector2, TPart>();
		private readonly Dictionary<ID<PartCategory>, HashSet<TPart>> _partsByCategory
			 = new Dictionary<ID<PartCategory>, HashSet<TPart>>();
		private readonly Dictionary<(ID<ProhibitCategory> Category, IntVector2 Cell), int> _prohibitCounts
			 = new Dictionary<(ID<ProhibitCategory> Category, IntVector2 Cell), int>();
		private readonly GeoTree<TPart, Rect> _partsTree = new GeoTree<TPart, Rect>();
		private readonly Dictionary<TPart, int> _partsTreeKeys = new Dictionary<TPart, int>();
		private readonly Dictionary<(IntVector2, IntVector2), List<TPart>> _virtualInternalCells = new Dictionary<(IntVector2, IntVector2), List<TPart>>();

		private TempList<IntVector2> _convexHull;
		private IntRect? _cachedBoundingRect;
		private Circle? _cachedBoundingCircle;
		private IntRect? _cachedDiagonalBounds;
		private Vector2? _cachedWorldCenter;
		private Circle? _cachedWorldCircle;

		#endregion

		#region Properties

		public int Count => _orderedParts.Count;
		[MemberNotNullWhen(true, nameof(BoundingCircle), nameof(BoundingRect), nameof(DiagonalBounds), nameof(DiagonalBoundingRect))]
		public bool HasParts => Count > 0;
		public TPart this[IntVector2 cell, PartRectType rectToCheck = PartRectType.Normal]
		{
			get
			{
				// A cell found in the map but outside the part's physical rect counts as empty in
				// Physical mode.
				if( _partsByCell.TryGetValue( cell, out var part ) )
					switch( rectToCheck )
					{
						case PartRectType.Normal:
							return part;
						case PartRectType.Physical:
							return part.PhysicalRect.Contains( cell ) ? part : null;
						default:
							throw new NotSupportedException( $"Unknown PartRectType '{rectToCheck}'." );
					}
				else
					return null;
			}
		}
		public TPart this[int column, int row, PartRectType rectToCheck = PartRectType.Normal]
			=> this[new IntVector2( column, row ), rectToCheck];
		public TPart this[int index] => _orderedParts[index];
		public IntRect? BoundingRect => _cachedBoundingRect ??= CalculateBoundingRect();
		public Circle? BoundingCircle => _cachedBoundingCircle ??= CalculateBoundingCircle();
		public IntRect? DiagonalBounds => _cachedDiagonalBounds ??= CalculateDiagonalBounds();
		public RotRect? DiagonalBoundingRect
		{
			get
			{
				if( DiagonalBounds is IntRect bounds )
				{
					// Diagonal bounds live in a space scaled by 1/√2 and rotated 45°; multiplying
					// by √2 and rotating back gives local coordinates.
					float sqrtTwo = 1.4142135f;
					float left = bounds.Left * sqrtTwo;
					float top = bounds.Top * sqrtTwo;
					float right = bounds.Right * sqrtTwo;
					float bottom = bounds.Bottom * sqrtTwo;
					return Rect.FromEdges( left, top, right, bottom ).RotateAroundOrigin( (float) Direction.DownRight );
				}
				else
					return null;
			}
		}

		/// <summary>
		/// Cached until the world transform or the part set changes; the handlers clear it.
		/// </summary>
		public Circle WorldBoundingCircle => _cachedWorldCircle ??= new Circle( WorldCenter, WorldBoundingRadius );

		/// <summary>
		/// Bounding circle like <see cref="WorldBoundingCircle"/>, but calculated fresh each time.
		/// </summary>
		public Circle DetWorldBoundingCircle => new Circle( DetWorldCenter, WorldBoundingRadius );

		public float BoundingRadius => BoundingCircle?.Radius ?? 0;

		public float WorldBoundingRadius => BoundingRadius * Ship.UniformScale;

		public float Mass { get; private set; }

		public Vector2 LocalCenter => BoundingCircle?.Center ?? Vector2.Zero;

		public Vector2 WorldCenter => _cachedWorldCenter ??= Ship.TransformPointToWorld( LocalCenter );

		public Vector2 DetWorldCenter => Ship.DetTransformPointToWorld( LocalCenter );

		public int TotalMoneyValue { get; private set; }

		public int TotalCrewCapacity { get; private set; }

		public int CommandPointsUsed { get; private set; }

		public int CommandPointsProvided { get; private set; }

		public int CommandPointsRemaining => CommandPointsProvided - CommandPointsUsed;

		#endregion

		#region Events

		public event Action<TPart> PartAdding;
		public event Action<TPart> PartAdded;
		public event Action<TPart> PartRemoving;
		public event Action<TPart> PartRemoved;
		public event EventHandler<EventArgs> PartsChanging;
		public event EventHandler<EventArgs> PartsChanged;
		public event Action<ID<ProhibitCategory>, IntVector2> ProhibitedCellAdded;
		public event Action<ID<ProhibitCategory>, IntVector2> ProhibitedCellRemoved;

		#endregion

		#region Init & Cleanup

		protected CommonBasePartsManager( Ship ship )
			: base( ship )
		{
			// The manager subscribes for the ship's lifetime; there is no matching unsubscribe.
			ship.WorldTransformChanged += OnWorldTransformChanged;
			ship.Activated += OnShipActivated;
			ship.Deactivated += OnShipDeactivated;
		}

		#endregion

		#region Methods

		public PartSaveData[] GetSaveData()
		{
			var saveData = new PartSaveData[Count];
			int i = 0;
			foreach( var part in this )
				saveData[i++] = new PartSaveData( part );
			return saveData;
		}

		/// <summary>
		/// Hashes in the _orderedParts order, so equal ships give equal strings no matter what
		/// order parts were added in.
		/// </summary>
		public string GetHashString()
		{
			using var hash = new HashWriter();
			var parts = GetSaveData();
			foreach( var part in parts )
			{
				hash.Write( (int) part.ID );
				hash.Write( part.Location );
				hash.Write( part.Rotation );
				hash.Write( part.FlipX );
			}
			return hash.ComputeHashString();
		}

		public void AddArbitraryMass( float mass ) => Mass += mass;

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		IEnumerator<TPart> IEnumerable<TPart>.GetEnumerator() => GetEnumerator();

		public List<TPart>.Enumerator GetEnumerator() => _orderedParts.GetEnumerator();

		public bool HasPart( TPart part )
		{
			if( part == null )
				throw new ArgumentNullException( nameof( part ) );
			return _partsByCell.TryGetValue( part.Location, out var other ) && part == other;
		}

		/// <summary>
		/// Returns true if there is a part at the specified cell whose specified collision rect contains the cell
		/// and which meets the optional condition.
		/// </summary>
		public bool HasPartAt( IntVector2 cell, PartRectType rectToCheck = PartRectType.Normal,
			Predicate<TPart> condition = null )
		{
			var part = this[cell, rectToCheck];
			return part != null && ( condition is null || condition( part ) );
		}

		/// <summary>
		/// Returns true if there is a part at the specified cell whose specified collision rect contains the cell
		/// and which meets the optional condition.
		/// </summary>
		public bool HasPartAt( int column, int row, PartRectType rectToCheck = PartRectType.Normal,
			Predicate<TPart> condition = null )
			=> HasPartAt( new IntVector2( column, row ), rectToCheck, condition );

		public bool HasPartAt( IntRect rect, PartRectType rectToCheck = PartRectType.Normal,
			Predicate<TPart> condition = null )
		{
			for( int col = rect.Left; col < rect.Right; col++ )
				for( int row = rect.Top; row < rect.Bottom; row++ )
					if( HasPartAt( col, row, rectToCheck, condition ) )
						return true;
			return false;
		}

		public bool HasPartAdjacentTo( IntRect rect, PartRectType rectToCheck = PartRectType.Normal,
			AdjacencyFlags adjacency = AdjacencyFlags.Sides )
		{
			foreach( var adjCell in rect.GetAdjacentCells( adjacency ) )
				if( this[adjCell, rectToCheck] != null )
					return true;
			return false;
		}

		public bool HasPartAdjacentTo( IntVector2 cell, PartRectType rectToCheck = PartRectType.Normal,
			AdjacencyFlags adjacency = AdjacencyFlags.Sides )
		{
			if( adjacency.HasFlag( AdjacencyFlags.TopLeft )
				&& this[new IntVector2( cell.X - 1, cell.Y - 1 ), rectToCheck] != null )
				return true;
			if( adjacency.HasFlag( AdjacencyFlags.Top )
				&& this[new IntVector2( cell.X, cell.Y - 1 ), rectToCheck] != null )
				return true;
			if( adjacency.HasFlag( AdjacencyFlags.TopRight )
				&& this[new IntVector2( cell.X + 1, cell.Y - 1 ), rectToCheck] != null )
				return true;
			if( adjacency.HasFlag( AdjacencyFlags.Right )
				&& this[new IntVector2( cell.X + 1, cell.Y ), rectToCheck] != null )
				return true;
			if( adjacency.HasFlag( AdjacencyFlags.BottomRight )
				&& this[new IntVector2( cell.X + 1, cell.Y + 1 ), rectToCheck] != null )
				return true;
			if( adjacency.HasFlag( AdjacencyFlags.Bottom )
				&& this[new IntVector2( cell.X, cell.Y + 1 ), rectToCheck] != null )
				return true;
			if( adjacency.HasFlag( AdjacencyFlags.BottomLeft )
				&& this[new IntVector2( cell.X - 1, cell.Y + 1 ), rectToCheck] != null )
				return true;
			if( adjacency.HasFlag( AdjacencyFlags.Left )
				&& this[new IntVector2( cell.X - 1, cell.Y ), rectToCheck] != null )
				return true;
			return false;
		}

		/// <summary>
		/// Returns the number of adjacent cells of the specified cell that are occupied by a part.
		/// </summary>
		public int CountPartsAdjacentTo( IntVector2 cell, PartRectType rectToCheck = PartRectType.Normal,
			AdjacencyFlags adjacency = AdjacencyFlags.Sides )
		{
			int count = 0;
			if( adjacency.HasFlag( AdjacencyFlags.TopLeft )
				&& this[new IntVector2( cell.X - 1, cell.Y - 1 ), rectToCheck] != null )
				count++;
			if( adjacency.HasFlag( AdjacencyFlags.Top )
				&& this[new IntVector2( cell.X, cell.Y - 1 ), rectToCheck] != null )
				count++;
			if( adjacency.HasFlag( AdjacencyFlags.TopRight )
				&& this[new IntVector2( cell.X + 1, cell.Y - 1 ), rectToCheck] != null )
				count++;
			if( adjacency.HasFlag( AdjacencyFlags.Right )
				&& this[new IntVector2( cell.X + 1, cell.Y ), rectToCheck] != null )
				count++;
			if( adjacency.HasFlag( AdjacencyFlags.BottomRight )
				&& this[new IntVector2( cell.X + 1, cell.Y + 1 ), rectToCheck] != null )
				count++;
			if( adjacency.HasFlag( AdjacencyFlags.Bottom )
				&& this[new IntVector2( cell.X, cell.Y + 1 ), rectToCheck] != null )
				count++;
			if( adjacency.HasFlag( AdjacencyFlags.BottomLeft )
				&& this[new IntVector2( cell.X - 1, cell.Y + 1 ), rectToCheck] != null )
				count++;
			if( adjacency.HasFlag( AdjacencyFlags.Left )
				&& this[new IntVector2( cell.X - 1, cell.Y ), rectToCheck] != null )
				count++;
			return count;
		}

		public IEnumerable<TPart> GetAdjacentParts( IntRect rect, PartRectType rectToCheck = PartRectType.Normal,
			AdjacencyFlags adjacency = AdjacencyFlags.Sides )
		{
			// Only suppresses consecutive repeats, so a part met again later around the rect can
			// be yielded twice.
			TPart prevPart = null;
			foreach( var adjCell in rect.GetAdjacentCells( adjacency ) )
			{
				var part = this[adjCell, rectToCheck];
				if( part != null && part != prevPart )
				{
					prevPart = part;
					yield return part;
				}
			}
		}

		public IEnumerable<(TPart Part, AdjacencyFlags Adjacency)> GetAdjacentPartsWithAdjacency(
			IntRect rect, PartRectType rectToCheck = PartRectType.Normal,
			AdjacencyFlags adjacency = AdjacencyFlags.Sides )
		{
			TPart prevPart = null;
			foreach( var (adjCell, adjFlag) in rect.GetAdjacentCellsWithAdjacency( adjacency ) )
			{
				var part = this[adjCell, rectToCheck];
				if( part != null && part != prevPart )
				{
					prevPart = part;
					yield return (part, adjFlag);
				}
			}
		}

		public TPart GetMatchingPart( CommonBasePart part )
			=> GetExactPart( part.Rules, part.Location, part.Rotation, part.FlipX );

		/// <summary>
		/// Returns the part placed exactly so (same rules, location, rotation and flip), or null.
		/// </summary>
		public TPart GetExactPart( PartRules rules, IntVector2 loc, int rot, bool flipX, PartRectType rectToCheck = PartRectType.Normal )
		{
			var part = this[rules.GetRect( rectToCheck, loc, rot, flipX ).Location, rectToCheck];
			return part != null && part.Location == loc && part.Rotation == rot && part.FlipX == flipX && part.Rules.MatchesID( rules.ID )
				? part : null;
		}

		/// <summary>
		/// Returns the part of these rules that covers exactly the rect, whatever its rotation and
		/// flip, or null.
		/// </summary>
		public TPart GetExactPart( PartRules rules, IntRect rect, PartRectType rectToCheck = PartRectType.Normal )
		{
			var part = this[rect.Location, PartRectType.Normal];
			return part != null && part.Rect == rect && part.Rules.MatchesID( rules.ID ) && ( rectToCheck != PartRectType.Physical || part.PhysicalRect.Contains( rect.Location ) )
				? part : null;
		}

		public TPart GetExactPart( PartInfo part, PartRectType rectToCheck = PartRectType.Normal )
			=> GetExactPart( part.Rules, part.Location, part.Rotation, part.FlipX, rectToCheck );

		/// <summary>
		/// The part that saved data names, or null; also null when its ID is no part of the ship's rules.
		/// </summary>
		public TPart GetExactPart( PartSaveData part, PartRectType rectToCheck = PartRectType.Normal )
			=> Ship.Rules.PartsByID.TryGetValue( part.ID, out var rules ) ? GetExactPart( rules, part.Location, part.Rotation, part.FlipX, rectToCheck ) : null;

		/// <summary>
		/// Returns true if the specified cell has at least one part's ProhibitRect over it.
		/// </summary>
		public bool IsProhibitedAt( ID<ProhibitCategory> category, IntVector2 cell )
			=> GetProhibitCount( category, cell ) > 0;

		/// <summary>
		/// Returns true if the specified cell has at least one part's ProhibitRect over it.
		/// </summary>
		public bool IsProhibitedAt( ID<ProhibitCategory> category, int column, int row )
			=> GetProhibitCount( category, new IntVector2( column, row ) ) > 0;

		/// <summary>
		/// Returns true if any of the cells in the specified rect are prohibited.
		/// </summary>
		public bool IsProhibitedAt( ID<ProhibitCategory> category, IntRect rect )
		{
			for( int col = rect.Left; col < rect.Right; col++ )
				for( int row = rect.Top; row < rect.Bottom; row++ )
					if( IsProhibitedAt( category, col, row ) )
						return true;
			return false;
		}

		public IEnumerable<(ID<ProhibitCategory>, IntVector2)> GetProhibitedCells()
			=> _prohibitCounts.Keys;

		public IEnumerable<TPart> GetPartsCausingProhibition( ID<ProhibitCategory> category, IntVector2 cell )
		{
			// Stops early once as many parts as the counter records have been found, which avoids
			// scanning every part.
			int remaining = GetProhibitCount( category, cell );
			if( remaining == 0 )
				yield break;

			foreach( var part in this )
				foreach( var rect in part.GetProhibitedRects( category ) )
					if( rect.Contains( cell ) )
					{
						yield return part;
						if( --remaining <= 0 )
							yield break;
					}
		}

		public TPart GetPartUnderWorldPoint( Vector2 worldPoint, PartRectType rectToCheck = PartRectType.Normal )
			=> GetPartUnderShipPoint( Ship.TransformPointFromWorld( worldPoint ), rectToCheck );

		public TPart GetPartUnderDetWorldPoint( Vector2 worldPoint, PartRectType rectToCheck = PartRectType.Normal )
			=> GetPartUnderShipPoint( Ship.DetTransformPointFromWorld( worldPoint ), rectToCheck );

		/// <summary>
		/// Takes a point in ship space and gets a part from it. No rotation multiplication necessary since ship
		/// space is independent of the ship's rotation. Use TransformPointFromWorld to convert points from world-space
		/// to ship space. This point will also not take into account the ship's relative scale in the world.
		/// </summary>
		/// <param name="shipPoint">Ship space point.</param>
		public TPart GetPartUnderShipPoint( Vector2 shipPoint, PartRectType rectToCheck = PartRectType.Normal )
			=> this[Ship.GetCellFromShipLoc( shipPoint ), rectToCheck];

		public IEnumerable<IntVector2> GetOccupiedCells( PartRectType rectType )
		{
			if( rectType != PartRectType.Normal )
				return _partsByCell.Keys.Where(
					cell => _partsByCell[cell].GetRect( rectType ).Contains( cell ) );
			else
				//Since we don't have to check rects if we use the normal rect, we can just return the dictionary
				//keys directly.
				return _partsByCell.Keys;
		}

		/// <summary>
		/// Gets all parts in this ship of the specified PartCategory read-only.
		/// </summary>
		public IReadOnlyCollection<TPart> GetPartsInCategory( ID<PartCategory> category )
		{
			// An unknown category gets an empty set registered and returned; the returned set is
			// live and changes as parts are added or removed.
			if( !_partsByCategory.TryGetValue( category, out var parts ) )
				_partsByCategory.Add( category, parts = new HashSet<TPart>() );
			return parts;
		}

		public IEnumerable<TPart> GetPartsInCategory( ID<PartCategory> category, Predicate<TPart> predicate )
		{
			if( predicate == null )
				throw new ArgumentNullException( nameof( predicate ) );
			if( _partsByCategory.TryGetValue( category, out var parts ) )
				foreach( var part in parts )
					if( predicate( part ) )
						yield return part;
		}

		/// <summary>
		/// Returns the number of parts in this ship of the specified PartCategory.
		/// </summary>
		public int CountPartsInCategory( ID<PartCategory> category )
		{
			if( _partsByCategory.TryGetValue( category, out var parts ) )
				return parts.Count;
			return 0;
		}

		/// <summary>
		/// Returns true if this ship has at least one part of the specified PartCategory.
		/// </summary>
		public bool HasPartsInCategory( ID<PartCategory> category )
		{
			return _partsByCategory.TryGetValue( category, out var parts ) && parts.Count > 0;
		}

		/// <summary>
		/// Returns true if this ship has at least one part of the specified PartCategory that matches the predicate.
		/// </summary>
		public bool HasPartsInCategory( ID<PartCategory> category, Predicate<TPart> predicate )
		{
			if( predicate == null )
				throw new ArgumentNullException( nameof( predicate ) );
			if( _partsByCategory.TryGetValue( category, out var parts ) )
				foreach( var part in parts )
					if( predicate( part ) )
						return true;
			return false;
		}

		/// <summary>
		/// Returns true if the ship has at least one part in each of the specified categories.
		/// </summary>
		public bool HasPartsInCategories( HashSet<ID<PartCategory>> categories )
		{
			if( categories == null )
				throw new ArgumentNullException( nameof( categories ) );
			foreach( var category in categories )
				if( !HasPartsInCategory( category ) )
					return false;
			return true;
		}

		/// <summary>
		/// Returns true if this ship has any parts that intersect with the specified shape in this ship's local
		/// space.
		/// </summary>
		public bool IntersectsWithLocalShape<T>( T localShape, Predicate<TPart> condition = null )
			where T : IShapeMethods<Rect>
		{
			if( condition == null )
				return _partsTree.HasIntersectsWith( localShape );
			else
				foreach( var geo in _partsTree.FindIntersectsWith( localShape ) )
					if( condition( geo.Object ) )
						return true;
			return false;
		}

		/// <summary>
		/// Finds all parts that intersect with the specified shape in this ship's local space.
		/// </summary>
		public IEnumerable<TPart> FindIntersectsWithLocalShape<T>( T localShape, Predicate<TPart> condition = null )
			where T : IShapeMethods<Rect>
		{
			//The iterator lives in a local function so that this method itself doesn't become an iterator, which
			//lets the case without a condition return the query directly.
			if( condition == null )
				return _partsTree.FindIntersectsWith( localShape ).Select( geo => geo.Object );
			else
				return Impl();

			IEnumerable<TPart> Impl()
			{
				foreach( var geo in _partsTree.FindIntersectsWith( localShape ) )
				{
					var part = geo.Object;
					if( condition( part ) )
						yield return part;
				}
			}
		}

		/// <summary>
		/// Adds all parts that intersect with the specified shape in this ship's local space to the specified
		/// collection.
		/// </summary>
		public void FindIntersectsWithLocalShape<T>( T localShape, ICollection<TPart> found,
			Predicate<TPart> condition = null )
			where T : IShapeMethods<Rect>
		{
			if( found == null )
				throw new ArgumentNullException( nameof( found ) );

			using var geos = TempList<Geo<TPart, Rect>>.Alloc();
			_partsTree.FindIntersectsWith( localShape, geos );

			for( int i = 0; i < geos.Count; i++ )
			{
				var part = geos[i].Object;
				if( condition == null || condition( part ) )
					found.Add( part );
			}
		}

		/// <summary>
		/// Returns true if this ship has parts that intersects with the specified shape in world space.
		/// </summary>
		public bool IntersectsWithWorldShape<T>( T worldShape, Predicate<TPart> condition = null )
			where T : IShape, IShapeMethods<Rect>
		{
			var localShape = Ship.TransformShapeFromWorld( worldShape );
			return IntersectsWithLocalShape( localShape, condition );
		}

		/// <summary>
		/// Finds all the parts that intersect with the specified shape in world space.
		/// </summary>
		public IEnumerable<TPart> FindIntersectsWithWorldShape<T>( T worldShape, Predicate<TPart> condition = null )
			where T : IShape, IShapeMethods<Rect>
		{
			var localShape = Ship.TransformShapeFromWorld( worldShape );
			return FindIntersectsWithLocalShape( localShape, condition );
		}

		/// <summary>
		/// Adds all parts that intersects with the specified shape in world space.
		/// </summary>
		public void FindIntersectsWithWorldShape<T>( T worldShape, ICollection<TPart> found,
			Predicate<TPart> condition = null )
			where T : IShape, IShapeMethods<Rect>
		{
			var localShape = Ship.TransformShapeFromWorld( worldShape );
			FindIntersectsWithLocalShape( localShape, found, condition );
		}

		/// <summary>
		/// Version of <see cref="IntersectsWithWorldShape{T}(T, Predicate{TPart})"/> that always
		/// calculates fresh transforms instead of using cached ones.
		/// </summary>
		public bool DetIntersectsWithWorldShape<T>( T worldShape, Predicate<TPart> condition = null )
			where T : IShape, IShapeMethods<Rect>
		{
			var localShape = Ship.DetTransformShapeFromWorld( worldShape );
			return IntersectsWithLocalShape( localShape, condition );
		}

		/// <summary>
		/// Version of <see cref="FindIntersectsWithWorldShape{T}(T, Predicate{TPart})"/> that always
		/// calculates fresh transforms instead of using cached ones.
		/// </summary>
		public IEnumerable<TPart> DetFindIntersectsWithWorldShape<T>( T worldShape, Predicate<TPart> condition = null )
			where T : IShape, IShapeMethods<Rect>
		{
			var localShape = Ship.DetTransformShapeFromWorld( worldShape );
			return FindIntersectsWithLocalShape( localShape, condition );
		}

		/// <summary>
		/// Version of <see cref="FindIntersectsWithWorldShape{T}(T, ICollection{TPart}, Predicate{TPart})"/> that always
		/// calculates fresh transforms instead of using cached ones.
		/// </summary>
		public void DetFindIntersectsWithWorldShape<T>( T worldShape, ICollection<TPart> found,
			Predicate<TPart> condition = null )
			where T : IShape, IShapeMethods<Rect>
		{
			var localShape = Ship.DetTransformShapeFromWorld( worldShape );
			FindIntersectsWithLocalShape( localShape, found, condition );
		}

		public TPart FindClosestToLocalPoint( Vector2 point, Predicate<TPart> condition = null )
		{
			if( condition == null )
			{
				var fsc = _partsTree.FindSingleClosest( point );
				if( fsc == null )
					return default;
				return fsc.Value.Item1.Object;
			}
			else
				foreach( var geoWithDist in _partsTree.FindClosest( point ) )
				{
					var part = geoWithDist.Item1.Object;
					if( condition( part ) )
						return part;
				}
			return default;
		}

		public TPart FindClosestToWorldPoint( Vector2 point, Predicate<TPart> condition = null )
		{
			var localPoint = Ship.TransformPointFromWorld( point );
			return FindClosestToLocalPoint( localPoint, condition );
		}

		public TPart DetFindClosestToWorldPoint( Vector2 point, Predicate<TPart> condition = null )
		{
			var localPoint = Ship.DetTransformPointFromWorld( point );
			return FindClosestToLocalPoint( localPoint, condition );
		}

		/// <summary>
		/// Returns a collection of all parts that could be mirrored from the selected part, but does not include the selected part
		/// in the returned collection.
		/// </summary>
		/// <param name="dontCheckRotationFlip">If true, will return all parts that match the allowed type, disregarding whether their rotation and flip option match up.</param>
		/// <param name="exactType">If true, will only allows parts that are of the exact type as the selected part, and not include things like split-parts.</param>
		public IEnumerable<TPart> GetPartsMatchingSelection( TPart selectedPart, bool dontCheckRotationFlip, bool exactType )
		{
			if( selectedPart == null )
				throw new ArgumentNullException( nameof( selectedPart ) );

			var idToMatch = exactType
				? selectedPart.Rules.ID
				: selectedPart.Rules.SelectionTypeID ?? selectedPart.Rules.ID;
			foreach( var part in _orderedParts )
			{
				var partTypeID = exactType
					? part.Rules.ID
					: part.Rules.SelectionTypeID ?? part.Rules.ID;
				if( part != selectedPart && partTypeID == idToMatch )
					if( dontCheckRotationFlip
						|| !selectedPart.Rules.SelectionTypeByRotation
						|| CheckPartRotationFlipMatch( selectedPart, part ) )
						yield return part;
			}
		}


		/// <summary>
		/// Returns a collection of all parts that could be mirrored from the selected part, however, it removes the parts that are not physically connected to the
		/// part from the collection. Similar to how dragging multiple parts, in the editor, doesn't drag non-contiguous parts. The selected part is not included in the
		/// collection.
		/// </summary>
		/// <param name="dontCheckRotationFlip">If true, will return all parts that match the allowed type, disregarding whether their rotation and flip option match up.</param>
		/// <param name="exactType">If true, will only allows parts that are of the exact type as the selected part, and not include things like split-parts.</param>
		public IEnumerable<TPart> GetContiguousPartsMatchingSelection( TPart selectedPart, bool dontCheckRotationFlip, bool exactType )
		{
			if( selectedPart == null )
				throw new ArgumentNullException( nameof( selectedPart ) );

			var idToMatch = exactType
				? selectedPart.Rules.ID
				: selectedPart.Rules.SelectionTypeID ?? selectedPart.Rules.ID;
			// Breadth-first walk over physically adjacent parts; only matching parts are queued,
			// so the search never crosses a non-matching part.
			using var visited = TempHashSet<TPart>.Alloc();
			visited.Add( selectedPart );
			using var queue = TempQueue<TPart>.Alloc();
			queue.Enqueue( selectedPart );
			while( queue.Count > 0 )
			{
				var current = queue.Dequeue();
				foreach( var part in GetAdjacentParts( current.PhysicalRect, PartRectType.Physical, AdjacencyFlags.Sides ) )
				{
					// Add returns false for parts already seen, which stops revisits and loops.
					if( !visited.Add( part ) )
						continue;

					var partTypeID = exactType
						? part.Rules.ID
						: part.Rules.SelectionTypeID ?? part.Rules.ID;
					if( part != selectedPart && partTypeID == idToMatch )
						if( dontCheckRotationFlip
							|| !selectedPart.Rules.SelectionTypeByRotation
							|| CheckPartRotationFlipMatch( selectedPart, part ) )
						{
							yield return part;
							queue.Enqueue( part );
						}
				}
			}
		}

		/// <summary>
		/// Returns true if specified part could be added to ship at its Location when the ship has more parts than its starting ship part.
		/// </summary>
		public bool IsNewPartContiguous( PartInfo newPart )
		{
			// The first part on an empty ship counts as connected.
			if( Count == 0 )
				return true;

			var allowedFlags = newPart.Rules.AllowedContiguity.RotateFlip( newPart.Rotation, newPart.FlipX );

			foreach( var (cell, flag) in newPart.PhysicalRect.GetAdjacentCellsWithAdjacency( allowedFlags ) )
				if( this[cell, PartRectType.Physical] is TPart adjPart )
				{
					// The neighbour's contiguity is rotated by an extra half turn so its flags
					// face back toward the new part, and a connection needs both sides to allow
					// that direction.
					var adjAllowed = adjPart.Rules.AllowedContiguity.RotateFlip( ( adjPart.Rotation + 2 ).Wrap( 4 ), adjPart.FlipX );
					if( ( flag & adjAllowed ) != 0 )
						return true;
				}
			return false;
		}

		public Circle GetWorldBoundingCircle( float extend )
			=> new Circle( WorldCenter, GetWorldBoundingRadius( extend ) );

		public float GetWorldBoundingRadius( float extend )
			=> ( BoundingRadius + extend ) * Ship.UniformScale;

		/// <summary>
		/// Returns the parts that can be mirrorted from a specified part, rather, the ones that have been mirrored or horizontal, vertical or diagonal centerlines.
		/// The parts returned are based on the ship's MirrorEnabled toggle or Symmetrical toggle, etc., and the ship's centerlines. An example would be: returning five parts,
		/// if the toggles were enabled for such mirroring, and returning one part, if only symmetrical toggle was enabled. The specified part is NOT included in the
		/// returned parts.
		/// </summary>
		public IEnumerable<TPart> GetMirroredParts( TPart part, MirrorClass mirrorClass, bool allowDuplicates = false )
		{
			if( part == null )
				throw new ArgumentNullException( nameof( part ) );

			foreach( var (mirrorPart, _) in GetMirroredPartsAxes( part, mirrorClass, allowDuplicates ) )
				yield return mirrorPart;
		}

		public IEnumerable<(TPart mirrorPart, MirrorAxis axis)> GetMirroredPartsAxes( TPart part, MirrorClass mirrorClass, bool allowDuplicates = false )
		{
			if( part == null )
				throw new ArgumentNullException( nameof( part ) );

			if( !Ship.Metadata.GetMirrorEnabled( mirrorClass ) )
				yield break;

			// Each axis step mirrors every info collected so far, so enabling n axes yields up to
			// 2^n images, each tagged with the axes that produced it.
			using var mirroredPartInfos = TempHashSet<(PartInfo, MirrorAxis)>.Alloc();
			mirroredPartInfos.Add( (part, MirrorAxis.Original) );
			// Without duplicates, a part reached by more than one mirror is yielded only once, and
			// the original part is never yielded.
			using var addedParts = !allowDuplicates ? TempHashSet<PartInfo>.Alloc() : null;
			addedParts?.Add( part );

			var mirrorAxis = Ship.Metadata.GetMirrorAxis( mirrorClass );
			if( ( mirrorAxis & MirrorAxis.Vertical ) != 0 )
			{
				// Copied into a temp list because mirroredPartInfos is added to inside the loop.
				using( var mpis = TempList<(PartInfo, MirrorAxis)>.Alloc( mirroredPartInfos ) )
					foreach( var (mpi, currentAxis) in mpis )
					{
						var newMPI = mpi.MirrorX( Ship.Metadata.GetCenterlineX( mirrorClass ) );
						var newAxis = currentAxis | MirrorAxis.Vertical;
						mirroredPartInfos.Add( (newMPI, newAxis) );
						if( newMPI.GetPart<TPart>( this, part.Rules.IgnoreRotationForMirroredSelection )
									is { } mirroredPart
							&& addedParts?.Add( mirroredPart ) != false )
						{
							yield return (mirroredPart, newAxis);
						}
					}
			}
			if( ( mirrorAxis & MirrorAxis.Horizontal ) != 0 )
			{
				using( var mpis = TempList<(PartInfo, MirrorAxis)>.Alloc( mirroredPartInfos ) )
					foreach( var (mpi, currentAxis) in mpis )
					{
						var newMPI = mpi.MirrorY( Ship.Metadata.GetCenterlineY( mirrorClass ) );
						var newAxis = currentAxis | MirrorAxis.Horizontal;
						mirroredPartInfos.Add( (newMPI, newAxis) );
						if( newMPI.GetPart<TPart>( this, part.Rules.IgnoreRotationForMirroredSelection )
									is { } mirroredPart
							&& addedParts?.Add( mirroredPart ) != false )
						{
							yield return (mirroredPart, newAxis);
						}
					}
			}
			if( ( mirrorAxis & MirrorAxis.DiagonalNESW ) != 0 )
			{
				using( var mpis = TempList<(PartInfo, MirrorAxis)>.Alloc( mirroredPartInfos ) )
					foreach( var (mpi, currentAxis) in mpis )
					{
						var newMPI = mpi.MirrorNESW( Ship.Metadata.GetCenterlineNESW( mirrorClass ) );
						var newAxis = currentAxis | MirrorAxis.DiagonalNESW;
						mirroredPartInfos.Add( (newMPI, newAxis) );
						if( newMPI.GetPart<TPart>( this, part.Rules.IgnoreRotationForMirroredSelection )
									is { } mirroredPart
							&& addedParts?.Add( mirroredPart ) != false )
						{
							yield return (mirroredPart, newAxis);
						}
					}
			}
			if( ( mirrorAxis & MirrorAxis.DiagonalNWSE ) != 0 )
			{
				using( var mpis = TempList<(PartInfo, MirrorAxis)>.Alloc( mirroredPartInfos ) )
					foreach( var (mpi, currentAxis) in mpis )
					{
						var newMPI = mpi.MirrorNWSE( Ship.Metadata.GetCenterlineNWSE( mirrorClass ) );
						var newAxis = currentAxis | MirrorAxis.DiagonalNWSE;
						mirroredPartInfos.Add( (newMPI, newAxis) );
						if( newMPI.GetPart<TPart>( this, part.Rules.IgnoreRotationForMirroredSelection )
									is { } mirroredPart
							&& addedParts?.Add( mirroredPart ) != false )
						{
							yield return (mirroredPart, newAxis);
						}
					}
			}
		}

		public IEnumerable<(TPart source, TPart target)> GetMirroredSourceTargetPairs(
			TPart source, TPart target, MirrorClass mirrorClass )
		{
			if( source == null )
				throw new ArgumentNullException( nameof( source ) );

			using var mirrorAxisDict = TempDictionary<MirrorAxis, TPart>.Alloc();
			foreach( var (mirrorPart, axis) in GetMirroredPartsAxes( source,
				mirrorClass,
				allowDuplicates: true ) )
			{
				// With duplicates allowed, each axis combination appears once per source, so Add
				// does not collide on the key.
				mirrorAxisDict.Add( axis, mirrorPart );
			}

			using var addedSourceTarget = TempHashSet<(TPart source, TPart target)>.Alloc();
			addedSourceTarget.Add( (source, target) );

			foreach( var (part, axis) in GetMirroredPartsAxes( target, mirrorClass, allowDuplicates: true ) )
			{
				// Source and target are paired by the same axis combination, so each mirrored
				// target lines up with the source mirrored the same way.
				if( !mirrorAxisDict.TryGetValue( axis, out var oldPart ) )
					continue;

				var sourceTargetPair = (oldPart, part);
				if( !addedSourceTarget.Add( sourceTargetPair ) )
					continue;

				yield return sourceTargetPair;
			}
		}

		public bool HasVirtualInternalCell( IntVector2 externalCell, IntVector2 internalCell,
			Predicate<TPart> condition = null )
		{
			if( condition == null )
				return _virtualInternalCells.ContainsKey( (externalCell, internalCell) );
			else if( _virtualInternalCells.TryGetValue( (externalCell, internalCell), out var parts ) )
				for( int i = 0; i < parts.Count; i++ )
					if( condition( parts[i] ) )
						return true;
			return false;
		}

		/// <summary>
		/// An empty hull leaves min at +∞ and max at −∞, which the width helpers clamp to 0.
		/// </summary>
		public Range<float> GetLocalConvexHullExtents( Vector2 localAxisNormal )
		{
			RefreshConvexHull();
			float min = float.PositiveInfinity;
			float max = float.NegativeInfinity;
			for( int i = 0; i < _convexHull.Count; i++ )
			{
				var vertex = (Vector2) _convexHull[i];
				float scalarProj = vertex.Dot( localAxisNormal );
				min = min.Min( scalarProj );
				max = max.Max( scalarProj );
			}
			return new Range<float>( min, max );
		}

		public Range<float> GetLocalConvexHullExtents( Direction localAxis )
		{
			var localAxisNormal = Vector2.FromAngle( (float) localAxis );
			return GetLocalConvexHullExtents( localAxisNormal );
		}

		public Range<float> GetDetWorldConvexHullExtents( Vector2 worldAxisNormal )
		{
			var localAxisNormal = worldAxisNormal.RotateAroundOrigin( -(float) Ship.DetRotation );
			var localExtents = GetLocalConvexHullExtents( localAxisNormal );
			// The ship's own position projected onto the axis shifts the scaled local extents into
			// world space.
			float shipProjOntoAxis = Ship.DetLocation.ScalarProjectOnto( worldAxisNormal );
			return new Range<float>(
				shipProjOntoAxis + localExtents.Min * Ship.WorldUniformScale,
				shipProjOntoAxis + localExtents.Max * Ship.WorldUniformScale );
		}

		/// <summary>
		/// The gap between the convex hulls of these parts and the other's along the line between
		/// their deterministic centers (negative where they overlap); the distance between the
		/// centers less this is where the hulls would touch.
		/// </summary>
		public float GetDetWorldConvexHullSeparation<TOtherPart>( CommonBasePartsManager<TOtherPart> other ) where TOtherPart : CommonBasePart
		{
			var center = DetWorldCenter;
			var otherCenter = other.DetWorldCenter;
			var axis = otherCenter - center;
			axis = axis.IsZero ? Vector2.FromAngle( 0f ) : axis.Normalize();
			var extents = GetDetWorldConvexHullExtents( axis );
			var otherExtents = other.GetDetWorldConvexHullExtents( axis );
			return otherExtents.Min - extents.Max;
		}

		public Range<float> GetDetWorldConvexHullExtents( Direction worldAxis )
		{
			var worldAxisNormal = Vector2.FromAngle( (float) worldAxis );
			return GetDetWorldConvexHullExtents( worldAxisNormal );
		}

		public Range<float> GetWorldConvexHullExtents( Vector2 worldAxisNormal )
		{
			var localAxisNormal = worldAxisNormal.RotateAroundOrigin( -(float) Ship.Rotation );
			var localExtents = GetLocalConvexHullExtents( localAxisNormal );
			float shipProjOntoAxis = Ship.Location.ScalarProjectOnto( worldAxisNormal );
			return new Range<float>(
				shipProjOntoAxis + localExtents.Min * Ship.WorldUniformScale,
				shipProjOntoAxis + localExtents.Max * Ship.WorldUniformScale );
		}

		public Range<float> GetWorldConvexHullExtents( Direction worldAxis )
		{
			var worldAxisNormal = Vector2.FromAngle( (float) worldAxis );
			return GetWorldConvexHullExtents( worldAxisNormal );
		}

		public float GetLocalConvexHullWidth( Vector2 localAxisNormal )
		{
			var extents = GetLocalConvexHullExtents( localAxisNormal );
			// The clamp turns an empty hull's inverted range into a width of 0.
			return ( extents.Max - extents.Min ).ClampMin( 0 );
		}

		public float GetLocalConvexHullWidth( Direction localAxis )
		{
			var localAxisNormal = Vector2.FromAngle( (float) localAxis );
			return GetLocalConvexHullWidth( localAxisNormal );
		}

		public float GetDetWorldConvexHullWidth( Vector2 worldAxisNormal )
		{
			var localAxisNormal = worldAxisNormal.RotateAroundOrigin( -(float) Ship.DetRotation );
			return ( GetLocalConvexHullExtents( localAxisNormal ) is var extents
				? ( extents.Max - extents.Min ).ClampMin( 0 )
				: 0 ) * Ship.WorldUniformScale;
		}

		public float GetDetWorldConvexHullWidth( Direction worldAxis )
		{
			var localAxisNormal = Ship.DetTransformRotationFromWorld( worldAxis );
			return ( GetLocalConvexHullExtents( localAxisNormal ) is var extents
				? ( extents.Max - extents.Min ).ClampMin( 0 )
				: 0 ) * Ship.WorldUniformScale;
		}

		public float GetWorldConvexHullWidth( Vector2 worldAxisNormal )
		{
			var localAxisNormal = worldAxisNormal.RotateAroundOrigin( -(float) Ship.Rotation );
			return ( GetLocalConvexHullExtents( localAxisNormal ) is var extents
				? ( extents.Max - extents.Min ).ClampMin( 0 )
				: 0 ) * Ship.WorldUniformScale;
		}

		public float GetWorldConvexHullWidth( Direction worldAxis )
		{
			var localAxisNormal = Ship.TransformRotationFromWorld( worldAxis );
			return ( GetLocalConvexHullExtents( localAxisNormal ) is var extents
				? ( extents.Max - extents.Min ).ClampMin( 0 )
				: 0 ) * Ship.WorldUniformScale;
		}

		public Arc? GetLocalConvexHullTangents( Vector2 localPoint, float localBuffer = 0 )
			=> GetLocalConvexHullTangents( localPoint, out _, out _, localBuffer );

		public Arc? GetLocalConvexHullTangents(
			Vector2 localPoint, out Vector2 nearLocalVertex, out Vector2 farLocalVertex,
			float localBuffer = 0 )
		{
			if( GetLocalConvexHullTangentPoints( localPoint, out nearLocalVertex, out farLocalVertex ) )
			{
				// A zero buffer tangents straight to the vertices; otherwise each vertex is
				// widened to a circle of that radius, and a point inside such a circle has no
				// tangent.
				if( localBuffer.Equals( 0 ) )
					return Arc.FromEdges( localPoint.DirectionTo( nearLocalVertex ),
						localPoint.DirectionTo( farLocalVertex ) );
				else
				{
					if( Arc.GetNearEdgeTangent( localPoint,
							new Circle( nearLocalVertex, localBuffer ) )
						is not Direction nearLocalDir )
						return default;
					if( Arc.GetFarEdgeTangent( localPoint,
							new Circle( farLocalVertex, localBuffer ) )
						is not Direction farLocalDir )
						return default;
					return Arc.FromEdges( nearLocalDir, farLocalDir );
				}
			}
			return default;
		}

		public bool GetLocalConvexHullTangentPoints( Vector2 localPoint, out Vector2 nearPoint,
			out Vector2 farPoint )
		{
			RefreshConvexHull();
			if( _convexHull.Count == 0 )
			{
				nearPoint = farPoint = default;
				return false;
			}
			var last = (Vector2) _convexHull[^1];
			// Needs at least two hull vertices; a single-vertex hull would index [^2] out of
			// range.
			bool isLastCCW = IsCCW( _convexHull[^2], last, localPoint );
			bool foundCWToCCW = false;
			bool foundCCWToCW = false;
			nearPoint = farPoint = default;
			// Walks hull edges in order and records where the point's side switches: clockwise to
			// counter-clockwise gives the near tangent vertex, the reverse gives the far one.
			for( int i = 0; i < _convexHull.Count; i++ )
			{
				var current = (Vector2) _convexHull[i];
				bool isCurrentCCW = IsCCW( last, current, localPoint );
				if( isLastCCW && !isCurrentCCW )
				{
					foundCCWToCW = true;
					farPoint = last;
				}
				if( !isLastCCW && isCurrentCCW )
				{
					foundCWToCCW = true;
					nearPoint = last;
				}
				last = current;
				isLastCCW = isCurrentCCW;
			}
			// A point inside the hull never sees a side switch, so this returns false and no
			// tangents are produced.
			return foundCWToCCW && foundCCWToCW;
		}

		public Arc? GetDetWorldConvexHullTangents( Vector2 worldPoint, float worldBuffer = 0 )
		{
			var localPoint = Ship.DetTransformPointFromWorld( worldPoint );
			// The buffer is given in world units, so it is divided by the scale to match the local
			// hull.
			var localArc = GetLocalConvexHullTangents( localPoint, worldBuffer / Ship.WorldUniformScale );
			if( localArc != null )
			{
				var arc = localArc.Value;
				arc.NearEdge = Ship.DetTransformRotationToWorld( arc.NearEdge );
				// Only NearEdge is turned into world space on the copy; the result is rebuilt from
				// Center and Width, which Arc is assumed to derive from the edges.
				return Arc.CenteredOn( arc.Center, arc.Width );
			}
			else
				return null;

		}

		public Arc? GetDetWorldConvexHullTangents(
			Vector2 worldPoint, out Vector2 nearWorldVertex, out Vector2 farWorldVertex, float worldBuffer = 0 )
		{
			var localPoint = Ship.DetTransformPointFromWorld( worldPoint );
			var localArc = GetLocalConvexHullTangents( localPoint, 
				out var nearLocalVertex, out var farLocalVertex,worldBuffer / Ship.WorldUniformScale );
			if( localArc != null )
			{
				var arc = localArc.Value;
				arc.NearEdge = Ship.DetTransformRotationToWorld( arc.NearEdge );
				nearWorldVertex = Ship.DetTransformPointToWorld( nearLocalVertex );
				farWorldVertex = Ship.DetTransformPointToWorld( farLocalVertex );
				return Arc.CenteredOn( arc.Center, arc.Width );
			}
			else
			{
				nearWorldVertex = default;
				farWorldVertex = default;
				return null;
			}
		}

		public Arc? GetWorldConvexHullTangents( Vector2 worldPoint, float worldBuffer = 0 )
		{
			var localPoint = Ship.TransformPointFromWorld( worldPoint );
			var localArc = GetLocalConvexHullTangents( localPoint, worldBuffer / Ship.WorldUniformScale );
			if( localArc != null )
			{
				var arc = localArc.Value;
				arc.NearEdge = Ship.TransformRotationToWorld( arc.NearEdge );
				return Arc.CenteredOn( arc.Center, arc.Width );
			}
			else
				return null;
		}

		public Arc? GetWorldConvexHullTangents( Vector2 worldPoint,
			out Vector2 nearWorldVertex, out Vector2 farWorldVertex, float worldBuffer = 0 )
		{
			var localPoint = Ship.TransformPointFromWorld( worldPoint );
			var localArc = GetLocalConvexHullTangents( localPoint,
				out var nearLocalVertex, out var farLocalVertex, worldBuffer / Ship.WorldUniformScale );
			if( localArc != null )
			{
				var arc = localArc.Value;
				arc.NearEdge = Ship.TransformRotationToWorld( arc.NearEdge );
				nearWorldVertex = Ship.TransformPointToWorld( nearLocalVertex );
				farWorldVertex = Ship.TransformPointToWorld( farLocalVertex );
				return Arc.CenteredOn( arc.Center, arc.Width );
			}
			else
			{
				nearWorldVertex = default;
				farWorldVertex = default;
				return null;
			}
		}

		public bool DetWorldConvexHullIntersectsWith( Circle worldCircle )
		{
			var localCircle = Ship.DetTransformShapeFromWorld( worldCircle );
			return LocalConvexHullIntersectsWith( localCircle );
		}

		public bool WorldConvexHullIntersectsWith( Circle worldCircle )
		{
			var localCircle = Ship.TransformShapeFromWorld( worldCircle );
			return LocalConvexHullIntersectsWith( localCircle );
		}

		[MethodImpl( MethodImplOptions.AggressiveInlining )]
		public static int CompareParts( TPart p1, TPart p2 )
		{
			// Nulls sort last; otherwise parts are ordered by X, then Y.
			if( p1 == null )
				return p2 == null ? 0 : 1;
			else if( p2 == null )
				return -1;
			else
				return p1.Location.X.CompareTo( p2.Location.X ) is 0
					? p1.Location.Y.CompareTo( p2.Location.Y )
					: p1.Location.X.CompareTo( p2.Location.X );
		}

		#endregion

		#region Helpers

		private int GetProhibitCount( ID<ProhibitCategory> category, IntVector2 cell )
		{
			_prohibitCounts.TryGetValue( (category, cell), out int result );
			return result;
		}

		private void IncrementProhibitCount( ID<ProhibitCategory> category, IntVector2 cell )
		{
			var key = (category, cell);
			_prohibitCounts.TryGetValue( key, out var value );
			_prohibitCounts[key] = value + 1;
			// The event fires only on the 0 to 1 transition, so listeners see each prohibited cell
			// once no matter how many parts cover it.
			if( value == 0 )
				ProhibitedCellAdded?.Invoke( category, cell );
		}

		private void DecrementProhibitCount( ID<ProhibitCategory> category, IntVector2 cell )
		{
			var key = (category, cell);
			_prohibitCounts.TryGetValue( key, out var value );
			// A count of 1 or less removes the key so _prohibitCounts never holds zero entries,
			// which keeps GetProhibitedCells limited to cells actually prohibited.
			if( value > 1 )
				_prohibitCounts[key] = value - 1;
			else
				_prohibitCounts.Remove( key );
			// Fires only on the 1 to 0 transition, mirroring IncrementProhibitCount; decrementing
			// a missing key reads 0 and raises nothing.
			if( value == 1 )
				ProhibitedCellRemoved?.Invoke( category, cell );
		}

		private IntRect? CalculateBoundingRect()
		{
			IntRect? rect = null;
			foreach( var part in _orderedParts )
				//We don't need to call part.GetRect() since this is the rect of the whole ship, and not of single
				//parts.
				rect = rect == null ? part.Rect : IntRect.BoundRects( rect.Value, part.Rect );
			return rect;
		}

		/// <summary>
		/// The circle bounds the hull vertices, which holds the same extent as every part corner
		/// but with fewer points.
		/// </summary>
		private Circle? CalculateBoundingCircle()
		{
			if( Count == 0 )
				return default;

			RefreshConvexHull();
			using var points = TempList<Vector2>.Alloc();
			for( int i = 0; i < _convexHull.Count; i++ )
				points.Add( _convexHull[i] );
			return Circle.BoundPoints( points, 0.0001f );
		}

		/// <summary>
		/// Edges are tracked in rotated 45° coordinates: x+y and y−x, from the cell rect edges. For
		/// example a rect at left 0, top 0, right 1, bottom 1 gives TL 0, TR -1, BL 1, BR 2.
		/// </summary>
		private IntRect? CalculateDiagonalBounds()
		{
			if( _orderedParts.Count == 0 )
				return default;
			int topLeft = int.MaxValue;
			int topRight = int.MaxValue;
			int bottomLeft = int.MinValue;
			int bottomRight = int.MinValue;

			foreach( var part in _orderedParts )
			{
				var rect = part.Rect;
				int currTL = rect.Top + rect.Left;
				int currTR = rect.Top - rect.Right;
				int currBL = rect.Bottom - rect.Left;
				int currBR = rect.Bottom + rect.Right;
				topLeft = topLeft.Min( currTL ); // Left
				topRight = topRight.Min( currTR ); // Top
				bottomLeft = bottomLeft.Max( currBL ); // Bottom
				bottomRight = bottomRight.Max( currBR ); // Right
			}
			// Halving with the ±1 rounds outward in integer division so the diagonal box still
			// covers every part.
			return IntRect.FromEdges(
				( topLeft - 1 ) / 2,
				( topRight - 1 ) / 2,
				( bottomRight + 1 ) / 2,
				( bottomLeft + 1 ) / 2 );
		}

		/// <summary>
		/// Double-checked locking: the first null test avoids taking the lock once the hull exists,
		/// and the second stops two threads both building it.
		/// </summary>
		[MemberNotNull( nameof( _convexHull ) )]
		private void RefreshConvexHull()
		{
			if( _convexHull == null )
			{
				lock( this )
				{
					if( _convexHull == null )
						_convexHull = ConstructConvexHull();
				}
			}
		}

		/// <summary>
		/// The hull is built on integer cell corners, so results are exact with no float rounding;
		/// the returned list is pooled and owned by _convexHull until disposed.
		/// </summary>
		private TempList<IntVector2> ConstructConvexHull()
		{
			// Andrew's monotone chain convex hull algorithm.
			// Based on https://www.algosome.com/articles/convex-hull-monotone-chain-algorithm.html
			using var points = TempList<IntVector2>.Alloc();
			GetBoundingPoints( points );
			// Monotone chain needs points sorted lexicographically, which the sort on IntVector2
			// is assumed to provide.
			points.Sort();
			var hull = TempList<IntVector2>.Alloc();
			if( points.Count > 0 )
			{
				//First do the lower
				int i;
				for( i = 0; i < points.Count; i++ )
				{
					var point = points[i];
					// A cross product of zero or less also drops collinear points, so the hull
					// keeps corner vertices only.
					while( hull.Count >= 2
						&& CrossProduct( hull[^2], hull[^1], point ) <= 0 )
						hull.RemoveAt( hull.Count - 1 );
					hull.Add( point );
				}

				// t marks where the upper chain starts, so popping never reaches back into the
				// finished lower chain.
				int t = hull.Count;

				//Then do the upper
				for( i = points.Count - 2; i >= 0; i-- )
				{
					var point = points[i];
					while( hull.Count > t
						&& CrossProduct( hull[^2], hull[^1], point ) <= 0 )
						hull.RemoveAt( hull.Count - 1 );
					hull.Add( point );
				}
				// The upper chain ends on the first sorted point, which already begins the hull.
				hull.RemoveAt( hull.Count - 1 ); //This point is always a duplicate
			}
			return hull;
		}

		/// <summary>
		/// Only corners that are not surrounded by other cells are gathered, which cuts interior
		/// points before the hull is built; for example, a corner shared by four occupied cells is
		/// never added.
		/// </summary>
		private void GetBoundingPoints( List<IntVector2> points )
		{
			int count = _orderedParts.Count;
			for( int i = 0; i < count; i++ )
			{
				var part = _orderedParts[i];
				var rect = part.GetRect( part.Rules.BoundingRectType );
				var topLeft = rect.TopLeft;
				if( !IsPointInPart( topLeft.X - 1, topLeft.Y - 1 )
					&& !IsPointInPart( topLeft.X - 1, topLeft.Y )
					&& !IsPointInPart( topLeft.X, topLeft.Y - 1 ) )
					points.Add( topLeft );
				var topRight = rect.TopRight;
				if( !IsPointInPart( topRight.X, topRight.Y - 1 )
					&& !IsPointInPart( topRight.X, topRight.Y )
					&& !IsPointInPart( topRight.X - 1, topRight.Y - 1 ) )
					points.Add( topRight );
				var bottomLeft = rect.BottomLeft;
				if( !IsPointInPart( bottomLeft.X - 1, bottomLeft.Y )
					&& !IsPointInPart( bottomLeft.X - 1, bottomLeft.Y - 1 )
					&& !IsPointInPart( bottomLeft.X, bottomLeft.Y ) )
					points.Add( bottomLeft );
				var bottomRight = rect.BottomRight;
				if( !IsPointInPart( bottomRight.X, bottomRight.Y )
					&& !IsPointInPart( bottomRight.X, bottomRight.Y - 1 )
					&& !IsPointInPart( bottomRight.X - 1, bottomRight.Y ) )
					points.Add( bottomRight );
			}
		}

		/// <summary>
		/// Returns true when a part covers the cell with its bounding rect, and false when the cell
		/// is empty or not covered; the corner tests above add a corner only when none of its
		/// outer neighbour cells is covered.
		/// </summary>
		private bool IsPointInPart( int x, int y )
		{
			if( this[x, y, PartRectType.Normal] is TPart part )
			{
				var rect = part.GetRect( part.Rules.BoundingRectType );
				return rect.Contains( new IntVector2( x, y ) );
			}
			else
				return false;
		}

		protected void AddPart( TPart part, Action onAddedBeforeEvents = null )
		{
			if( part == null )
				throw new ArgumentNullException( nameof( part ) );
			// During a temporary lightweight update the part may still reference a ship, and mass,
			// the spatial tree, cached bounds, virtual internal cells and adjacency notifications
			// are all skipped.
			bool isTempLightweightUpdate = IsDoingTempLightweightUpdate();
			if( part.Ship != null && !isTempLightweightUpdate )
				throw new InvalidOperationException( "The specified part already belongs to a ship." );

			PartAdding?.Invoke( part );
			PartsChanging?.Invoke( this, EventArgs.Empty );

			// BinarySearch returns the bitwise complement of the insertion point when the part is
			// absent, so ~ gives the index that keeps _orderedParts sorted by PartComparer. If an
			// equal part were already present the result would be that part's own index
			// complemented, which is negative, and Insert would throw.
			int index = ~_orderedParts.BinarySearch( part, PartComparer<TPart>.Instance ); //Negate to return the
																						   //bitwise compliment
																						   //(aka the negative) of
																						   //the next
																						   //largest index
			_orderedParts.Insert( index, part );

			// Each cell maps to exactly one part; Dictionary.Add throws if two parts' normal rects
			// overlap, so callers must check occupancy before adding.
			foreach( var cell in part.GetCells( PartRectType.Normal ) )
				_partsByCell.Add( cell, part );

			foreach( var category in part.Rules.TypeCategories )
			{
				if( !_partsByCategory.TryGetValue( category, out var list ) )
					_partsByCategory.Add( category, list = new HashSet<TPart>() );
				list.Add( part );
			}

			// Prohibit counts are reference counts per (category, cell), so overlapping prohibit
			// rects from several parts keep a cell prohibited until the last of them is removed.
			foreach( var (category, rect) in part.Rules.ProhibitRects )
			{
				var shipOffsetRect = part.Rules.GetShipRelativeRect(
					rect, part.Location, part.Rotation, part.FlipX );
				for( int row = shipOffsetRect.Top; row < shipOffsetRect.Bottom; row++ )
					for( int col = shipOffsetRect.Left; col < shipOffsetRect.Right; col++ )
					{
						var cell = new IntVector2( col, row );
						IncrementProhibitCount( category, cell );
					}
			}

			TotalMoneyValue += part.Rules.Cost;
			TotalCrewCapacity += part.Rules.CrewCapacity;
			CommandPointsUsed += part.Rules.CommandPointsUsed;
			CommandPointsProvided += part.Rules.CommandPointsProvided;
			( (CommonBasePartsManager<CommonBasePart>.ICommonBasePartMembers) part ).Ship = Ship;

			// These structures are only touched outside lightweight updates, so RemovePart must
			// skip them under the same condition or _partsTreeKeys lookups will fail.
			if( !isTempLightweightUpdate )
			{
				AddArbitraryMass( part.Mass );
				_partsTreeKeys.Add( part, _partsTree.AddGetKey( part, part.Rect ) );

				// Every cached shape depends on the part set, so all caches are dropped together;
				// the hull is disposed because it is a pooled TempList.
				_convexHull?.Dispose();
				_convexHull = null;
				_cachedBoundingRect = null;
				_cachedBoundingCircle = null;
				_cachedDiagonalBounds = null;
				_cachedWorldCenter = null;
				_cachedWorldCircle = null;


				// A part under construction never registers its virtual internal cells here, and
				// RemovePart skips them under the same test; a part whose construction state
				// changes while on the ship would make the removal lookup fail.
				if( part.Rules.VirtualInternalCells != null )
				{
					//Edge case for construction parts because virtual internal cells are added at the very end of
					//construction. GetAdjacentParts will be wrong during construction if it built off this.
					if( !( part is Part cPart && cPart.IsUnderConstruction ) )
						foreach( var vic in part.Rules.VirtualInternalCells )
						{
							var externalCell = part.Rules.GetShipRelativeCell(
								vic.ExternalCell, part.Location, part.Rotation, part.FlipX );
							var internalCell = part.Rules.GetShipRelativeCell(
								vic.InternalCell, part.Location, part.Rotation, part.FlipX );
							var key = (externalCell, internalCell);
							if( !_virtualInternalCells.TryGetValue( key, out var list ) )
								_virtualInternalCells.Add( key, list = new List<TPart>() );

							list.Add( part );
						}
				}
			}

			// The callback runs after all bookkeeping but before PartAdded, so handlers already
			// see the part as fully added.
			onAddedBeforeEvents?.Invoke();

			PartAdded?.Invoke( part );
			PartsChanged?.Invoke( this, EventArgs.Empty );

			//We don't have to recalculate adjacency and stuff if this is just a temporary lightweight update.
			if( !isTempLightweightUpdate )
				foreach( var adjPart in GetAdjacentParts( part.Rect, PartRectType.Normal, AdjacencyFlags.All ) )
					( (CommonBasePartsManager<CommonBasePart>.ICommonBasePartMembers) adjPart ).OnAdjacentPartAdded( part );
		}

		protected void RemovePart( TPart part, Action onRemovedBeforeEvents = null )
		{
			if( part == null )
				throw new ArgumentNullException( nameof( part ) );
			bool isTempLightweightUpdate = IsDoingTempLightweightUpdate();
			if( part.Ship != Ship && !isTempLightweightUpdate )
				throw new InvalidOperationException( "The specified part does not belong to the ship." );

			PartRemoving?.Invoke( part );
			PartsChanging?.Invoke( this, EventArgs.Empty );

			// Totals are subtracted even during lightweight updates, matching AddPart where they
			// are always added.
			TotalMoneyValue -= part.Rules.Cost;
			TotalCrewCapacity -= part.Rules.CrewCapacity;
			CommandPointsUsed -= part.Rules.CommandPointsUsed;
			CommandPointsProvided -= part.Rules.CommandPointsProvided;

			foreach( var category in part.Rules.TypeCategories )
			{
				// Uses the indexer, so the category set must exist; AddPart always created it.
				_partsByCategory[category].Remove( part );
			}

			foreach( var cell in part.GetCells( PartRectType.Normal ) )
				_partsByCell.Remove( cell );

			// Must walk exactly the same rects as AddPart did, using the part's current location,
			// rotation and flip, or the counts drift and cells stay prohibited or vanish early.
			foreach( var (category, rect) in part.Rules.ProhibitRects )
			{
				var shipOffsetRect = part.Rules.GetShipRelativeRect( 
					rect, part.Location, part.Rotation, part.FlipX );
				for( int row = shipOffsetRect.Top; row < shipOffsetRect.Bottom; row++ )
					for( int col = shipOffsetRect.Left; col < shipOffsetRect.Right; col++ )
					{
						var cell = new IntVector2( col, row );
						DecrementProhibitCount( category, cell );
					}
			}

			// Relies on _orderedParts staying sorted by the same comparer used in AddPart; a part
			// not found gives a negative index and RemoveAt throws.
			int index = _orderedParts.BinarySearch( part, PartComparer<TPart>.Instance );
			_orderedParts.RemoveAt( index );

			if( !isTempLightweightUpdate )
			{
				AddArbitraryMass( -part.Mass );
				int treeKey = _partsTreeKeys[part];
				_partsTreeKeys.Remove( part );
				_partsTree.Remove( treeKey );

				// Same cache reset as in AddPart.
				_convexHull?.Dispose();
				_convexHull = null;
				_cachedBoundingRect = null;
				_cachedBoundingCircle = null;
				_cachedDiagonalBounds = null;
				_cachedWorldCenter = null;
				_cachedWorldCircle = null;

				if( part.Rules.VirtualInternalCells != null )
				{
					//Edge case for construction parts because virtual internal cells are added at the very end of
					//construction. GetAdjacentParts will be wrong during construction if it built off this.
					if( !( part is Part cPart && cPart.IsUnderConstruction ) )
						foreach( var vic in part.Rules.VirtualInternalCells )
						{
							var externalCell = part.Rules.GetShipRelativeCell(
								vic.ExternalCell, part.Location, part.Rotation, part.FlipX );
							var internalCell = part.Rules.GetShipRelativeCell(
								vic.InternalCell, part.Location, part.Rotation, part.FlipX );
							var key = (externalCell, internalCell);
							// The indexer throws if the key is missing, which happens whenever add
							// and remove disagree about the virtual internal cells.
							var list = _virtualInternalCells[key];
							bool didRemove = list.Remove( part );
							if( list.Count == 0 )
								_virtualInternalCells.Remove( key );
						}
				}
			}

			// Ship is cleared only if it still points to this ship, which during a lightweight
			// update may not be the case.
			if( part.Ship == Ship )
				( (CommonBasePartsManager<CommonBasePart>.ICommonBasePartMembers) part ).Ship = null;

			onRemovedBeforeEvents?.Invoke();

			//We don't have to recalculate adjacency and stuff if this is just a temporary lightweight update.
			if( !isTempLightweightUpdate )
				foreach( var adjPart in GetAdjacentParts( part.Rect, PartRectType.Normal, AdjacencyFlags.All ) )
					( (CommonBasePartsManager<CommonBasePart>.ICommonBasePartMembers) adjPart ).OnAdjacentPartRemoved( part );

			PartRemoved?.Invoke( part );
			PartsChanged?.Invoke( this, EventArgs.Empty );
		}

		/// <summary>
		/// Returns true when the ship is doing a temporary update, during which mass, spatial lookups, cached
		/// bounds and adjacency are not updated.
		/// </summary>
		protected virtual bool IsDoingTempLightweightUpdate() => false;


		private static bool CheckPartRotationFlipMatch( TPart part1, TPart part2 )
		{
			// Parts match when any allowed rotation offset of one lines up with one of the other
			// and the flips are equal; rotations are quarter turns taken modulo 4.
			foreach( int part1Rotation in part1.Rules.SelectionTypeRotations )
			{
				int part1WrappedRot = ( part1.Rotation + part1Rotation ).Wrap( 4 );

				foreach( int part2Rotation in part2.Rules.SelectionTypeRotations )
				{
					int part2WrappedRot = ( part2.Rotation + part2Rotation ).Wrap( 4 );

					if( part1WrappedRot == part2WrappedRot && part1.FlipX == part2.FlipX )
						return true;
				}
			}
			return false;
		}

		#endregion

		#region Events

		private void OnWorldTransformChanged( object sender, EventArgs e )
		{
			_cachedWorldCenter = null;
			_cachedWorldCircle = null;
		}

		private void OnShipActivated( object sender, EventArgs e )
		{
			foreach( var part in _orderedParts )
				( (CommonBasePartsManager<CommonBasePart>.ICommonBasePartMembers) part ).OnShipActivated();
		}

		private void OnShipDeactivated( object sender, EventArgs e )
		{
			foreach( var part in _orderedParts )
				( (CommonBasePartsManager<CommonBasePart>.ICommonBasePartMembers) part ).OnShipDeactivated();
		}

		#endregion
	}
}
