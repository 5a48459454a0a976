/*
 * Multiplayer input that replaces the set of parts in one numbered control group on a ship. The
 * sender applies it at once by running Execute with its own player index and ID. Executing again
 * on arrival gives the same result, because the group is cleared before being refilled.
 */
using Halfling;
using System;
using System.Collections.Generic;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Halfling.Collections;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetPartGroup")]
internal class MPSetPartGroupInput : MPInput
{
	[Serialize]
	public Ship Ship { get; private set; }

	[Serialize]
	public int Group { get; private set; }

	[Serialize(ReadContentOnly = true)]
	public List<PartSaveData> Parts { get; } = new List<PartSaveData>();

	protected MPSetPartGroupInput()
	{
	}

	public MPSetPartGroupInput(Ship ship, int group, IEnumerable<PartSaveData> parts = null)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		Ship = ship;
		Group = group;
		if (parts != null)
		{
			Parts.AddRange(parts);
		}
	}

	public override void ExecuteLocalImmediate(GameRoot game)
	{
		Execute(game, game.LocalPlayerIndex, game.NetManager.LocalPlayerID);
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		if (Ship == null || (!Ship.Commands.IsCommandableBy(playerIndex) && !force))
		{
			return;
		}
		// A group number with no entry yet gets a fresh set stored under it.
		if (!Ship.Metadata.PartControlGroups.TryGetValue(Group, out var value))
		{
			value = (Ship.Metadata.PartControlGroups[Group] = new HashSet<PartSaveData>());
		}
		// Clearing first makes this a replacement, not a merge; an empty Parts list leaves an
		// empty group in place, and duplicate parts collapse in the set.
		value.Clear();
		value.AddRange((IEnumerable<PartSaveData>)Parts);
	}
}
