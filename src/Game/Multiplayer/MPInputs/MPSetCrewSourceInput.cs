/*
 * Serializable multiplayer input that moves a list of crew onto one crew source and, when needed,
 * onto that source's ship. Execute first checks that the target ship exists in the simulation and
 * accepts crew commands from the player. It then handles the crew in list order: while the source
 * has free capacity each crew member is simply moved. Once it is full, each crew member is swapped
 * with the last already-assigned member that is not in this input's list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Crew;
using Garvetix.Ships.Parts.Crew;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetCrewSource")]
internal class MPSetCrewSourceInput : MPInput
{
	[Serialize]
	public CrewSource CrewSource { get; private set; }

	[Serialize(ReadContentOnly = true)]
	public List<CrewSoul> Crews { get; } = new List<CrewSoul>();

	/// <summary>
	/// An input with no crew or no source does nothing.
	/// </summary>
	public override bool IsEmpty => Crews.Count == 0 || CrewSource == null;

	private MPSetCrewSourceInput()
	{
	}

	public MPSetCrewSourceInput(IEnumerable<CrewSoul> crew, CrewSource source)
	{
		if (crew == null)
		{
			throw new ArgumentNullException("crew");
		}
		if (source == null)
		{
			throw new ArgumentNullException("source");
		}
		Crews.AddRange(crew);
		CrewSource = source;
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		if (CrewSource?.Ship == null || !CrewSource.Ship.ExistsInSim(game.Sim) || !CrewSource.Ship.Commands.CanExecuteCrewCommandsFrom(playerIndex))
		{
			return;
		}
		foreach (CrewSoul crew in Crews)
		{
			// Crew already on this source, without a living home ship, not commandable by the
			// player, or unable to reach the source are skipped individually.
			if (crew?.CrewSource == CrewSource || crew?.HomeShip == null || !crew.HomeShip.ExistsInSim(game.Sim) || !crew.HomeShip.Commands.CanExecuteCrewCommandsFrom(playerIndex) || !crew.HasPathTo(CrewSource))
			{
				continue;
			}
			if (CrewSource.RemainingCapacity > 0)
			{
				crew.CrewSource?.UnassignCrew(crew);
				CrewSource.AssignCrew(crew);
				crew.Job?.UnassignCrew(crew);
				MoveToSourceShip(crew);
				continue;
			}
			// When the source is full, a crew member with no current source has no slot to swap
			// into, so all remaining crew are abandoned.
			if (crew.CrewSource == null)
			{
				break;
			}
			// Members named in this input are excluded so two listed crew are never swapped
			// against each other.
			CrewSoul crewSoul = CrewSource.AssignedCrew.LastOrDefault((CrewSoul c2) => !Crews.Contains(c2));
			if (crewSoul != null)
			{
				CrewSource crewSource = crew.CrewSource;
				// The displaced member takes the incoming crew's old source, so it must be able to
				// reach it; otherwise this crew member is left as is and the loop continues.
				if (crewSoul.HasPathTo(crewSource))
				{
					crewSoul.CrewSource.UnassignCrew(crewSoul);
					crew.CrewSource.UnassignCrew(crew);
					CrewSource.AssignCrew(crew);
					crewSource.AssignCrew(crewSoul);
					crew.Job?.UnassignCrew(crew);
					crewSoul.Job?.UnassignCrew(crewSoul);
					MoveToSourceShip(crew);
					MoveToSourceShip(crewSoul);
				}
			}
			else
			{
				break;
			}
		}
	}

	private void MoveToSourceShip(CrewSoul c)
	{
		// Ship membership is changed only when the crew's home ship differs from the source's
		// ship.
		if (c.HomeShip != CrewSource.Ship)
		{
			c.HomeShip?.Crew.UnassignCrew(c, false, true);
			CrewSource.Ship.Crew.AssignCrew(c);
		}
	}
}
