/*
 * Keeps a ship wandering inside a patrol circle. The circle is centered on the world origin or the
 * AI origin, and its radius comes from the AI parameters or DefaultPatrolRadius. On each update
 * the current move command is kept if its location is inside the circle, is not a doodad location
 * to avoid, is clear of other ships, and the move is not yet satisfied. Otherwise a random point
 * in the circle is clamped and checked. A valid point is either written into the existing move
 * command or becomes a new one. An invalid point changes nothing, and a new point is tried on the
 * next update.
 */
using Garvetix.Data;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.PortableHashing;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.AI.StrategyModules
{
    [ReflectiveSerialization( Explicit = true )]
    class AIAreaPatrolModule : AIStrategyModule
    {
        #region Inspector

        public AIAreaPatrolModuleRules Rules { get; }

        #endregion

        public AIAreaPatrolModule( AIAreaPatrolModuleRules rules )
        {
            Rules = rules ?? throw new ArgumentNullException( nameof( rules ) );
        }

        public override bool Update( Ship ship, ShipAI ai )
        {
            SimRoot sim = ship.Sim;

            // With null parameters, the patrol uses the AI origin and the rules' default radius.
            bool useWorldOriginForPatrol = ai.Parameters?.PatrolAroundWorldOrigin ?? false;
            Vector2 patrolCenter = useWorldOriginForPatrol ? Vector2.Zero : ai.Origin;
            float patrolRadius = ai.Parameters?.PatrolRadius ?? Rules.DefaultPatrolRadius;

            Circle patrolArea = new( in patrolCenter, patrolRadius );

            bool _HasValidPatrolCommand()
            {
                // The location must pass all three checks and the move must be unsatisfied, or a
                // new point is drawn.
                if ((ship.Commands.CurConfirmedCommand as MoveCommand)?.Location is { } commandLocation &&
                    patrolArea.Contains( in commandLocation ) &&
                    _IsValidPatrolLoc( commandLocation ) &&
                    !(ship.Commands.CurConfirmedCommand as MoveCommand).IsSatisfied())
                {
                    return true;
                }

                return false;
            }

            // A point is valid when the doodads do not ask to avoid it within the buffer, and no
            // ship intersects a circle of this ship's bounding radius placed there.
            bool _IsValidPatrolLoc( Vector2 dest )
            {
                return
                    !sim.Doodads.ShouldAvoidLocation( dest, Rules.AvoidableDoodadTags, Rules.AvoidableDoodadBuffer ) &&
                    !sim.Ships.DetHasIntersectingWith(
                        new Circle( in dest, ship.WorldBoundingRadius )
                    );
            }

            if (!_HasValidPatrolCommand())
            {
                Vector2 location = ship.Rand.PointInside( patrolArea );
                // The clamp can push the point outside the patrol circle. Its validity is still
                // checked here, but containment is not. Such a point fails the containment check
                // on the next update and gets replaced.
                sim.Mode.ClampAIDestination( ship, ref location );

                if (_IsValidPatrolLoc( location ))
                {
                    // Retargeting the current move command avoids allocating a new command ID.
                    if (ship.Commands.CurConfirmedCommand as MoveCommand is { } moveCommand)
                    {
                        moveCommand.Location = location;
                    }
                    else
                    {
                        ship.Commands.EnqueueCommand( new MoveCommand(
                            ship,
                            ship.Commands.AllocGlobalCommandID(),
                            location: location,
                            rotation: null,
                            collisionAvoidance: true,
                            isTentative: false,
                            forceDestinationRotation: false,
                            waitForCrew: false ) );
                    }
                }
            }

            // This returns true even when no valid point was found on this update.
            return true;
        }

        /// <summary>
        /// The module keeps no state of its own, so a clone only needs the shared rules.
        /// </summary>
        public override AIStrategyModule Clone( AIParameters parameters )
        {
            return new AIAreaPatrolModule( Rules );
        }
    }

    [ReflectiveSerialization( Explicit = true )]
    [SerialDerivedType( TypeName = "AreaPatrol" )]
    [ReflectivePortableHashing( Explicit = true )]
    class AIAreaPatrolModuleRules : AIStrategyModuleRules
    {
        [Serialize, PortableHash] public float DefaultPatrolRadius;
        /// <summary>
        /// Optional tag set passed straight to ShouldAvoidLocation, along with the buffer below.
        /// </summary>
        [Serialize( Optional = true ), PortableHash] public HashSet<ID<IAvoidableDoodad>> AvoidableDoodadTags;
        [Serialize( Optional = true ), PortableHash] public float AvoidableDoodadBuffer;

        public override AIStrategyModule CreateModule( AIParameters parameters )
        {
            return new AIAreaPatrolModule( this );
        }
    }
}
