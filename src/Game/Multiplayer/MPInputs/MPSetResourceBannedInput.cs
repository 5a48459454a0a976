/*
 * Multiplayer input that bans or unbans one resource type on a ship. The sender applies it at once
 * through Execute with its own identity. The banned set exists only while it holds at least one
 * entry.
 */
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetResourceBanned")]
internal class MPSetResourceBannedInput : MPInput
{
	[Serialize]
	public Ship Ship { get; private set; }

	[Serialize]
	public ID<ResourceRules> ResourceType { get; private set; }

	[Serialize]
	public bool Banned { get; private set; }

	protected MPSetResourceBannedInput()
	{
	}

	public MPSetResourceBannedInput(Ship ship, ID<ResourceRules> resourceType, bool banned)
	{
		Ship = ship;
		ResourceType = resourceType;
		Banned = banned;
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
		if (Banned)
		{
			// The set is created only when the first ban is added.
			Ship.Metadata.BannedResourceTypes ??= new();
			Ship.Metadata.BannedResourceTypes.Add(ResourceType);
		}
		else if (Ship.Metadata.BannedResourceTypes != null)
		{
			Ship.Metadata.BannedResourceTypes.Remove(ResourceType);
			// Removing the last ban sets the field back to null, so within this code "no bans" is
			// represented by null rather than an empty set; unbanning when it is already null does
			// nothing.
			if (Ship.Metadata.BannedResourceTypes.Count == 0)
			{
				Ship.Metadata.BannedResourceTypes = null;
			}
		}
	}
}
