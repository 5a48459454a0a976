/*
 * Stuns crew within a circle around a hit point, either on the hit ship alone or on every ship the
 * circle intersects that passes Filter. DoEffect resolves the buffable duration and radius, with
 * the radius scaled by EffectScale raised to RadiusEffectScaleExponent, and returns early when
 * either is not positive. It retains the hit parameters across the awaited DoDelay, then hands
 * each chosen ship, with the circle converted into that ship's space, to StunCrewInside, which
 * scales a random stun time by a distance falloff.
 */
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Timing;
using System;
using System.Collections.Generic;

namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType("AreaCrewStun")]
	[Halfling.PortableHashing.ReflectivePortableHashing(Explicit = true)]
	class AreaCrewStunEffectRules : HitEffectRules
	{
		[Serialize]
		[Halfling.PortableHashing.PortableHash]
		public Range<BuffableTime> Duration;
		[Serialize]
		[Halfling.PortableHashing.PortableHash]
		public BuffableFloat Radius;

		/// <summary>
		/// Exponent applied to the 0..1 distance factor; the default of 1 keeps the falloff linear,
		/// and larger values shrink stuns away from the center faster.
		/// </summary>
		[Serialize(Optional = true)]
		[Halfling.PortableHashing.PortableHash]
		public BuffableFloat Falloff = 1;

		[Serialize(Optional = true)]
		[Halfling.PortableHashing.PortableHash]
		public BuffableTime Delay;

		/// <summary>
		/// With the default 0, EffectScale raised to it is 1, so the radius ignores effect scale; a
		/// value of 1 scales the radius linearly.
		/// </summary>
		[Serialize(Optional = true)]
		[Halfling.PortableHashing.PortableHash]
		public float RadiusEffectScaleExponent;

		/// <summary>
		/// Defaults to enemy targets; it is checked once per ship and again for each crew member
		/// against that crew's current part.
		/// </summary>
		[Serialize(Optional = true, ReadContentOnly = true)]
		[Halfling.PortableHashing.PortableHash]
		public readonly EffectFilter Filter = new EffectFilter(EffectFilter.Defaults.Enemy);

		[Serialize(Optional = true)]
		[Halfling.PortableHashing.PortableHash]
		public Boolean Cumulative;

		[Serialize(Optional = true)]
		[Halfling.PortableHashing.PortableHash]
		public Boolean HitShipOnly;


		public override async void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null)
				throw new ArgumentNullException(nameof(effectParams));

			// Duration must be >zero or we're wasting time
			Range<Time> duration = new Range<Time>(Duration.Min.GetValue(effectParams), Duration.Max.GetValue(effectParams));
			// Only Max is checked, so a range whose minimum is zero or below still goes ahead.
			if (duration.Max <= Time.Zero) return;

			// Radius must be >zero or we're wasting time
			Single effectScale = Mathx.Pow(effectParams.EffectScale, RadiusEffectScaleExponent);
			Single radius = Radius.GetValue(effectParams) * effectScale;
			if (radius <= 0) return;

			// Held until the finally block so the parameters stay retained across the await, and
			// released even if the delay or the stunning throws.
			IDisposable ret = effectParams.Retain();

			try
			{
				// The circle is centered on the position DoDelay returns rather than directly on
				// WorldPoint.
				Vector2 position = await DoDelay(Delay.GetValue(effectParams), effectParams.WorldPoint, effectParams.HitShip, effectParams.Sim);
				Circle shipCircle = new Circle(ref position, radius);

				if (HitShipOnly)
				{
					if (effectParams.HitShip != null)
						if (Filter.ValidateHitShip(effectParams.HitShip, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip))
						{
							// StunCrewInside works in the ship's local coordinates, where crew are
							// looked up by integer tile x and y.
							Circle shipSpaceCircle = effectParams.HitShip.DetTransformShapeFromWorld(shipCircle);
							StunCrewInside(effectParams.Sim,
								effectParams.HitShip,
								shipSpaceCircle,
								effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip, effectParams.Flags,
								duration, Falloff.GetValue(effectParams));
						}
				}
				else
				{

					// The pooled list is released by the using declaration when the else block
					// ends.
					using var foundShips = TempList<Garvetix.Ships.Ship>.Alloc();
					effectParams.Sim.Ships.DetFindIntersectingWith(shipCircle, foundShips);
					foreach (Ship ship in foundShips)
					{
						Boolean bValidTarget = Filter.ValidateHitShip(ship, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip);
						if (bValidTarget)
						{
							Circle shipSpaceCircle = ship.DetTransformShapeFromWorld(shipCircle);
							using (effectParams.Sim.PushCurrentActionSourcePlayer(effectParams))
							{
								StunCrewInside(effectParams.Sim, ship, shipSpaceCircle,
									effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip, effectParams.Flags,
									duration, Falloff.GetValue(effectParams));
							}
						}
					}
				}
			}
			finally
			{
				ret.Dispose();
			}
		}

		private void StunCrewInside(SimRoot sim, Ship ship, Circle shipCircle,
			Ship sourceShip, Int32? sourcePlayerIndex, Ship targetShip, HitEffectFlags flags,
			Range<Time> duration, Single falloff)
		{
			// Integer bounding box of the tiles the circle touches; for example, center x 2.3 with
			// radius 1.5 gives columns floor(0.8)=0 to floor(3.8)=3.
			Int32 bbLeft = (Int32)Mathx.Floor(shipCircle.Center.X - shipCircle.Radius);
			Int32 bbRight = (Int32)Mathx.Floor(shipCircle.Center.X + shipCircle.Radius);
			Int32 bbTop = (Int32)Mathx.Floor(shipCircle.Center.Y - shipCircle.Radius);
			Int32 bbBottom = (Int32)Mathx.Floor(shipCircle.Center.Y + shipCircle.Radius);
			// Tile centers are tested against the radius plus one, so a tile whose center lies
			// just outside the circle is still scanned; the exact test uses each crew member's own
			// Location further down.
			Single radiusSq = (shipCircle.Radius + 1).Squared();

			using (TempDictionary<Part, int>.Alloc())
			{
				for (Int32 y = bbTop; y <= bbBottom; ++y)
					for (Int32 x = bbLeft; x <= bbRight; ++x)
					{
						Vector2 crewLoc = new Vector2(x + 0.5f, y + 0.5f);

						Single distSq = crewLoc.DistanceSquaredTo(ref shipCircle.Center);
						if (distSq < radiusSq)
						{
							IReadOnlyList<ShipCrew> crewList = ship.Crew.GetCrewAt(x, y);
							for (Int32 i = 0; i < crewList.Count; i++)
							{
								ShipCrew crew = crewList[i];
								if (Filter.ValidateHitShipAndPart(crew.CurrentPart, sourceShip, sourcePlayerIndex, targetShip, flags))
								{
									Single dist = crew.Location.DistanceTo(ref shipCircle.Center);
									if (dist > shipCircle.Radius)
										continue;
									// The factor is 1 at the center and 0 at the edge: with radius
									// 4 and dist 1, InverseLerp gives 0.75, and a falloff of 2
									// turns that into 0.5625.
									Single fac = Mathx.Pow(Mathx.InverseLerp(shipCircle.Radius, 0, dist), falloff);
									if (fac <= 0)
										continue;
									// A random time drawn from the duration range is scaled by the
									// factor, so with a factor of 0.75 a draw of 4 becomes 3.
									Time timeStunned = (Time)((Single)sim.Rand.Time(duration) * fac);
									crew.Stun(timeStunned, Cumulative);
								}
							}
						}
					}
			}
		}
	}
}
