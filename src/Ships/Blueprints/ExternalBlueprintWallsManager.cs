/*
 * Builds and updates blueprint wall quads around the outside of blueprint parts. The first
 * RefreshVisibility call subscribes to blueprint, physical and destroyed part events; those events
 * and any mode change add affected blueprint parts to a pending set and register for a geometry
 * refresh. RefreshGeometry then recalculates every cell of each pending part and its neighbours,
 * then clears the set.
 */
using Garvetix.Simulation;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Repairs;
using Halfling.Geometry;
using Halfling.Serialization;
using System.Collections.Generic;

namespace Garvetix.Ships.Blueprints
{
	[ReflectiveSerialization( Explicit = true )]
	class ExternalBlueprintWallRules
	{
		[Serialize]
		public AmbiguousBlendSprite[] AmbiguousSprites;
		/// <summary>
		/// Built lazily on the first lookup from AmbiguousSprites and keyed by situation code; a
		/// code with no entry makes the indexer throw.
		/// </summary>
		private Dictionary<byte, UnambiguousBlendSprite> _unambiguousSprites;

		public UnambiguousBlendSprite GetUnambiguousSprite( byte sitCode )
		{
			if( _unambiguousSprites is null )
			{
				_unambiguousSprites = new Dictionary<byte, UnambiguousBlendSprite>();
				AmbiguousBlendSprite.CreateUnambiguousSprites( AmbiguousSprites, _unambiguousSprites, allowUndefinedBlendSprites: false );
			}

			return _unambiguousSprites[ sitCode ];
		}

		public IEnumerable<AtlasSprite> GetAtlasSprites()
		{
			// Flattens every random damage-level sprite from each ambiguous sprite.
			foreach( var ams in AmbiguousSprites )
			{
				foreach( var sprites in ams.RandomDamageLevelSprites )
				{
					foreach( var sprite in sprites )
					{
						yield return sprite;
					}
				}
			}
		}
	}

	/// <summary>
	/// Manages the generation and rendering of blueprint walls that appear on the exterior of external blocks.
	/// </summary>
	partial class ExternalBlueprintWallsManager : SimpleShipComponent, IGeometryRefreshable
	{
		public ExternalBlueprintWallRules Rules => Ship.Rules.Blueprints.ExternalWalls;

		private readonly Dictionary<IntVector2, ManagedShipQuad> _walls = new Dictionary<IntVector2, ManagedShipQuad>();
		private readonly HashSet<BlueprintPart> _updatedParts = new HashSet<BlueprintPart>();
		private BlueprintGraphicsMode? _mode;

		public ExternalBlueprintWallsManager( Ship ship ) : base( ship )
		{
		}

		public void RefreshVisibility( BlueprintGraphicsMode mode )
		{
			// _mode is null only before the first call and is set further down, so event handlers
			// are attached just once.
			if( _mode is null )
			{
				Ship.BlueprintParts.PartAdded += OnBlueprintPartAdded;
				Ship.BlueprintParts.PartRemoved += OnBlueprintPartRemoved;
				Ship.Parts.PartAdded += OnPhysicalPartAddedOrRemoved;
				Ship.Parts.PartRemoved += OnPhysicalPartAddedOrRemoved;
				Ship.DestroyedParts.PartAdded += OnDestroyedPartAddedOrRemoved;
				Ship.DestroyedParts.PartRemoved += OnDestroyedPartAddedOrRemoved;
			}

			// A mode change can alter every wall, so all blueprint parts are queued.
			if( mode != _mode )
			{
				foreach( var part in Ship.BlueprintParts )
				{
					_updatedParts.Add( part );
				}
				Ship.BlueprintRenderer!.RegisterGeometryRefresh( this );
				_mode = mode;
			}
		}

		void IGeometryRefreshable.RefreshGeometry( Ship callingShip )
		{
			// The set removes duplicates, so a part queued by several events is redrawn once per
			// refresh.
			foreach( var part in _updatedParts )
			{
				UpdateCells( part );
			}
			_updatedParts.Clear();
		}

