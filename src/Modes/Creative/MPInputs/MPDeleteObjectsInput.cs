using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.MPInputs;

/// <summary>
/// Takes the listed objects (ships, planets and other deletable objects) out of the simulation.
/// Objects are sent by their IDs; one that is already gone, or that can't be deleted, is skipped.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DeleteObjects")]
class MPDeleteObjectsInput : MPInput
{
	public override bool IsEmpty => Objects.Count == 0;

	[Serialize(ReadContentOnly = true)]
	public List<SimObject> Objects { get; } = new List<SimObject>();

	public MPDeleteObjectsInput(IEnumerable<IDeletableSimObject> objects)
	{
		Objects.AddRange(objects.OfType<SimObject>());
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		foreach (var obj in Objects)
		{
			if (obj is IDeletableSimObject deletable && obj.Root == game.Sim)
				deletable.DeleteSelf();
		}
	}
}
