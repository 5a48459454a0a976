/*
 * Keeps a ship following the fleet leader whose ID is in the AI parameters. The ID is first looked
 * up among live ships. If the leader is found there, its current confirmed command is set to match
 * the arrival times of formation followers, and this ship gets a follow command if it lacks one.
 * Otherwise, if the leader is in stasis, the ship moves to the stasis location. Update returns
 * false when there is no leader ID or the leader is in neither place.
 */
using Garvetix.Game;
using Garvetix.Ships.Commands;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.PortableHashing;
using Garvetix.Simulation;

namespace Garvetix.Ships.AI.StrategyModules
{
    [ReflectiveSerialization( Explicit = true )]
    class AIFollowFleetLeaderModule : AIStrategyModule
    {
        public override bool Update( Ship ship, ShipAI ai )
        {
            if (ai.Parameters?.FleetLeader is not { } leaderId)
            {
                return false;
            }

            SimRoot sim = ship.Sim;
            if (sim.Ships[leaderId] is { } leaderShip)
            {
                if (leaderShip.Commands.CurConfirmedCommand is {} curCommand)
                {
                    // This flag is set again on every update that finds the leader ship.
                    curCommand.MatchArrivalTimesOfFormationFollowers = true;
                }
                if (!_HasValidFollowCommand())
                {
                    ship.Commands.EnqueueCommand( new FollowCommand(
                        ship,
                        ship.Commands.AllocGlobalCommandID(),
                        leaderShip,
                        true,
                        false,
                        false )
                    {
                        RotationMode = FollowRotationMode.TargetRotationRelative,
                        Rotation = leaderShip.FlightDirection - ship.FlightDirection
                    } );
                }
                return true;
            }
            // Stasis is consulted only when no live ship has the leader's ID.
            if (sim.Stasis[leaderId] is {} leaderSS)
            {
                if (!_HasValidMoveCommand())
                {
                    ship.Commands.EnqueueCommand( new MoveCommand(
                        ship,
                        ship.Commands.AllocGlobalCommandID(),
                        leaderSS.Location,
                        null,
                        true, 
                        false, 
                        false, 
                        false) );
                }
                return true;
            }
            return false;

            // These local functions are declared after the return but read leaderShip and
            // leaderSS. They are called only in branches where the matching pattern has already
            // assigned that variable.
            bool _HasValidFollowCommand()
            {
                return ( ship.Commands.CurConfirmedCommand as FollowCommand )?.Target == leaderShip;
            }

            bool _HasValidMoveCommand()
            {
                // OriginalLocation is compared, so the move is replaced only when the leader's
                // stasis location itself changes.
                return (ship.Commands.CurConfirmedCommand as MoveCommand)?.OriginalLocation == leaderSS.Location;
            }
        }

        public override AIStrategyModule Clone( AIParameters parameters )
        {
            return new AIFollowFleetLeaderModule();
        }
    }

    [ReflectiveSerialization( Explicit = true )]
    [SerialDerivedType( TypeName = "FollowFleetLeader" )]
    [ReflectivePortableHashing( Explicit = true )]
    class AIFollowFleetLeaderModuleRules : AIStrategyModuleRules
    {
        public override AIStrategyModule CreateModule( AIParameters parameters )
        {
            return new AIFollowFleetLeaderModule();
        }
    }
}
