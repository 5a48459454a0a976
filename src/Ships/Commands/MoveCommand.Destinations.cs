using System.Collections.Generic;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;

namespace Garvetix.Ships.Commands
{
	internal partial class MoveCommand
	{
		/// <summary>
		/// The place the move leads to, from origin: its location (the origin when it has none),
		/// turned to its rotation, or facing the travel from origin without one. While an
		/// adjustment is dragged, that is shown instead.
		/// </summary>
		public override void GetWorldDestinations(List<(Vector2 loc, Direction rot, Time arrivalTime, Color color)> dests, Vector2 origin)
		{
			if (AdjustmentCommand != null)
			{
				((MoveCommand)AdjustmentCommand).GetWorldDestinations(dests, origin);
				return;
			}
			var dest = Location ?? origin;
			var rot = GetWorldVisualRotation()
				?? (origin == dest ? Ship.WorldRotation : origin.DirectionTo(dest) - (float)Ship.FlightDirection);
			dests.Add((dest, rot, PlayerTimeGiven, Settings.GetCurrentPlayerColor()));
		}

		protected override float GetPredictedArrivalTime(Command whoIsAsking)
		{
			return PredictArrivalTime(Location ?? Ship.DetWorldCenter);
		}

		private sealed partial class SeparationState
		{
			/// <summary>
			/// The way command i's destination moves off command j's: away from it, or, where the
			/// two coincide, the way their ships stand from each other.
			/// </summary>
			public Vector2 GetSeparationDirection(int i, int j)
			{
				var away = MoveCommands[i].Location!.Value - MoveCommands[j].Location!.Value;
				return away.IsZero ? MoveCommands[i].Ship.DetWorldCenter - MoveCommands[j].Ship.DetWorldCenter : away;
			}
		}
	}
}
