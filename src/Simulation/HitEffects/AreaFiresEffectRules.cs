using System;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Simulation.HitEffects
{
	/// <summary> The expected number of fires created by this hit is roughly
	/// (FireChancePerTile * pi * Radius^2). </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType("AreaFires")]
	[ReflectivePortableHashing(Explicit = true)]
	class AreaFiresEffectRules : HitEffectRules
	{
		[Serialize]
		[PortableHash]
		public BuffableFloat FireChancePerTile;
		/// <summary> Controls the expected number of fires created by this hit. </summary>
		[Serialize]
		[PortableHash]
		public BuffableFloat Radius;

		/// <summary> How quickly fires' start chance falls off over the distance
		/// of the hit. Use one for linear, two for quadratic. Higher falloff values
		/// will increase the total expected number of created fires. </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableFloat Falloff = 1;

		[Serialize(Optional = true, ReadContentOnly = true)]
		[PortableHash]
		public readonly EffectFilter Filter = new(EffectFilter.Defaults.Enemy);

		[Serialize(Optional = true)]
		[PortableHash]
		public BuffableTime Delay;

		[Serialize(Optional = true)]
		[PortableHash]
		public float RadiusEffectScaleExponent;

		// ReSharper disable once AsyncVoidMethod
		// Effects don't return tasks
		public override async void DoEffect(HitEffectParams effectParams)
		{
			if (effectParams == null)
				throw new ArgumentNullException(nameof(effectParams));
			// Effect scale multiplies the per-tile chance directly and also enlarges the radius
			// through RadiusEffectScaleExponent.
			var fireChancePerTile = FireChancePerTile.GetValue(effectParams) * effectParams.EffectScale;
			// The area under the curve where:
			// - y measures the chance of starting a fire in a tile.
			// - x measures the distance between the tile and the center of the hit.
			// Has max value of Radius.
			var effectRadiusExponent = Mathx.Pow(effectParams.EffectScale, RadiusEffectScaleExponent);
			var effectRadius = Radius.GetValue(effectParams) * effectRadiusExponent;
			// Written as a negated comparison so that a NaN chance also exits early.
			if (!(fireChancePerTile > 0f) || effectRadius <= 0)
				return;

			// Keeps the params alive across the delay, because this async void method returns to
			// its caller at the first await.
			using var _ = effectParams.Retain();
			var delay = Delay.GetValue(effectParams);

			var center = await DoDelay(delay, effectParams.WorldPoint, effectParams.HitShip, effectParams.Sim);

			var shipCircle = new Circle(center, effectRadius);
			using var shipsToDamage = TempList<Ship>.Alloc();
			effectParams.Sim.Ships.DetFindIntersectingWith(shipCircle, shipsToDamage);
			foreach (var ship in shipsToDamage)
			{
				if (!Filter.ValidateHitShip(ship, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip))
					continue;
				var localShipCircle = ship.DetTransformShapeFromWorld(shipCircle);
				// Disposed at the end of each loop pass, so the acting player is set only while
				// fires start on that ship.
				using var p = effectParams.Sim.PushCurrentActionSourcePlayer(effectParams);
				StartFires(effectParams.Sim, ship, localShipCircle, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip,
					effectParams.Flags, fireChancePerTile, Falloff.GetValue(effectParams));
			}
		}

		void StartFires(SimRoot sim, Ship ship, Circle shipCircle, Ship? sourceShip, int? sourcePlayerIndex,
			Ship? targetShip, HitEffectFlags flags, float fireChancePerTile, float fireFalloff)
		{
			// The game mode can forbid fires on this ship, which skips the whole tile scan.
			if (!ship.Sim.Mode.CanStartFire(ship))
				return;

			int left = (int)Mathx.Floor(shipCircle.Center.X - shipCircle.Radius);
			int right = (int)Mathx.Floor(shipCircle.Center.X + shipCircle.Radius);
			int bottom = (int)Mathx.Floor(shipCircle.Center.Y - shipCircle.Radius);
			int top = (int)Mathx.Floor(shipCircle.Center.Y + shipCircle.Radius);
			var radiusSquared = shipCircle.Radius.Squared();
			for (var y = bottom; y <= top; y++)
			{
				for (var x = left; x <= right; x++)
				{
					var tileCenter = new Vector2(x + 0.5f, y + 0.5f);
					var distanceSquared = tileCenter.DistanceSquaredTo(shipCircle.Center);
					var cell = new IntVector2(x, y);
					// Only tiles inside the radius that can take a new fire are tested;
					// CanAddFireAt supplies the part used by the filter.
					if (distanceSquared >= radiusSquared || !ship.Fires.CanAddFireAt(cell, out var part))
						continue;
					if (!Filter.ValidateHitShipAndPart(part, sourceShip, sourcePlayerIndex, targetShip, flags))
						continue;

					var distance = Mathx.Sqrt(distanceSquared);

					// Get the area under the curve of the falloff
					var strength = Mathx.Pow(Mathx.InverseLerp(shipCircle.Radius, 0, distance), fireFalloff);
					var fireChance = fireChancePerTile * strength * sim.Mode.GetFireChanceFactor(sourceShip, ship);
					// A chance of 1 or more always starts a fire, and 0 or less never does; each
					// tile rolls on its own.
					if (ship.Rand.Single() >= fireChance)
						continue;

					ship.Fires.AddFire(cell);
				}
			}
		}
	}
}
