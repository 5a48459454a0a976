/*
 * Collects the targets of an explosive resource drain on one ship. The blast circle is moved into
 * ship coordinates, and the parts it touches are gathered into a temporary list. Each part whose
 * centre lies within the radius and passes the hit filter gives proxies for its drainable storages
 * and drain sinks.
 */
using System.Collections.Generic;
using System.Linq;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Resources;
using Halfling.Geometry;
using Halfling.Pooling;

namespace Garvetix.Simulation.HitEffects
{
	internal partial class ExplosiveResourceDrainEffectRules
	{
		/// <summary>
		/// Adds a proxy for each drainable storage of the resource, and each drain sink, on the
		/// ship's parts whose centre lies within the radius; parts the filter spares are skipped.
		/// </summary>
		private void FindDrainableStoragesOnShip(List<Proxy> objects, Ship ship, EffectInfo effectInfo, Ship sourceShip, int? sourcePlayerIndex, Ship? targetShip, HitEffectFlags flags, float maxRadius)
		{
			// In ship coordinates, part rectangles can be tested against the circle without
			// rotating each part.
			Circle shipCircle = ship.DetTransformShapeFromWorld(new Circle(effectInfo.WorldLoc, maxRadius));
			float radiusSquared = shipCircle.Radius * shipCircle.Radius;
			using var parts = TempList<Part>.Alloc();
			ship.Parts.FindIntersectsWithLocalShape(shipCircle, parts);
			foreach (var part in parts)
			{
				Rect partRect = (Rect)part.Rect;
				// This is stricter than the intersection query: a part that the circle only
				// touches, with its centre on or beyond the radius, is skipped.
				if (partRect.Center.DistanceSquaredTo(shipCircle.Center) >= radiusSquared)
					continue;
				if (!Filter.ValidateHitShipAndPart(part, sourceShip, sourcePlayerIndex, targetShip, flags))
					continue;

				Vector2 worldCenter = ship.DetTransformPointToWorld(partRect.Center);
				// Every storage and sink on a part shares the part's distance and slice range, so
				// they are reached or blocked together.
				float distance = worldCenter.DistanceTo(effectInfo.WorldLoc);
				var sliceRange = GetSliceRange(ship.DetTransformShapeToWorld(new RotRect(partRect, Direction.Zero)), effectInfo);
				foreach (var storage in BaseResourceStorage.GetAllSimpleStoragesOfTypeOnPart(ResourceType, part))
				{
					if (storage.IsDrainable)
						objects.Add(new Proxy(storage, distance, sliceRange));
				}
				foreach (var sink in part.Components.OfType<ExplosiveResourceDrainSink>())
					objects.Add(new Proxy(sink, distance, sliceRange));
			}
		}
	}
}
