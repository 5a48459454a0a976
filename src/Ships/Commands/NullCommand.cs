/*
 * Command that keeps the ship where it is. It reports the ship's current center as both its
 * destination and the origin for any later command, predicts an arrival time of zero, asks the
 * thrusters for zero output, and uses the move command's rules.
 */
using Halfling.Collections;
using Halfling.Geometry;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Commands
{
	// A command that tells the ship to stop
	internal class NullCommand : Command
	{
		public NullCommand(Ship ship) : base(ship, default, false)
		{
		}

		public override bool IsSatisfied()
		{
			throw new NotSupportedException();
		}

		public override Vector2 GetNextCommandOrigin(Vector2 prevCommandOrigin)
		{
			return Ship.WorldCenter;
		}

		public override (Vector2, Direction?) GetDestination()
		{
			return (Ship.DetWorldCenter, null);
		}

		public override void GetWorldDestinations(List<(Vector2, Direction, Halfling.Timing.Time, Halfling.Graphics.Color)> dests, Vector2 origin)
		{
			// Adds a single marker at the ship's present position and rotation, in the current
			// player's color.
			dests.Add((Ship.WorldCenter, Ship.Rotation, PlayerTimeGiven, Garvetix.Settings.GetCurrentPlayerColor()));
		}

		public override void SetThrusterActivations()
		{
			// A zero request is calculated first, and only then committed as the thrusters'
			// activation levels.
			Ship.Thrusters.CalculateDesiredSRV(Vector3.Zero, false);
			Ship.Thrusters.CommitActivationLevels();
		}

		protected override float GetPredictedArrivalTime(Command whoIsAsking)
		{
			return 0;
		}

		protected override Command CloneSubclass(CommandID newID)
		{
			throw new NotSupportedException();
		}

		protected override BaseCommandRules GetCommandRules()
		{
			return GameApp.Rules.Commands.Move;
		}
	}
}
