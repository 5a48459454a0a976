/*
 * Lines ships up on two wings around a lead ship. Ships are sorted by formation order, heavier
 * mass and unique ID, and the first becomes the lead, or has its follow command cleared. The rest
 * alternate wings, each following the lead at a distance that grows along its wing, at the wing's
 * angle offset by the lead's heading.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Ships.Commands;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Pooling;

namespace Garvetix.Ships.Formations
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "Line")]
	[ReflectivePortableHashing(Explicit = true)]
	class LineFormation : BuiltInFormation
	{
		[Serialize(Optional = true), PortableHash]
		public Direction LeftWingAngle = Direction.Up;

		[Serialize(Optional = true), PortableHash]
		public Direction RightWingAngle = Direction.Down;

		/// <summary>
		/// Extra gap as a fraction of the larger radius of two neighbours on the same wing.
		/// </summary>
		[Serialize, PortableHash]
		public float RadiusFactor;

		public override MPInput MakeFormationInput(IEnumerable<Ship> ships, bool collisionAvoidance, bool playSound)
		{
			if (ships == null)
				throw new ArgumentNullException(nameof(ships));

			MPMultiInput result = new MPMultiInput();
			using var sorted = TempList<Ship>.Alloc();
			sorted.AddRange(ships);
			if (sorted.Count <= 1)
				return result;

			sorted.Sort(_CompareShips);
			Ship lead = sorted[0];
			if (lead.Commands.CurDisplayedCommand is FollowCommand)
				result.SubInputs.Add(MPRemoveCommandInput.ClearCommands(lead, true));
			else
				result.SubInputs.Add(new MPMakeLeadShipInput(lead));

			float leftRadius = lead.WorldBoundingRadius, rightRadius = lead.WorldBoundingRadius, leftDist = 0f, rightDist = 0f;
			var followCmds = new MPEnqueueCommandsInput(false, playSound);
			for (int i = 1; i < sorted.Count; i++)
			{
				// Odd indices go on the left and even ones on the right, so i = 1, 2, 3 go left,
				// right, left.
				bool left = (i % 2) == 1;
				Ship ship = sorted[i];
				float radius = ship.WorldBoundingRadius,
					prevRadius = left ? leftRadius : rightRadius,
					dist = radius + prevRadius + RadiusFactor * Mathx.Max(radius, prevRadius);
				if (left)
					leftDist += dist;
				else
					rightDist += dist;

				var followCmd = new FollowCommand(ship, ship.Commands.AllocLocalCommandID(), lead, collisionAvoidance, false, false);
				followCmd.FollowRadius = left ? leftDist : rightDist;
				// Ships on the left take RightWingAngle and ships on the right take LeftWingAngle.
				followCmd.FollowAngle = (left ? RightWingAngle : LeftWingAngle) + (Angle)lead.FlightDirection;
				followCmd.Rotation = lead.FlightDirection - (Angle)ship.FlightDirection;
				followCmd.RotationMode = FollowRotationMode.TargetRotationRelative;
				followCmds.Commands.Add(followCmd);

				// Keeps this radius so the next ship on the same wing can space itself from this
				// one.
				if (left)
					leftRadius = radius;
				else
					rightRadius = radius;
			}
			result.SubInputs.Add(followCmds);
			return result;
		}

		/// <summary>
		/// Formation order first, then heavier mass, then lower unique ID, which makes the order
		/// total.
		/// </summary>
		internal static int _CompareShips(Ship s1, Ship s2)
		{
			int c = s1.Metadata.FormationOrder.CompareTo(s2.Metadata.FormationOrder);
			if (c != 0)
				return c;
			
			c = s2.Parts.Mass.CompareTo(s1.Parts.Mass);
			if (c != 0)
				return c;

			return s1.UniqueID.CompareTo(s2.UniqueID);
		}
	}
}
