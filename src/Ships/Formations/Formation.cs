/*
 * Base for formations that turn a set of ships into one multiplayer input.
 */
using System.Collections.Generic;
using Garvetix.Game.Multiplayer;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Formations
{
	abstract class Formation
	{
		public abstract MPInput MakeFormationInput(IEnumerable<Ship> ships, bool collisionAvoidance, bool playSound);
	}
}
