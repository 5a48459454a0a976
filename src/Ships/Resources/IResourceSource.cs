/*
 * Describes something crew can pick resources up from, with most members given defaults that
 * derive location and paths from Part. IsSinkReachable decides whether a sink can be served. On a
 * shared ship it tries a direct path first and then, if airlocks may be crossed, checks that each
 * ship-bound end touches an airlock-connected area. Across ships it checks a distance limit and
 * the same airlock condition. The two contiguous-path-set events forward subscriptions to Part.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Simulation;
using Halfling.Geometry;
using System.Diagnostics.CodeAnalysis;
namespace Garvetix.Ships.Resources;

internal interface IResourceSource
{
	IEnumerable<ContiguousPathSet>? ContiguousPathSets =>
		this.Part?.ContiguousPathSets?.Select(cps => cps.Item1);

	ID<ResourceRules> ResourceType { get; }
	int Resources { get; }
	int SortPriority { get; }
	ResourceRules? ResourceTypeRules => GameApp.Rules.TryGetResourceRules(this.ResourceType, out var rules) ? rules : null;

	int MinPickUp => 1;
	/// <summary>
	/// Falls to 0 when the resource rules cannot be found.
	/// </summary>
	int MaxPickUp => this.ResourceTypeRules?.MaxPerNugget ?? 0;

	float? PickUpRate => null;

	Destination GetPickUpDestination();
	Destination GetCrewSearchOrigin();

	int GiveResources(CrewSoul crew, float dt, int maxToGive = int.MaxValue);

	int SubtractResources(int amount);

	bool SuppliesResources => true;
	bool IsGeneratingResources => false;

	/// <summary>
	/// Tells the compiler that ResourceTypeRules is non-null whenever this returns true, so callers
	/// skip a null check after testing HasResources.
	/// </summary>
	[MemberNotNullWhen(true, nameof(ResourceTypeRules))]
	bool HasResources => this.Resources > 0;

	/// <summary>
	/// A source generating resources counts as valid even when empty, whereas the manual variant
	/// below needs stock on hand and ignores SuppliesResources.
	/// </summary>
	bool IsValidResourceSource => this.Sim is not null && this.SuppliesResources && (this.HasResources || this.IsGeneratingResources);

	bool IsValidManualResourceSource => this.Sim is not null && this.HasResources;

	bool IsWithinSightOfTeam(int team);

	float ExpectedResourceGenerationRate => 0;

	Ship? Ship => null;
	Garvetix.Ships.Parts.Part? Part => null;

	SimRoot Sim { get; }
	IntRect? TileRect => this.Part?.PhysicalRect;
	Vector2 Center => (this.Part ?? throw new NotSupportedException()).LocalCenter;

	Vector2 WorldCenter => this.Ship?.TransformPointToWorld(this.Center)
		?? throw new NotSupportedException("World center not specified for resource source.");

	bool IncludeInShipDeltas => true;
	bool AllowExternalPickup => false;
	Vector2? OverrideExternalPickupLocation => null;

	bool IsSinkReachable(IResourceSink sink, bool allowDifferentShips, bool allowAirlockTraversal)
	{
		var sourceDest = this.GetPickUpDestination();
		// The sink's destination is computed relative to this pickup point, with no particular
		// crew member.
		var sinkDest = sink.GetDeliveryDestination(
			crew: null, pickupDest: sourceDest);
		var sourcePart = sourceDest.Part;
		var sinkPart = sinkDest.Part;
		var sourceShip = sourcePart?.Ship;

		// A non-null sourceShip implies sourcePart is set, and equality with it implies sinkPart
		// is set, which is why the null-forgiving operators below hold.
		if (sourceShip is not null && sourceShip == sinkPart?.Ship)
		{
			// Picks the HasPathTo overload by whether each destination names a specific cell or
			// only the whole part.
			if (sourceDest.ShipCell is IntVector2 sourceCell)
			{
				if (sinkDest.ShipCell is IntVector2 sinkCell)
				{
					if (sourcePart!.HasPathTo(sourceCell, sinkPart!, sinkCell, allowAirlockTraversal))
						return true;
				}
				else if (sourcePart!.HasPathTo(sourceCell, sinkPart!, allowAirlockTraversal))
					return true;
			}
			else
			{
				if (sinkDest.ShipCell is IntVector2 sinkCell)
				{
					if (sourcePart!.HasPathTo(sinkPart!, sinkCell, allowAirlockTraversal))
						return true;
				}
				else if (sourcePart!.HasPathTo(sinkPart!, allowAirlockTraversal))
					return true;
			}

			// With no direct path, airlock crossing still counts as reachable if each end bound to
			// a ship and not open to external access lies in an area contiguous with an airlock.
			if (allowAirlockTraversal)
			{
				// Are we reachable on this ship?
				if (this.Ship is not null && !this.AllowExternalPickup)
				{
					if (sourceDest.ShipCell is IntVector2 srcCell2)
					{
						if (!Airlock.HasContiguousWith(this.Part!, srcCell2))
							return false;
					}
					else if (!Airlock.HasContiguousWith(this.Part!))
						return false;
				}

				if (sink.Ship is not null && !sink.AllowExternalDelivery)
				{
					if (sinkDest.ShipCell is IntVector2 sinkCell2)
					{
						if (!Airlock.HasContiguousWith(sink.Part!, sinkCell2))
							return false;
					}
					else if (!Airlock.HasContiguousWith(sink.Part!))
						return false;
				}

				return true;
			}

			// A same-ship pair with no path and no airlock allowance fails here and never reaches
			// the different-ship check.
			return false;
		}

		// Reached when the two ends are on different ships or the source has no ship.
		if (allowDifferentShips)
		{
			// Distance is measured between bounding circles, or to a bare space point for an end
			// without a ship.
			float maxDistance = GameApp.Rules.Crew.LoseHomeShipWarningDistance;
			if (this.Ship is not null && sink.Ship is not null)
			{
				Circle sourceCircle = this.Ship.DetWorldBoundingCircle;
				Circle sinkCircle = sink.Ship.DetWorldBoundingCircle;
				if (sourceCircle.DistanceTo(ref sinkCircle) >= maxDistance)
					return false;
			}
			else if (this.Ship is not null)
			{
				Circle sourceCircle = this.Ship.DetWorldBoundingCircle;
				Vector2 sinkPoint = sinkDest.SpacePoint!.Value;
				if (sourceCircle.DistanceTo(ref sinkPoint) >= maxDistance)
					return false;
			}
			else if (sink.Ship is not null)
			{
				Circle sinkCircle = sink.Ship.DetWorldBoundingCircle;
				Vector2 sourcePoint = sourceDest.SpacePoint!.Value;
				if (sinkCircle.DistanceTo(ref sourcePoint) >= maxDistance)
					return false;
			}
			else
			{
				Vector2 sinkPoint = sinkDest.SpacePoint!.Value;
				Vector2 sourcePoint = sourceDest.SpacePoint!.Value;
				// Squared distances avoid a root; with a limit of 100, points 60 and 80 apart on
				// each axis give 10000, which is not below 10000 and fails.
				if (sinkPoint.DistanceSquaredTo(ref sourcePoint) >= Halfling.Extensions.Squared(maxDistance))
					return false;
			}

			// Repeats the airlock condition, here keyed on Part rather than Ship.
			if (this.Part is not null && !this.AllowExternalPickup)
			{
				if (sourceDest.ShipCell is IntVector2 srcCell3)
				{
					if (!Airlock.HasContiguousWith(this.Part, srcCell3))
						return false;
				}
				else if (!Airlock.HasContiguousWith(this.Part))
					return false;
			}

			if (sink.Part is not null && !sink.AllowExternalDelivery)
			{
				if (sinkDest.ShipCell is IntVector2 sinkCell3)
				{
					if (!Airlock.HasContiguousWith(sink.Part, sinkCell3))
						return false;
				}
				else if (!Airlock.HasContiguousWith(sink.Part))
					return false;
			}

			return true;
		}

		return false;
	}

	bool HasTargets(ID<ResourceRules> resourceType) => false;

	Vector2 GetVisualLocationOnShip(Ship ship) =>
		ship == this.Ship ? this.Center : ship.TransformPointFromWorld(this.WorldCenter);

	/// <summary>
	/// Subscriptions are silently dropped when Part is null, so such a source never raises these
	/// events.
	/// </summary>
	event Action<ContiguousPathSet, IntRect> AddedToContiguousPathSet
	{
		add
		{
			if (this.Part is not null)
				this.Part.AddedToContiguousPathSet += value;
		}
		remove
		{
			if (this.Part is not null)
				this.Part.AddedToContiguousPathSet -= value;
		}
	}

	event Action<ContiguousPathSet, IntRect> RemovedFromContiguousPathSet
	{
		add
		{
			if (this.Part is not null)
				this.Part.RemovedFromContiguousPathSet += value;
		}
		remove
		{
			if (this.Part is not null)
				this.Part.RemovedFromContiguousPathSet -= value;
		}
	}
}
