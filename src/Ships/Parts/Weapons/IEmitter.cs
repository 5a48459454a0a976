using System.Collections.Generic;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

/// <summary>
/// What a weapon asks of the component that fires for it: whether the resources for a shot are
/// there, how far it reaches, where shots leave from and how to aim at a target.
/// </summary>
internal interface IEmitter
{
	/// <summary>
	/// Whether the storages hold what one shot uses. usedResources, when given, holds what other
	/// emitters of the same check already claimed, and gets this emitter's share added.
	/// </summary>
	bool HasResources(bool useAnticipated, IDictionary<IResourceStorage, int>? usedResources = null);

	/// <summary>The reach with the rules' values and buffs, whatever the current state.</summary>
	float GetStandardRange();
	float GetStandardIdealRange(float targetRadius);
	/// <summary>The reach as it is now.</summary>
	float GetCurrentRange();
	float GetCurrentIdealRange(float targetRadius);
	/// <summary>The radius of what is emitted (a bullet or beam), or null when it has none.</summary>
	float? GetEmittedRadius();

	Vector2 GetLocalSpawnLoc();
	Direction GetLocalSpawnDir();
	Vector2 GetWorldSpawnLoc();
	Direction GetWorldSpawnDir();

	/// <summary>The time from the order to fire until the shot leaves.</summary>
	Time GetFireDelay();

	bool TryGetAimLocation(ITarget target, bool considerDelay, out Vector2 aimLoc);
}
