/*
 * Finds crew walking routes over a ship's blueprint cell grid by running the inherited A* search,
 * with the nested NodeProvider deciding which neighbouring cells may be entered. Each public query
 * first asks the search for goal cells that satisfy a predicate, takes the first goal it yields,
 * then searches again from the part's rectangle to that goal to fill the caller's path collection.
 * The node provider reads parts and doors from the given ShipUpdateInfo when there is one, and
 * otherwise from the ship's blueprint part and door managers.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Resources;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Parts.Resources;
using Halfling.Geometry;
using Halfling.Pathfinding;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Blueprints
{
	class BlueprintPathfinder : AStarPathfinder<IntVector2>
	{
		readonly NodeProvider _nodeProvider;
		readonly Ship _ship;

		public BlueprintPathfinder( Ship ship, ShipUpdateInfo sui = null ) : base( new NodeProvider( ship, sui ) )
		{
			// The base class keeps the provider under its interface type, so it is cast back here
			// to reach GetPart for the goal predicates.
			_nodeProvider = (NodeProvider)base._nodeProvider;
			_ship = ship;
		}

		/// <returns>
		/// The distance from <paramref name="part"/> to the closest crew source, or <see cref="float.PositiveInfinity"/> if there are no valid paths.
		/// </returns>
		public float GetPathToNearestCrewSource( PartInfo part, ICollection<IntVector2> path )
		{
			// The predicate's `!.Value` relies on the node provider only yielding cells that hold
			// a part, and on the start cells lying inside the part's own rectangle.
			foreach( var (goal, dist) in FindAllShortestPaths( part.PhysicalRect, cell =>
			{
				var targetPart = _nodeProvider.GetPart( cell )!.Value;
				return targetPart != part && targetPart.Rules.CrewCapacity > 0;
			}, data: 5_000 ) )
			{
				// The loop returns on its first goal, so only that goal is used; the second search
				// rebuilds the route into path and supplies the returned distance.
				return FindShortestPath( part.PhysicalRect, goal, path );
			}

			// Reached only when the goal search yields nothing.
			return float.PositiveInfinity;
		}

		public float GetPathToNearestResourceSupplier( PartInfo part, ID<ResourceRules> resourceType, Func<PartInfo, ID<PartToggleGuiRules>, int> getToggleMode, ICollection<IntVector2> path )
		{
			// A part that can itself supply this resource may only draw from suppliers that are
			// not also supplier targets. For example, with two tanks that each supply and receive
			// fuel and a pure generator, a tank requester skips the other tank and only accepts
			// the generator.
			var allowIntermediateSuppliers = !part.Rules.CanBeResourceSupplierForType( resourceType );

			foreach( var (goal, dist) in FindAllShortestPaths( part.PhysicalRect, cell =>
			{
				var targetPart = _nodeProvider.GetPart( cell )!.Value;
				if( targetPart != part && targetPart.Rules.CanBeResourceSupplierForType( resourceType ) &&
					( allowIntermediateSuppliers || !targetPart.Rules.CanBeResourceSupplierTargetForType( resourceType ) ) )
				{
					// Passing the cell lets grid components be tested against the exact cell
					// reached rather than the whole part.
					return CheckForSupplierOrFill( targetPart, cell, targetPart.Rules.Components );
				}

				return false;
			}, data: 5_000 ) )
			{
				return FindShortestPath( part.PhysicalRect, goal, path );
			}

			return float.PositiveInfinity;

			// Recursively walks a part's components and answers true when one of them supplies
			// resourceType at this cell. Toggled component groups are searched only while their
			// blueprint toggle is on.
			bool CheckForSupplierOrFill( PartInfo p, IntVector2 cell, IEnumerable<PartComponentRules> components )
			{
				foreach( var comp in components )
				{
					if( comp is BaseResourceStorageRules gridRules )
					{
						if( gridRules is TypedResourceGridRules typedGrid )
						{
							// Typed grids cover only part of the part, so the ship cell is first
							// converted to rules-relative coordinates, taking location, rotation
							// and flip into account.
							if( !typedGrid.GridRect.Contains( p.Rules.GetRulesRelativeCell( cell, p.Location, p.Rotation, p.FlipX ) ) )
							{
								continue;
							}
						}

						if( gridRules.SuppliesResources && gridRules.ResourceType == resourceType )
						{
							return true;
						}
					}
					else if( comp is FlexResourceGridRules flexRules )
					{
						if( !flexRules.GridRect.Contains( p.Rules.GetRulesRelativeCell( cell, p.Location, p.Rotation, p.FlipX ) ) )
						{
							continue;
						}

						// A flex grid's resource type is not fixed by the rules and is read from
						// the ship metadata for this cell; a null type never matches.
						var type = _ship.Metadata.GetFlexResourceGridType( cell );
						if( type != null && type == resourceType )
						{
							return true;
						}
					}
					else if( comp is PartToggledComponentsRules toggledComps )
					{
						if( toggledComps.IncludeInBlueprints )
						{
							// The toggle state comes from the caller's getToggleMode callback for
							// this part and toggle ID.
							if( toggledComps.IsBlueprintToggleOn( p.Rules, id => getToggleMode( p, id ) ) )
							{
								if( CheckForSupplierOrFill( p, cell, toggledComps.Components ) )
								{
									return true;
								}
							}
						}
					}
				}

				return false;
			}
		}

		class NodeProvider : INodeProvider<IntVector2>
		{
			readonly BlueprintPartsManager _parts;
			readonly BlueprintDoorsManager _doors;
			readonly ShipUpdateInfo _sui;

			public NodeProvider( Ship ship, ShipUpdateInfo sui )
			{
				if( ship is null )
				{
					throw new ArgumentNullException( nameof( ship ) );
				}
				// A ShipUpdateInfo belonging to another ship would make lookups read the wrong
				// grid, so the mismatch is rejected up front.
				if( sui != null && sui.Ship != ship )
				{
					throw new ArgumentException( "ShipUpdateInfo's ship does not match the specified ship." );
				}

				_parts = ship.BlueprintParts;
				_doors = ship.BlueprintDoors;
				_sui = sui;
			}

			public IEnumerable<IntVector2> GetAdjacentNodes( IntVector2 cell )
			{
				// The current cell must hold a part; `!.Value` throws otherwise.
				var fromPart = GetPart( cell )!.Value;

				if( IsValidPathTarget( new IntVector2( cell.X - 1, cell.Y ), TravelDirection.Left ) )
				{
					yield return new IntVector2( cell.X - 1, cell.Y );
				}
				if( IsValidPathTarget( new IntVector2( cell.X + 1, cell.Y ), TravelDirection.Right ) )
				{
					yield return new IntVector2( cell.X + 1, cell.Y );
				}
				// Up is Y − 1 and Down is Y + 1, so Y grows downward on this grid.
				if( IsValidPathTarget( new IntVector2( cell.X, cell.Y - 1 ), TravelDirection.Up ) )
				{
					yield return new IntVector2( cell.X, cell.Y - 1 );
				}
				if( IsValidPathTarget( new IntVector2( cell.X, cell.Y + 1 ), TravelDirection.Down ) )
				{
					yield return new IntVector2( cell.X, cell.Y + 1 );
				}

				bool IsValidPathTarget( IntVector2 cell2, TravelDirection dir )
				{
					// The part being left must allow movement in this direction after its rotation
					// and flip are applied, and the part being entered must allow it too.
					if( fromPart.Rules.CrewSpeedFactor.GetSpeed( dir, fromPart.Rotation, fromPart.FlipX ) <= 0 )
					{
						return false;
					}

					if( GetPart( cell2 ) is not PartInfo toPart ||
						toPart.Rules.CrewSpeedFactor.GetSpeed( dir, toPart.Rotation, toPart.FlipX ) <= 0 )
					{
						return false;
					}

					// Each side is asked about its own cell; the entered part is checked with the
					// opposite direction because it is crossed from that side.
					if( fromPart.Rules.IsTravelBlocked( cell, dir, fromPart.Location, fromPart.Rotation, fromPart.FlipX ) ||
						toPart.Rules.IsTravelBlocked( cell2, dir.Opposite(), toPart.Location, toPart.Rotation, toPart.FlipX ) )
					{
						return false;
					}

					// A step between two different parts that are walled against each other is
					// allowed only when a door sits on the boundary between the source part's
					// rectangle and the target cell.
					if( toPart != fromPart && fromPart.Rules.IsWalledAgainst( toPart.Rules ) )
					{
						var doorLoc = DoorLocation.BetweenRectAndCell( fromPart.PhysicalRect, cell2 );
						if( GetDoor( doorLoc ) is null )
						{
							return false;
						}
					}

					return true;
				}
			}

			public float EstimateDistanceBetween( IntVector2 cell1, IntVector2 cell2 )
			{
				// Manhattan distance fits the four-way moves, e.g. (1,2) to (4,0) gives 3 + 2 = 5.
				return cell1.ManhattanDistanceTo( ref cell2 );
			}

			/// <summary>
			/// The ShipUpdateInfo view takes priority whenever it was supplied, so neighbours and
			/// goal predicates always read the same source.
			/// </summary>
			public PartInfo? GetPart( IntVector2 cell )
			{
				if( _sui != null )
				{
					return _sui.GetCurrentBlueprintPartAtCell( cell, PartRectType.Physical );
				}
				else
				{
					return _parts[ cell, PartRectType.Physical ];
				}
			}

			DoorInfo? GetDoor( DoorLocation loc )
			{
				if( _sui != null )
				{
					return _sui.GetCurrentBlueprintDoorAtLocation( loc );
				}
				else
				{
					var door = _doors[ loc ];
					return door != null ? (DoorInfo)door : null;
				}
			}
		}
	}
}
