/*
 * Multiplayer input that fires a list of part UI triggers. Execute first collects every trigger
 * that passes its checks into a pooled temporary list, then fires them. This way, firing one
 * trigger cannot change whether a later trigger in the same input is accepted.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships.Parts.UI;
using Halfling.Collections;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "UITrigger")]
internal class MPUITriggersInput : MPInput
{
	[Serialize(ReadContentOnly = true)]
	public List<PartUITrigger> Triggers { get; } = new List<PartUITrigger>();

	/// <summary>
	/// Empty when the list holds no triggers.
	/// </summary>
	public override bool IsEmpty => Triggers.Count == 0;

	public MPUITriggersInput()
	{
	}

	public MPUITriggersInput(PartUITrigger trigger)
	{
		if (trigger == null)
		{
			throw new ArgumentNullException("trigger");
		}
		Triggers.Add(trigger);
	}

	public MPUITriggersInput(IEnumerable<PartUITrigger> triggers)
	{
		if (triggers == null)
		{
			throw new ArgumentNullException("triggers");
		}
		// Triggers are stored as a list, so a trigger passed twice is kept twice.
		Triggers.AddRange(triggers);
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		using (TempList<PartUITrigger> tempList = TempList<PartUITrigger>.Alloc())
		{
			foreach (PartUITrigger trigger in Triggers)
			{
				// Null triggers are skipped even when forced. Otherwise force skips all checks;
				// without it the ship must exist, the trigger must be operational, its part not
				// destroyed, and command rights are needed only if its rules require them.
				if (trigger != null && (force || (trigger.Ship != null && trigger.IsOperational && (!trigger.Rules.RequiresCommand || trigger.Ship.Commands.CanExecuteCommandsFrom(playerIndex)) && trigger.Ship.ExistsInSim(game.Sim) && !trigger.Part.IsDestroyed)))
				{
					tempList.Add(trigger);
				}
			}
			// A trigger listed twice passes its checks twice and therefore fires twice.
			foreach (PartUITrigger item in tempList)
			{
				item.Trigger();
			}
		}
	}
}
