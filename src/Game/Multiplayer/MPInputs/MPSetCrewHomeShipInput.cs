/*
 * Moves a group of crew to a new home ship. The sender passes if they may give the target crew
 * commands or are allied with it. Failing that, they pass only if the target is junk and all crew
 * assigned to it belong to them. The batch is rejected if too many crew come from ships of another
 * owner. Each crew then moves only if it passes its own checks. When the target is junk, each move
 * also gives the ship to the crew's player and clears its roles and resource links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Network;
using Halfling.Serialization;
using Garvetix.Crew;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Roles;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetCrewHomeShip")]
	class MPSetCrewHomeShipInput : MPInput
	{
		[Serialize] public Ship HomeShip { get; private set; }

		public override bool IsEmpty
		{
			get
			{
				// Also empty when no home ship is set.
				return Crews.Count == 0 || HomeShip == null;
			}
		}

		[Serialize(ReadContentOnly = true)]
		public List<CrewSoul> Crews { get; } = new List<CrewSoul>();

		private MPSetCrewHomeShipInput()
		{
		}

		public MPSetCrewHomeShipInput(IEnumerable<CrewSoul> crew, Ship homeShip)
		{
			if (crew == null)
				throw new ArgumentNullException(nameof(crew));
			if (homeShip == null)
				throw new ArgumentNullException(nameof(homeShip));

			Crews.AddRange(crew);
			HomeShip = homeShip;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (HomeShip == null ||
					!HomeShip.ExistsInSim(game.Sim))
				return;

			// Crew-command permission and alliance are alternatives. Only when both fail does the
			// junk-ship exception below apply.
			if (!HomeShip.Commands.CanExecuteCrewCommandsFrom(playerIndex) &&
				!HomeShip.IsAlliesWith(playerIndex))
			{
				// Allow transferring crew to own junk ships onbehalf of this player.
				if (!HomeShip.IsJunk || !HomeShip.Crew.Assigned.All(c => c.PlayerIndex == playerIndex))
					return;
			}

			// Example: the target is owned by player 1 and Crews holds two crew from player 2's
			// ships, one from a player 1 ship and one null. numToAdd is 2; if the mode's limit is
			// 1, nothing moves.
			int numToAdd = Crews.Count(c => c?.HomeShip != null && 
				c.HomeShip.Metadata.PlayerIndex != HomeShip.Metadata.PlayerIndex);

			int maxAdditional = game.Sim.Mode.GetMaxAdditionalPlayerCrew(HomeShip.Metadata.PlayerIndex);

			// Note: This doesn't account for crew that were already on their homeship.
			if (numToAdd > maxAdditional)
			{
				// The whole batch is rejected; no crew is moved.
				return;
			}

			foreach (var crew in Crews)
			{
				// Each crew needs a home ship in the sim that the sender may crew-command. The two
				// bounding circles must also be within the crew's LoseHomeShipWarningDistance. A
				// crew failing any check is skipped while the others still move.
				if (crew?.HomeShip != null && 
					crew.HomeShip.ExistsInSim(game.Sim) &&
					crew.HomeShip.Commands.CanExecuteCrewCommandsFrom(playerIndex)
					&& crew.HomeShip.DetWorldBoundingCircle.DistanceTo(HomeShip.DetWorldBoundingCircle) <= crew.Rules.LoseHomeShipWarningDistance)
				{
					if (HomeShip.IsJunk)
					{
						// Runs once for each qualifying crew, so with several crew the last one's
						// PlayerIndex ends up as the owner.
						HomeShip.Metadata.PlayerIndex = crew.PlayerIndex;

						using (var roleUpdateInfo = RoleUpdateInfo.Alloc(HomeShip))
						{
							if (crew.HomeShip != null)
							{
								// Roles are copied from the ship the crew is leaving, using the
								// sim's random source.
								roleUpdateInfo.AddRoles(crew.HomeShip.Roles, game.Sim.Rand, true);
							}
							// Every crew source-to-target pair already on the ship is queued for
							// removal.
							foreach (var kvp in HomeShip.Metadata.CrewSourceTargets)
							{
								var (sourceData, targetData) = kvp;

								roleUpdateInfo.SourceTargetRemoves.Add(new SourceTargetChange(
									new PartInfo(sourceData, HomeShip.Rules),
									new PartInfo(targetData, HomeShip.Rules)));
							}

							roleUpdateInfo.Apply();
						}
						using (var resourcesUpdateInfo = ResourcesUpdateInfo.Alloc(HomeShip))
						{
							foreach (var grid in FlexResourceGrid.GetAllOnShip(HomeShip))
							{
								foreach (var tile in grid)
								{
									// Only tiles whose displayed preferred type is set are reset
									// to null.
									if (tile.PreferredResourceType.Displayed != null)
									{
										resourcesUpdateInfo.SetTileType(tile, null);
									}
								}
							}
							foreach (var kvp in HomeShip.Metadata.ResourceSupplierTargets)
							{
								var (sourceData, targetData) = kvp;

								resourcesUpdateInfo.SupplierTargetRemoves.Add(new SupplierTargetChange(
									new PartInfo(sourceData, HomeShip.Rules),
									new PartInfo(targetData, HomeShip.Rules)));
							}

							resourcesUpdateInfo.Apply();
						}
					}

					// The crew leaves its old ship before joining the new one.
					crew.HomeShip?.Crew.UnassignCrew(crew);
					HomeShip.Crew.AssignCrew(crew);
				}
			}
		}
	}
}
