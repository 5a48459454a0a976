/*
 * Describes something that accepts delivered resources, usually a ship part, with most members
 * given defaults so an implementation overrides only what differs. Name, tile rect, center and
 * delivery ship come from Part by default, and location members throw NotSupportedException when
 * no Part or Ship is supplied. Targeting queries and GetSortPriority combine in CheckPriority to
 * decide whether a source should serve this sink.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Halfling.Geometry;
namespace Garvetix.Ships.Resources;

internal interface IResourceSink
{
	ID<ResourceRules> ResourceType { get; }

	ResourceRules? ResourceTypeRules => this.ResourceType.GetResourceRules();
	int ResupplyThreshold => 1;

	Ship? Ship => null;
	Garvetix.Ships.Parts.Part? Part => null;

	Ship? InternalDeliveryShip => this.Part?.Ship;
	string? Name => this.Part?.Rules.NameKey.Text;
	IntRect? TileRect => this.Part?.PhysicalRect;

	SimRoot Sim { get; }
	Vector2 Center => (this.Part ?? throw new NotSupportedException()).LocalCenter;

	/// <summary>
	/// Throws whenever Ship is null, even if Part is set, because the default Ship is null while
	/// InternalDeliveryShip reads Part.Ship instead.
	/// </summary>
	Vector2 WorldCenter => this.Ship?.TransformPointToWorld(this.Center)
		?? throw new NotSupportedException("World center not specified for resource sink.");

	bool AllowMultipleReceivedTypes => false;
	bool IncludeInShipDeltas => true;
	bool AllowExternalDelivery => false;
	bool AllowNonContiguousCrewSearch => false;
	/// <summary>
	/// True only for a part-backed sink that has at least one targeting part without a path to it,
	/// so with no targeters this stays false.
	/// </summary>
	bool AllowNonContiguousSourceSearch =>
		this.Part is Garvetix.Ships.Parts.Part part && this.GetTargeters().Any(p => !p.HasPathTo(part, false));

	bool OverrideExclusiveCrewAssignment => false;
	bool IsConstructionSink => false;
	bool AllowPartialConstruction => throw new NotSupportedException();
	bool CanReceive => true;
	bool RequireMainThreadDelivery => false;
	Vector2? OverrideExternalDeliveryLocation => null;

	int GetSortPriority(bool externalDelivery, MPValueType valueType);
	ID<ResourceRules> GetResourceType(MPValueType valueType) => this.ResourceType;
	ID<ResourceRules>? GetManualReceivableResourceType(MPValueType valueType) => this.ResourceType;
	int GetRemainingCapacity(ID<ResourceRules> resourceType, bool allowPreferredTypeMismatch);
	void UpdateAnticipatedDelivery(ID<ResourceRules> resourceType, MPValue<int> delta) { }
	Destination GetDeliveryDestination(CrewSoul? crew, Destination? pickupDest);
	int? GetBaseRolePriority(Role role, ID<ResourceRules> resourceType);

	int ReceiveResources(ID<ResourceRules> resourceType, int amount, bool sticky, bool playSound = true);

	/// <summary>
	/// An explicit target from this source always wins; otherwise any other targeting on either
	/// side blocks the pairing before priorities are compared.
	/// </summary>
	bool CheckPriority(IResourceSource source, bool externalDelivery, MPValueType valueType)
	{
		if (this.IsTargetedBy(source)) return true;

		if (this.IsTargeted() || source.HasTargets(this.ResourceType) || this.IsReverseTargeting(source))
			return false;

		int priority = this.GetSortPriority(externalDelivery, valueType);
		// Strictly greater, so a sink of priority 5 does not outrank a source of priority 5.
		return priority > source.SortPriority;
	}

	bool IsTargeted() => false;
	bool IsTargetedBy(IResourceSource source) => false;
	bool IsReverseTargeting(IResourceSource source) => false;

	IEnumerable<Garvetix.Ships.Parts.Part> GetTargeters() => Enumerable.Empty<Garvetix.Ships.Parts.Part>();

	ResourceTransferJob CreateJob(IResourceSource source, MPValue<int> resourcesRequested, float dist) =>
		new(source, this, source.ResourceType, resourcesRequested, dist);

	Vector2 GetVisualLocationOnShip(Ship ship, IResourceSource fromSource) =>
		ship == this.Ship ? this.Center : ship.TransformPointFromWorld(this.WorldCenter);
}