		private void OnBlueprintPartAdded( BlueprintPart part )
		{
			// Temporary validity-check updates are ignored so they cause no redraws.
			if( Ship.BlueprintParts.IsDoingTempValidityCheckUpdate )
			{
				return;
			}
			_updatedParts.Add( part );
			Ship.BlueprintRenderer!.RegisterGeometryRefresh( this );
		}

		private void OnBlueprintPartRemoved( BlueprintPart part )
		{
			if( Ship.BlueprintParts.IsDoingTempValidityCheckUpdate )
			{
				return;
			}
			_updatedParts.Add( part );
			Ship.BlueprintRenderer!.RegisterGeometryRefresh( this );
		}

		private void OnPhysicalPartAddedOrRemoved( Part part )
		{
			// Building or destroying a real part changes the blueprint walls only through its
			// matching blueprint part, if there is one.
			if( Ship.BlueprintParts.GetMatchingPart( part ) is BlueprintPart bp )
			{
				_updatedParts.Add( bp );
				Ship.BlueprintRenderer!.RegisterGeometryRefresh( this );
			}
		}

		private void OnDestroyedPartAddedOrRemoved( DestroyedPart part )
		{
			if( Ship.BlueprintParts.GetMatchingPart( part ) is BlueprintPart bp )
			{
				_updatedParts.Add( bp );
				Ship.BlueprintRenderer!.RegisterGeometryRefresh( this );
			}
		}

		private void UpdateCells( BlueprintPart part )
		{
			foreach( var cell in part.GetCells( PartRectType.Physical ) )
			{
				UpdateCell( cell );
			}
			// Adjacent cells are redone as well because their walls depend on whether this part is
			// there.
			foreach( var cell in part.GetAdjacentCells( PartRectType.Physical ) )
			{
				UpdateCell( cell );
			}
		}

		private void UpdateCell( IntVector2 cell )
		{
			var sitCode = CalculateSitCode( cell );

			UpdateCell( cell, sitCode );
		}

		private bool ShouldNotHaveWall( AdjacencyFlags ourWalls, IntVector2 ourCell, IntVector2 theirCell, AdjacencyFlags ourWallToCheck )
		{
			// In Delta mode only blueprint parts with neither a matching physical nor a matching
			// destroyed part count, so walls are drawn just around unbuilt parts.
			static bool _Condition( BlueprintPart bp )
			{
				return bp.MatchingPhysicalPart == null &&
					   bp.MatchingDestroyedPart == null;
			}

			// Only the single side under test is kept from our flags.
			ourWalls &= ourWallToCheck;
			AdjacencyFlags theirWalls;
			// A virtual internal cell between the two cells counts as fully walled on their side.
			if( Ship.BlueprintParts.HasVirtualInternalCell( ourCell, theirCell, _mode == BlueprintGraphicsMode.Delta ? _Condition : null ) )
			{
				theirWalls = AdjacencyFlags.All;
			}
			else
			{
				var theirPart = Ship.BlueprintParts[ theirCell, PartRectType.Physical ];
				if( theirPart != null && _mode == BlueprintGraphicsMode.Delta &&
					( theirPart.MatchingPhysicalPart != null ||
					  theirPart.MatchingDestroyedPart != null ) )
				{
					// In Delta mode a neighbour that is already built or destroyed is treated as
					// empty.
					theirPart = null;
				}
				theirWalls = theirPart?.Rules.GetBlueprintExternalWalls( theirCell, theirPart.Location, theirPart.Rotation, theirPart.FlipX ) ?? AdjacencyFlags.None;
			}
			// Their flags are masked to ourWallToCheck turned by RotateFlip( 2, false ).
			theirWalls &= ourWallToCheck.RotateFlip( 2, false );

			// The wall is dropped when either side lacks its flag. For example, if our side has
			// the flag but the neighbour gives None, the result is true.
			return ourWalls == AdjacencyFlags.None || theirWalls == AdjacencyFlags.None;
		}
	}
}
