using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships;
using Halfling;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	/// <summary>
	/// Fills every stackable resource of the ships to capacity, for free. Only allowed where the
	/// sim mode allows free building.
	/// </summary>
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "RestockResources")]
	internal class MPRestockResourcesInput : MPInput
	{
		public override bool IsEmpty => Ships.Count == 0;

		[Serialize(ReadContentOnly = true)]
		public List<Ship> Ships { get; } = new List<Ship>();

		public MPRestockResourcesInput() { }

		public MPRestockResourcesInput(IEnumerable<Ship> ships)
		{
			Ships.AddRange(ships);
		}

		/// <summary>
		/// Force skips the free-build, command and presence checks but still skips null entries.
		/// </summary>
		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (!force && !game.Sim.Mode.AllowFreeBuild)
				return;
			foreach (var ship in Ships)
			{
				if (ship == null || (!force && (!ship.Commands.IsCommandableBy(playerIndex) || !ship.ExistsInSim(game.Sim))))
					continue;
				foreach (var rules in GameApp.Rules.Resources)
				{
					if (rules.IsStackable)
					{
						// Capacity left after deliveries already under way, as the paid restock
						// of Domination counts it.
						int missingResources = Mathx.Max(ship.Resources.GetRemainingCapacity(rules.ID, false, true, true, false, false, false, false, null, MPValueType.Confirmed), 0);
						if (missingResources > 0)
							ship.Resources.AddResources(rules.ID, missingResources, true);
					}
				}
			}
		}
	}
}
