/*
 * Adds a ship to a numbered control group for the issuing player. Groups are stored per player key
 * in the ship's metadata as a set of integers, so each player keeps their own groups.
 */
using Halfling.Pooling;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "AddShipGroup")]
	internal class MPAddShipGroupInput : MPInput
	{
		[Serialize]
		public Ship Ship { get; private set; }

		[Serialize]
		public int Group { get; private set; }

		protected MPAddShipGroupInput() { }

		public MPAddShipGroupInput(Ship ship, int group)
		{
			Ship = ship;
			Group = group;
		}

		/// <summary>
		/// Runs the full Execute at once with the local player's index and ID, so the group appears
		/// before the input is processed.
		/// </summary>
		public override void ExecuteLocalImmediate(GameRoot game)
		{
			this.Execute(game, game.LocalPlayerIndex, game.NetManager.LocalPlayerID);
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (Ship == null)
				return;

	  // The set is created on first use; adding a group number already in it does nothing.
	  var	key = game.Mode.GetMetadataPlayerKey(playerID);
			if (!Ship.Metadata.ControlGroupsByPlayer.TryGetValue(key, out var set))
				Ship.Metadata.ControlGroupsByPlayer.Add(key, set = new System.Collections.Generic.HashSet<int>());

			set.Add(Group);
		}
	}
}
