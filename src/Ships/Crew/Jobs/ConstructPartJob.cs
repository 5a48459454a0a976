/*
 * Runs a crew job that builds one planned part on a ship. When a crew member is assigned, the job
 * reserves a random free cell of a construction grid, which is the part's footprint scaled up, and
 * GetDestination sends the crew to the middle of that cell. On arrival, GetOrCreatePart places the
 * part in under-construction form if it is not on the ship yet, clearing whatever occupies its
 * tiles. Each arrival then advances the part's construction tracker by the elapsed time until
 * progress reaches 1. The reserved cells are saved and restored together with the assigned crew.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Construction;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Crew.Jobs
{
	internal class ConstructPartJob : Job, IGenericSerializable, IGenericContentDeserializable
	{
		/// <summary>
		/// Paired with the ship's associated part ID to form the PriorityKey that
		/// GetBaseRolePriority looks up in a role's priorities.
		/// </summary>
		public static readonly ID<PartComponentRules> FakeComponentID = new ID<PartComponentRules>("ConstructPartJob");

		/// <summary>
		/// Maps each assigned crew member to its reserved cell on the scaled construction grid.
		/// OnCrewAssigned picks only cells not yet used as values, so no two crew share a cell.
		/// OnCrewUnassigned frees the cell.
		/// </summary>
		private readonly Dictionary<CrewSoul, IntVector2> _crewConstructionDests = new Dictionary<CrewSoul, IntVector2>();

		public PartInfo PartToConstruct { get; }

		public override Part? Part => null;

		public override int DesiredCrew
		{
			get
			{
				// Returns 0 while the part is not on the ship yet and once progress has reached
				// the maximum.
				Part exactPart = Ship.Parts.GetExactPart(PartToConstruct);
				if (exactPart != null)
				{
					PartConstructionTracker constructionTracker = PartConstructionTracker.GetConstructionTracker(exactPart);
					float progressLeft = constructionTracker.MaxProgress - constructionTracker.Progress;
					if (progressLeft > 0.0f)
					{
						int area = GetConstructionGridRect().Area;
						// Scales remaining progress by the grid area: 0.3 progress left on a grid
						// of 8 cells gives ceil(2.4) = 3 crew.
						return (int)Mathx.Ceiling(progressLeft * (float)area);
					}
					return 0;
				}
				return 0;
			}
		}

		public override NonContiguousCrewSearchMode AllowNonContiguousCrewSearch => NonContiguousCrewSearchMode.EnabledWithoutAirlock;

		public ConstructPartJob(PartInfo partToConstruct)
		{
			PartToConstruct = partToConstruct;
		}

		/// <summary>
		/// Crew from another ship qualify only if the game mode lets their ship help. Crew carrying
		/// any resource are rejected. So are crew whose home ship is preparing to jump, or whose
		/// home ship's bounding circle lies farther from the part's world center than the
		/// lose-home-ship warning distance.
		/// </summary>
		public override bool IsValidFor(CrewSoul crew)
		{
			if (crew.HomeShip != Ship)
			{
				if (!(crew.HomeShip != null) || !Sim.Mode.CanShipHelpWithConstruction(crew.HomeShip, Ship))
				{
					return false;
				}
			}
			if (crew.CarriedResource.Quantity > 0)
			{
				return false;
			}
			if (crew.HomeShip is Ship ship)
			{
				if (ship.Ftl.IsPreparingToJump)
				{
					return false;
				}
				Vector2 partWorldCenter = Ship.DetTransformPointToWorld(PartToConstruct.LocalCenter);
				Circle boundingCircle = ship.DetWorldBoundingCircle;
				if (partWorldCenter.DistanceTo(in boundingCircle) > GameApp.Rules.Crew.LoseHomeShipWarningDistance)
				{
					return false;
				}
			}
			return true;
		}

		public override Destination GetDestination(CrewSoul crew)
		{
			// The indexer throws if the crew has no reserved cell, so OnCrewAssigned must have run
			// for this crew first.
			Vector2 localConstructionDest = GetLocalConstructionDest(_crewConstructionDests[crew]);
			return new Destination(Ship, localConstructionDest, null, crew.Rules.ConstructDistance);
		}

		public override bool GetSearchOrigin(out Destination? origin, out float distanceToOrigin, List<Ship> additionalSearchShips)
		{
			// Search starts at the center of the part's rect, and GetNearbyConstructionHelperShips
			// adds ships whose crew may also be searched.
			origin = new Destination(Ship, ((Rect)PartToConstruct.Rect).Center);
			distanceToOrigin = 0.0f;
			GetNearbyConstructionHelperShips(Ship, additionalSearchShips);
			return true;
		}

		public override void OnCrewArrived(CrewSoul crew, Time dt, out Destination newDest)
		{
			// While this scope is open, the crew's player index is the current action source for
			// the part creation and construction below.
			using (Sim.PushCurrentActionSourcePlayer(crew.PlayerIndex))
			{
				Part part = GetOrCreatePart();
				// A null part means the footprint is blocked; the crew gets an empty destination
				// and stops.
				if (part == null)
				{
					newDest = default(Destination);
					return;
				}
				PartConstructionTracker constructionTracker = PartConstructionTracker.GetConstructionTracker(part);
				constructionTracker.DoConstruction(dt, crew.SpaceCrew.WorldLocation);
				// The crew stays at its cell until progress reaches 1, then gets an empty
				// destination.
				newDest = (constructionTracker.Progress >= 1f) ? default(Destination) : GetDestination(crew);
				crew.SpaceCrew?.RenewConstructionBeams(part);
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private int GetConstructionGridFactor()
		{
			// Floors ShipScale with a minimum of 1, so a scale of 2.7 gives 2 and a scale of 0.5
			// gives 1.
			return Mathx.Max((int)Mathx.Floor(PartToConstruct.Rules.ShipRules.ShipScale), 1);
		}

		/// <summary>
		/// The middle of a cell of the scaled construction grid, in ship coordinates; e.g. factor 2
		/// puts cell (7,8) at (3.75,4.25).
		/// </summary>
		private Vector2 GetLocalConstructionDest(IntVector2 gridCell)
		{
			float constructionGridFactor = GetConstructionGridFactor();
			return new Vector2((gridCell.X + 0.5f) / constructionGridFactor, (gridCell.Y + 0.5f) / constructionGridFactor);
		}

		/// <summary>
		/// Multiplies position and size by the grid factor: PhysicalRect (3,4,2,1) with factor 2
		/// becomes (6,8,4,2), an area of 8 cells.
		/// </summary>
		private IntRect GetConstructionGridRect()
		{
			IntRect result = PartToConstruct.PhysicalRect;
			int constructionGridFactor = GetConstructionGridFactor();
			result.X *= constructionGridFactor;
			result.Y *= constructionGridFactor;
			result.Width *= constructionGridFactor;
			result.Height *= constructionGridFactor;
			return result;
		}

		public Part? GetOrCreatePart()
		{
			Ship ship = Ship;
			Part part = ship.Parts.GetExactPart(PartToConstruct);
			if (part == null)
			{
				PartInfo partInfo = PartToConstruct;
				// A blocked footprint returns before the batch update starts, so nothing on the
				// ship is changed.
				if (ShipUpdateInfo.TestBlockage(ship, partInfo.Rect, true))
				{
					return null;
				}
				// Paired with EndBatchUpdate after the part is created; every path past this point
				// reaches that call.
				ship.ConstructionManager.BeginBatchUpdate();
				float damagedCost = 0.0f;
				int replacedCost = 0;
				using TempDictionary<ID<ResourceRules>, int> tempPartResources = TempDictionary<ID<ResourceRules>, int>.Alloc();
				bool replacedTempParts = false;
				partInfo = PartToConstruct;
				using (IEnumerator<IntVector2> enumerator = partInfo.PhysicalRect.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						IntVector2 current = enumerator.Current;
						Part replacedPart = ship.Parts[current];
						if (replacedPart == null)
						{
							continue;
						}
						// Temporary per-tile construction parts add their expected resource drops
						// to the new part. Any other part adds its cost and damaged cost, which
						// set the new part's starting health.
						if (replacedPart.Rules.ID == PartToConstruct.Rules.TempConstructionPartPerTile)
						{
							replacedTempParts = true;
							foreach ((ID<ResourceRules> resourceType, int _) in replacedPart.Rules.Resources)
							{
								int expectedResourceDrop = ship.Sim.Nuggets.GetExpectedResourceDrop(resourceType, replacedPart, true);
								tempPartResources.AddCount(resourceType, expectedResourceDrop);
							}
						}
						else
						{
							damagedCost += replacedPart.DamageFraction * (float)replacedPart.Rules.Cost;
							replacedCost += replacedPart.Rules.Cost;
						}
						// Every part found in the footprint is ejected without being destroyed,
						// and its doors are kept.
						ship.Parts.RemovePart(replacedPart, PartsManager.CrewAction.Eject, destroyed: false, removeDoors: false);
					}
				}
				part = ship.Parts.CreatePart(PartToConstruct.Rules, PartToConstruct.Location, PartToConstruct.Rotation, PartToConstruct.FlipX, false, ship.IsHumanPlayerShip, defaultToMinHealth: true, underConstruction: true);
				if (replacedCost > 0)
				{
					// Replaced parts costing 100 with 20 damaged cost give 0.8. A new part with
					// Cost 50 and CostMinusUnderlying 10 then gets 0.8 × 0.8 = 0.64, so 64 health
					// out of MaxHealth 100. Health is never below 1.
					float undamagedFraction = 1f - damagedCost / (float)replacedCost;
					float healthFraction = undamagedFraction * (1f - (float)part.Rules.CostMinusUnderlying / (float)part.Rules.Cost);
					part.Health = Mathx.Max((int)Mathx.Ceiling(healthFraction * (float)part.Rules.MaxHealth), 1);
				}
				if (tempPartResources.Count > 0)
				{
					PartConstructionTracker constructionTracker = PartConstructionTracker.GetConstructionTracker(part);
					foreach (var (resourceType, amount) in tempPartResources)
					{
						// The tracker may accept less than offered; the rest is dropped as nuggets
						// inside the part's world rect shrunk by 0.25 on each side.
						int received = constructionTracker.ReceiveResources(resourceType, amount, isFromSimNetwork: false);
						int leftover = amount - received;
						if (leftover > 0)
						{
							ship.Sim.Nuggets.DropNuggets(resourceType, leftover, ship.DetTransformShapeToWorld((RotRect)part.PhysicalRect).Inflate(-0.25f, -0.25f), default(Vector2), addBoost: false, ship.IsHumanPlayerShip);
						}
					}
				}
				// Underlying placement is allowed when temporary parts were replaced or the new
				// part is itself underlying.
				bool allowedUnderlying = replacedTempParts || part.Rules.IsUnderlying;
				ship.ConstructionManager.EndBatchUpdate(part.Rect, part.GetProhibitedCells(), part.Rules.ProhibitedBy, allowedUnderlying);
			}
			return part;
		}

		/// <summary>
		/// Uses the role's priority under the associated part and FakeComponentID, falling back to
		/// the ship default when there is no role, no entry or no associated part. A priority of
		/// zero or less yields null.
		/// </summary>
		public override int? GetBaseRolePriority(Role? role)
		{
			int baseConstructPriority;
			if (Ship.Rules.AssociateConstructJobWithPart.HasValue)
			{
				PriorityKey priorityKey = new PriorityKey(Ship.Rules.AssociateConstructJobWithPart.Value, FakeComponentID);
				if (role == null || !role.Priorities.TryGetValue(priorityKey, out baseConstructPriority))
				{
					baseConstructPriority = Ship.Rules.DefaultConstructPriority;
				}
			}
			else
			{
				baseConstructPriority = Ship.Rules.DefaultConstructPriority;
			}
			if (baseConstructPriority <= 0)
			{
				return null;
			}
			return baseConstructPriority;
		}

		public override string GetJobName(CrewSoul c)
		{
			return Localization.Strings.FormatText("Jobs/ConstructFmt", new object[1] { PartToConstruct.Rules.NameKey.Text.EscapeForXml() });
		}

		protected override void OnCrewAssigned(CrewSoul crew)
		{
			// Crew that already hold a cell, for example after loading, keep it.
			if (_crewConstructionDests.ContainsKey(crew))
			{
				return;
			}
			using TempList<IntVector2> freeCells = TempList<IntVector2>.Alloc();
			IntRect constructionGridRect = GetConstructionGridRect();
			for (int i = constructionGridRect.Top; i < constructionGridRect.Bottom; i++)
			{
				for (int j = constructionGridRect.Left; j < constructionGridRect.Right; j++)
				{
					IntVector2 cell = new IntVector2(j, i);
					if (!_crewConstructionDests.ContainsValue(cell))
					{
						freeCells.Add(cell);
					}
				}
			}
			IntVector2 dest = Ship.Rand.SelectElement((IReadOnlyList<IntVector2>)freeCells);
			_crewConstructionDests.Add(crew, dest);
		}

		protected sealed override void OnCrewUnassigned(CrewSoul crew)
		{
			_crewConstructionDests.Remove(crew);
		}

		protected override int GetTypeIntegrityHash()
		{
			return 3684152;
		}

		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
		{
			// ReadContentFrom reads this path back; when it is absent, the dictionary stays empty.
			writer.WriteToPath("CrewConstructionDests", _crewConstructionDests);
			WriteAssignedCrew(writer);
		}

		void IGenericContentDeserializable.ReadContentFrom(GenericSerialReader reader, ProgressTracker? progressTracker, MemberInfo? member)
		{
			if (reader.HasValueAt("CrewConstructionDests"))
			{
				reader.ReadContentFromPath("CrewConstructionDests", _crewConstructionDests);
			}
			ReadAssignedCrew(reader);
		}

		protected override bool OverrideExclusiveAssignment()
		{
			return true;
		}
	}
}
