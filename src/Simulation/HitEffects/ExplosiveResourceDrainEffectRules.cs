/*
 * Runs an explosive hit effect that drains one resource from storages inside a blast radius. The
 * amount to drain is TotalDrain scaled by the game mode's damage factor for whatever was hit.
 * Targets are gathered into a list of Proxy values. They come from storages on ships that pass the
 * filter, and from pieces of shield arcs whose linked storage holds the drained resource. Each
 * proxy reports its remaining and maximum points. On hit, it takes resources from a storage or
 * records the drain on a drain sink, and it can play media effects at the drained part.
 */
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Defenses;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Physics2D.Collision;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Data;
using Garvetix.Resources;

namespace Garvetix.Simulation.HitEffects
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "ExplosiveResourceDrain")]
	[ReflectivePortableHashing(Explicit = true)]
	internal partial class ExplosiveResourceDrainEffectRules : BaseExplosiveEffectRules<ExplosiveResourceDrainEffectRules.Proxy, ExplosiveResourceDrainEffectRules>
	{
		/// <summary>
		/// Only shields whose linked storage holds this resource type yield proxies in
		/// FindDrainableShields.
		/// </summary>
		[Serialize][PortableHash] public ID<ResourceRules> ResourceType;
		[Serialize][PortableHash] public BuffableInt TotalDrain;
		/// <summary>
		/// By default the filter targets enemies with shields switched off, so unless data enables
		/// Shields only ship storages are gathered.
		/// </summary>
		[Serialize(Optional = true, ReadContentOnly = true)][PortableHash] public readonly EffectFilter Filter = new(EffectFilter.Defaults.Enemy) { Shields = false };
		[Serialize(Optional = true)] public MultiMediaEffectRules? MediaEffectsOnDrain;
		/// <summary>
		/// Multiplies the drained amount into the media effect intensity in Proxy.OnHit.
		/// </summary>
		[Serialize(Optional = true)] public float MediaEffectsOnDrainFactor = 1f;

		/// <summary>
		/// The damage factor comes from the first non-null of HitShip, HitBullet and HitCrew, and
		/// is 1 when none is set. The cast truncates toward zero: a TotalDrain of 50 with a factor
		/// of 0.35 gives 17.5, which becomes 17.
		/// </summary>
		protected override int GetTotalAmount(HitEffectParams effectParams)
		{
			var sim = effectParams.Sim;
			var sourceShip = effectParams.SourceShip;

			float damageFactor;
			if (effectParams.HitShip is not null) {
				damageFactor = sim.Mode.GetDamageFactor(sourceShip, effectParams.HitShip);
			} else if (effectParams.HitBullet is not null) {
				damageFactor = sim.Mode.GetDamageFactor(sourceShip, effectParams.HitBullet);
			} else if (effectParams.HitCrew is not null) {
				damageFactor = sim.Mode.GetDamageFactor(sourceShip, effectParams.HitCrew);
			} else {
				damageFactor = 1f;
			}

			return (int)(TotalDrain.GetValue(effectParams) * damageFactor);
		}

		/// <summary>
		/// Returning the rules object itself means proxies receive these same rules as hitInfo, and
		/// OnHit reads the media fields from it.
		/// </summary>
		protected override ExplosiveResourceDrainEffectRules GetHitInfo(HitEffectParams effectParams)
		{
			return this;
		}

		/// <summary>
		/// Ship storages and shield pieces are appended to the same list, ship storages first when
		/// both filter flags are on.
		/// </summary>
		protected override void FindAffectedObjects(List<Proxy> objects, EffectInfo effectInfo, float maxRadius, HitEffectParams effectParams)
		{
			if (Filter.Ships) {
				FindDrainableStorages(objects, effectParams.Sim, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip, effectParams.Flags, effectInfo, maxRadius);
			}
			if (Filter.Shields) {
				FindDrainableShields(objects, effectParams.Sim, effectInfo, effectParams.SourceShip, effectParams.SourcePlayerIndex, effectParams.TargetShip, maxRadius);
			}
		}

		private void FindDrainableStorages(List<Proxy> objects, SimRoot sim, Ship sourceShip, int? sourcePlayerIndex, Ship? targetShip, HitEffectFlags flags, EffectInfo effectInfo, float maxRadius)
		{
			var testCircle = new Circle(effectInfo.WorldLoc, maxRadius);
			// The pooled temporary list is returned when the using block ends, so it must not be
			// kept past the loop.
			using (var ships = TempList<Ship>.Alloc()) {
				sim.Ships.DetFindIntersectingWith(testCircle, ships);
				foreach (var hitShip in ships) {
					// Ships the filter rejects are skipped before any of their storages are
					// examined.
					if (!Filter.ValidateHitShip(hitShip, sourceShip, sourcePlayerIndex, targetShip, null)) continue;
					FindDrainableStoragesOnShip(objects, hitShip, effectInfo, sourceShip, sourcePlayerIndex, targetShip, flags, maxRadius);
				}
			}
		}

		private void FindDrainableShields(List<Proxy> objects, SimRoot sim, EffectInfo effectInfo, Ship sourceShip, int? sourcePlayerIndex, Ship? targetShip, float maxRadius)
		{
			// Distances are compared squared, so the square root is taken only for pieces that
			// fall inside the radius.
			var sqrMaxRadius = maxRadius.Squared();
			AABB aabb = new Circle(effectInfo.WorldLoc, maxRadius).BoundingRect;
			// The bounding box of the blast circle is only a coarse test, and the exact distance
			// check is done per arc piece inside the callback.
			sim.PhysicsWorld.QueryAABB(FixtureFilter, ref aabb, Halfling.Physics2D.Dynamics.Category.Cat9);

			bool FixtureFilter(Halfling.Physics2D.Dynamics.Fixture fixture)
			{
				// Fixtures in this category are expected to carry an ArcShield as user data, and
				// the cast throws otherwise.
				var shield = (ArcShield)fixture.UserData!;
				if (!Filter.ValidateHitShield(shield, sourceShip, sourcePlayerIndex, targetShip, HealthType.Partial)) return true;
				// A shield drains the storage it is linked to; a shield with no storage, or one of
				// another resource, holds nothing this drain takes.
				if (shield.ResourceStorage is not BaseResourceStorage shieldStorage || shieldStorage.ResourceType != ResourceType) return true;

				// The shield's arc is cut into pieces about one unit long. Each piece whose middle
				// lies inside the radius becomes its own proxy, covering the slices the piece spans.
				var sector = shield.DetWorldSector;
				// Example: an arc length of 3.4 gives 4 pieces, and an arc width of 0.8 then gives
				// 0.2 per piece. A zero-length arc still yields 1 piece through Math.Max.
				int pieces = Math.Max(1, (int)Mathx.Ceiling(sector.ArcLength));
				float pieceAngle = (float)sector.Arc.Width / pieces;
				for (var i = 0; i < pieces; ++i) {
					Direction pieceStart = sector.Arc.NearEdge + i * pieceAngle;
					// Only the piece's midpoint decides whether the whole piece is inside the
					// radius.
					var worldPoint = sector.Circle.FindPointAtDirection(pieceStart + pieceAngle / 2);
					var sqrDist = worldPoint.DistanceSquaredTo(effectInfo.WorldLoc);
					if (sqrDist > sqrMaxRadius) continue;
					var dist = MathF.Sqrt(sqrDist);

					var pieceSegment = new Segment(sector.Circle.FindPointAtDirection(pieceStart), sector.Circle.FindPointAtDirection(pieceStart + pieceAngle));
					// Every piece of one shield wraps the same storage object, so a storage can
					// appear in several proxies with different distances and slice ranges.
					var proxy = new Proxy(shieldStorage, dist, GetSliceRange(pieceSegment, effectInfo));
					objects.Add(proxy);
				}

				return true;
			}
		}

		/// <summary>
		/// The wrapped object must be an IResourceStorage or an ExplosiveResourceDrainSink, and
		/// also a PartComponent for AnchorShip and the media effect. RemainingPoints, MaxPoints and
		/// OnHit throw for any other object.
		/// </summary>
		public readonly struct Proxy : IProxy
		{
			private readonly object _obj;

			public Proxy(object obj, float distance, Range<int> sliceRange)
			{
				_obj = obj;
				Distance = distance;
				SliceRange = sliceRange;
			}

			public float Distance { get; }
			public Range<int> SliceRange { get; }

			public int RemainingPoints => _obj switch {
				IResourceStorage storage => storage.Resources,
				ExplosiveResourceDrainSink drainSink => drainSink.AvailableDrainSink,
				_ => throw new Exception("Internal error."),
			};

			/// <summary>
			/// For a drain sink, the maximum is its AbsorbsResourceDrain value evaluated on the
			/// sink's own part.
			/// </summary>
			public int MaxPoints => _obj switch {
				IResourceStorage storage => storage.MaxResources,
				ExplosiveResourceDrainSink drainSink => drainSink.Rules.AbsorbsResourceDrain.GetValue(drainSink.Part),
				_ => throw new Exception("Internal error."),
			};

			/// <summary>
			/// Absorption is fixed at 1 and resistance at 0, so drain proxies neither scale nor
			/// resist what they receive.
			/// </summary>
			public float Absorption => 1f;
			public Ship AnchorShip => ((PartComponent)_obj).Ship;

			public float GetResistance(in ExplosiveResourceDrainEffectRules hitInfo)
			{
				return 0f;
			}

			public void OnHit(SimRoot sim, int amount, in EffectInfo effectInfo, HitEffectParams effectParams, in ExplosiveResourceDrainEffectRules effectRules)
			{
				switch (_obj) {
					case IResourceStorage storage:
						// A storage loses resources by adding the negated amount, while a sink
						// only records the drain.
						storage.AddResources(-amount);
						break;
					case ExplosiveResourceDrainSink drainSink:
						drainSink.RecordDrain(amount);
						break;
					default:
						throw new Exception("Internal error.");
				}

				if (effectRules.MediaEffectsOnDrain is not null) {
					var part = ((PartComponent)_obj).Part;
					var ship = part.Ship;
					// The media effect is placed at the centre of the part's rect in world space,
					// turned to the part's direction and moving with the ship's velocity at that
					// point.
					var hitLoc = ship.TransformPointToWorld(((Rect)part.Rect).Center);
					var worldRotation = ship.TransformRotationToWorld(part.Direction);
					var mediaEffectNode = MultiMediaEffectNode.Alloc(effectRules.MediaEffectsOnDrain, sim, hitLoc, worldRotation, ship.WorldUniformScale);
					mediaEffectNode.Parameters.AddBuffs(effectParams.Buffs);
					mediaEffectNode.Parameters.FrameOfReference = mediaEffectNode.Parameters.WorldVelocity = ship.Physics.Body.GetLinearVelocityFromWorldPoint(hitLoc);
					mediaEffectNode.Parameters.RoofOpacity = ship.Renderer.RoofOpacity;
					mediaEffectNode.Parameters.SourceLocation = effectInfo.WorldLoc;
					mediaEffectNode.Parameters.SourceShip = effectParams.SourceShip;
					// Example: draining 12 points with a factor of 0.5 gives an intensity of 6,
					// and the absolute value keeps intensity non-negative.
					mediaEffectNode.Parameters.Intensity = Mathx.Abs(amount) * effectRules.MediaEffectsOnDrainFactor;
					mediaEffectNode.Parameters.HitPart = part;
					mediaEffectNode.PlayOneShot();
				}
			}

			/// <summary>
			/// The explicit interface members just forward to the public ones, so both paths behave
			/// identically.
			/// </summary>
			float IProxy.GetResistance(in ExplosiveResourceDrainEffectRules hitInfo)
			{
				return GetResistance(hitInfo);
			}

			void IProxy.OnHit(SimRoot sim, int amount, in EffectInfo effectInfo, HitEffectParams effectParams, in ExplosiveResourceDrainEffectRules hitInfo)
			{
				OnHit(sim, amount, effectInfo, effectParams, hitInfo);
			}
		}
	}
}
