/*
 * Holds the settings that are passed to the Bullet constructor and, from there, to every component
 * rule's AddComponents. Only Sim is checked for null; the source and target fields may be null. A
 * bullet loaded from saved data gets zero InheritedVelocity and FrameOfReference.
 */
using System;
using Halfling.Geometry;
using Halfling.Timing;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;

namespace Garvetix.Bullets
{
	class BulletParams
	{
		public readonly SimRoot Sim;
		public readonly Ship SourceShip;
		public readonly Part SourcePart;
		public readonly Vector2 SourceShipRelativePoint;
		public readonly ITarget Target;
		public readonly Ship TargetShip;
		public readonly Vector2 WorldLoc;
		public readonly Direction WorldRot;
		/// <summary>
		/// Zero unless a spawn request sets InheritAccuracyVelocity, in which case it takes the
		/// request's world velocity.
		/// </summary>
		public readonly Vector2 InheritedVelocity;
		public readonly Vector2 FrameOfReference;
		public readonly Time SpawnedAt;
		/// <summary>
		/// Defaults to 1. A spawn request with ScaleHealth passes its CountScale here, so 0.5
		/// halves the bullet's health.
		/// </summary>
		public readonly float HealthFraction;

		public BulletParams(SimRoot sim, Ship sourceShip, Part sourcePart,
			Vector2 sourceShipRelativePoint, ITarget target, Ship targetShip,
			Vector2 worldLoc, Direction worldRot, Vector2 inheritedVelocity,
			Vector2 frameOfReference, Time spawnedAt, float healthFraction = 1)
		{
			if (sim is null)
				throw new ArgumentNullException(nameof(sim));

			this.Sim = sim;
			this.SourceShip = sourceShip;
			this.SourcePart = sourcePart;
			this.SourceShipRelativePoint = sourceShipRelativePoint;
			this.Target = target;
			this.TargetShip = targetShip;
			this.WorldLoc = worldLoc;
			this.WorldRot = worldRot;
			this.InheritedVelocity = inheritedVelocity;
			this.FrameOfReference = frameOfReference;
			this.SpawnedAt = spawnedAt;
			this.HealthFraction = healthFraction;
		}
	}
}
