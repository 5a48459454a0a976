/*
 * Tracks a bullet's penetration budget as it passes through shields, ship parts, other bullets and
 * crew, and picks which hit effect fires at each contact. The constructor seeds the budget from
 * buffed rules and links an optional factor source. It also hooks body creation, which widens the
 * bullet's collision masks and subscribes OnCollision. The On* handlers subtract resistance scaled
 * by per-kind factors and pass the pre-hit budget to DoHitEffect with first-hit or penetrating
 * rules. They mark the bullet for destruction once the budget reaches zero. The hit-ship
 * subscription and the destroyed-part resistance map are dropped when either the bullet or the hit
 * ship is unparented, and the subscription is reattached after deserialization.
 */
#region Using Directives

using Garvetix.Bullets.Targeting;
using Garvetix.Crew;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Colliders;
using Garvetix.Ships.Parts.Defenses;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Physics2D.Collision;
using Halfling.Physics2D.Dynamics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System.Collections.Immutable;

#endregion

namespace Garvetix.Bullets.Hits
{
	#nullable enable
	partial class BulletPenetratingHit : BulletComponent, IBulletComponentFactor
	{
		readonly BulletPenetratingHitRules _rules;
		/// <summary>
		/// Another component on the same bullet whose Factor multiplies into this one's. It is
		/// resolved once, in the constructor.
		/// </summary>
		readonly IBulletComponentFactor? _factorEffectsWith;

		/// <summary>
		/// Whenever this is cleared, the Unparenting subscription is removed with it, in both the
		/// constructor's handler and OnHitShipRemoving.
		/// </summary>
		[Serialize] Ship? _hitShip;
		[Serialize(Optional = true)] Part? _hitShieldPart;
		[Serialize(Optional = true)] Part? _prevHitPart;
		[Serialize(Optional = true)] Vector2? _prevLocOnHitShip;
		/// <summary>
		/// First-hit flags: once a flag is set, later contacts of that kind use the Penetrating or
		/// Finished rules instead of the Hit rules.
		/// </summary>
		[Serialize(Optional = true)] bool _alreadyHitOperational;
		[Serialize(Optional = true)] bool _alreadyHitStructural;
		/// <summary>
		/// Remaining penetration budget. It is consumed by resistance, and at or below zero the
		/// bullet is marked for destruction.
		/// </summary>
		[Serialize] float _penetrationRemaining;
		[Serialize(Optional = true)] Time _timeSpawned;

		/// <summary>
		/// Not serialized. The next FixedUpdate consumes it.
		/// </summary>
		Vector2? _contactPoint;

		/// <summary>
		/// Optional and may be null. When the hit ship is lost the map is cleared rather than
		/// replaced.
		/// </summary>
		[Serialize(Optional = true, OverrideSerializer = typeof(NullableSerializer), OverrideDeserializer = typeof(NullableSerializer))]
		Dictionary<IntVector2, float>? _destroyedPartPenResistance;

		/// <summary>
		/// Fraction of penetration left, times any linked factor. For example, Penetration 10 with
		/// 4 remaining gives 0.4, and a linked factor of 0.5 makes it 0.2. A non-positive rule
		/// value yields 1.
		/// </summary>
		float IBulletComponentFactor.Factor
		{
			get
			{
				float penetration = _rules.Penetration.GetValue(this.Bullet);
				float factor = penetration > 0 ? Mathx.Max(_penetrationRemaining / penetration, 0) : 1f;

				if (_factorEffectsWith is not null)
				{
					factor *= _factorEffectsWith.Factor;
				}
				return factor;
			}
		}

		public BulletPenetratingHit(Bullet b, BulletPenetratingHitRules rules) : base(b)
		{
			_rules = rules;
			// Clamped so the budget starts positive even when the buffed value is zero or
			// negative; any positive resistance then exhausts it.
			_penetrationRemaining = Mathx.Max(rules.Penetration.GetValue(b.Buffs), float.Epsilon);

			FixedUpdateBucket = 3;

			if (rules.FactorEffectsWith is not null)
			{
				// The referenced component must already be in ComponentsByID, so that rule's
				// components must be built before this one. It must also implement
				// IBulletComponentFactor, or the cast throws.
				_factorEffectsWith = (IBulletComponentFactor) b.ComponentsByID[rules.FactorEffectsWith.Value]!;
			}

			// Ensure we've unsubscribed from any previous ship
			this.Bullet.Unparenting += (_, _) =>
			{
				if (this._hitShip is not null)
				{
					this._hitShip.Unparenting -= this.OnHitShipRemoving;
					this._hitShip = null;
					this._destroyedPartPenResistance?.Clear();
				}
			};

			// Collision wiring needs the physics body, so it waits for CreatedBody.
			this.Bullet.Physics.CreatedBody += OnBodyCreated;
		}

		/// <summary>
		/// Deserialization restores _hitShip but not event subscriptions, so the handler is
		/// reattached here. base.ReadFrom must run first to fill the field.
		/// </summary>
		public override void ReadFrom(GenericSerialReader reader)
		{
			base.ReadFrom(reader);
			if (this._hitShip is not null)
			{
				this._hitShip.Unparenting += this.OnHitShipRemoving;
			}
		}

		/// <summary>
		/// Records the spawn time and subscribes OnCollision. Categories are ORed into every
		/// fixture, so the existing masks are kept and only widened when bullet or crew collisions
		/// are enabled.
		/// </summary>
		private void OnBodyCreated(object? sender, EventArgs e)
		{
			_timeSpawned = base.Sim.LogicalTime;
			Body bulletBody = this.Bullet.Physics.Body;
			bulletBody.OnCollision += OnCollision;

			Category selfCollisions = 0;
			Category collidesWith = Category.Cat2 | Category.Cat3 | Category.Cat9;
			if (_rules.BulletCollisions.AffectsBullets)
			{
				selfCollisions |= Category.Cat8;
				collidesWith |= Category.Cat7;
				bulletBody.IsBullet = true;
			}

			if (_rules.CrewCollisions.AffectsCrew)
			{
				collidesWith |= Category.Cat10;
				bulletBody.IsBullet = true;
			}

			for (int i = 0; i < bulletBody.FixtureList.Count; i++)
			{
				Fixture fix = bulletBody.FixtureList[i];
				fix.CollisionCategories |= selfCollisions;
				fix.CollidesWith |= collidesWith;
			}
		}

		/// <summary>
		/// Snaps a bullet already marked for destruction back to the recorded contact point. The
		/// point is cleared either way so it applies only once, and penetration damage runs only
		/// for live bullets.
		/// </summary>
		protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			if (_contactPoint is not null)
			{
				if (this.Bullet.IsMarkedForDestruction)
				{
					this.Bullet.Physics.Location = _contactPoint.Value;
				}
				_contactPoint = null;
			}

			if (!this.Bullet.IsMarkedForDestruction)
			{
				HandlePenetrationDamage();
			}
		}

		/// <summary>
		/// Runs when the hit ship is unparented. It drops the ship, the last location on it and the
		/// destroyed-part resistance, so none of these carry over to another ship.
		/// </summary>
		private void OnHitShipRemoving(object? sender, NodeEventArgs e)
		{
			this._hitShip!.Unparenting -= this.OnHitShipRemoving;
			this._hitShip = null;
			this._prevLocOnHitShip = null;
			this._destroyedPartPenResistance?.Clear();
		}

		/// <summary>
		/// A shield either stops the bullet outright (PenetratesShields false) or costs resistance
		/// times ShieldPenetrationFactor. For example, budget 10, resistance 4 and factor 1.5 leave
		/// 4. DoHitEffect gets the pre-hit budget, while destruction is decided on the post-hit
		/// value.
		/// </summary>
		private void OnHitShield(Ship ship, ArcShield shield, Vector2 worldPoint, out bool bounce)
		{
			float prevPenRemaining = this._penetrationRemaining;

			if (!_rules.PenetratesShields)
			{
				_penetrationRemaining = 0;
			}
			else
			{
				_penetrationRemaining -= shield.GetPenetrationResistance() * _rules.ShieldPenetrationFactor;
			}

			DoHitEffect(ship, shield.Part, null, shield, null, null,
				_rules.HitShield, worldPoint, false, prevPenRemaining, out bounce
			);

			if (_penetrationRemaining <= 0)
			{
				this.Bullet.MarkForDestruction(worldPoint, true);
			}
		}
		
		/// <summary>
		/// A health type the rules don't penetrate zeroes the budget; otherwise the collider's
		/// resistance, scaled by that type's factor, is subtracted. Operational contacts always
		/// fire an effect. Structural ones fire only if friendly structure is allowed, the bullet
		/// has no source ship, or the ship can be damaged by it; otherwise bounce is false.
		/// </summary>
		private void OnHitPart(Ship ship, Part part, BaseCollider hitCollider, Vector2 worldPoint, out bool bounce)
		{
			float prevPenRemaining = _penetrationRemaining;

			if (!_rules.PenetratesOperational && part.Rules.HealthType == HealthType.Operational)
			{
				_penetrationRemaining = 0;
			}
			else if (!_rules.PenetratesStructural && part.Rules.HealthType == HealthType.Structural)
			{
				_penetrationRemaining = 0;
			}
			else if (part.Rules.HealthType == HealthType.Operational)
			{
				_penetrationRemaining -= part.GetInitialPenetrationResistance(hitCollider) * _rules.OperationalPenetrationFactor;
			}
			else
			{
				_penetrationRemaining -= part.GetInitialPenetrationResistance(hitCollider) * _rules.StructuralPenetrationFactor;
			}

			if (part.Rules.HealthType == HealthType.Operational)
			{
				if (!_alreadyHitOperational)
				{
					DoHitEffect(ship, part, hitCollider, null, null, null, _rules.HitOperational, worldPoint, false, prevPenRemaining, out bounce);

					// An operational first hit also counts as the structural first hit, so a later
					// structural contact uses PenetratingStructural.
					_alreadyHitOperational = true;
					_alreadyHitStructural = true;
				}
				else
				{
					DoHitEffect(ship, part, hitCollider, null, null, null, _rules.PenetratingOperational, worldPoint, false, prevPenRemaining, out bounce);
				}
			}
			else
			{
				if (_rules.HitsFriendlyStructure || this.Bullet.SourceShip is null || ship.CanBeDamagedBy(this.Bullet.SourceShip, this.Bullet.TargetShip, part.Rules.HealthType))
				{
					if (!_alreadyHitStructural)
					{
						DoHitEffect(ship, part, hitCollider, null, null, null, _rules.HitStructural, worldPoint, false, prevPenRemaining, out bounce);

						_alreadyHitStructural = true;
					}
					else
					{
						DoHitEffect(ship, part, hitCollider, null, null, null, _rules.PenetratingStructural, worldPoint, false, prevPenRemaining, out bounce);
					}
				}
				else
				{
					bounce = false;
				}
			}

			if (_penetrationRemaining <= 0)
			{
				this.Bullet.MarkForDestruction(worldPoint, true);
			}
			else
			{
				// Destroyed-part resistance is handled only while budget remains.
				HandleDestroyedPartPenetrationResistance(ship, part, worldPoint);
			}
		}

		/// <summary>
		/// Picks effects the same way as OnHitPart but subtracts nothing: the caller supplies the
		/// budget, penetrates is true and bounce is discarded. The destroyed-part step always runs
		/// here.
		/// </summary>
		private void OnPenetratingPart(Ship ship, Part part, Vector2 worldPoint, float penetrationRemaining)
		{
			if (part.Rules.HealthType == HealthType.Operational)
			{
				if (!_alreadyHitOperational)
				{
					DoHitEffect(ship, part, null, null, null, null, _rules.HitOperational, worldPoint, true, penetrationRemaining, out _);

					_alreadyHitOperational = true;
					_alreadyHitStructural = true;
				}
				else
				{
					DoHitEffect(ship, part, null, null, null, null, _rules.PenetratingOperational, worldPoint, true, penetrationRemaining, out _);
				}
			}
			else
			{
				if (_rules.HitsFriendlyStructure || this.Bullet.SourceShip is null || ship.CanBeDamagedBy(this.Bullet.SourceShip, this.Bullet.TargetShip, part.Rules.HealthType))
				{
					if (!_alreadyHitStructural)
					{
						DoHitEffect(ship, part, null, null, null, null, _rules.HitStructural, worldPoint, true, penetrationRemaining, out _);

						_alreadyHitStructural = true;
					}
					else
					{
						DoHitEffect(ship, part, null, null, null, null, _rules.PenetratingStructural, worldPoint, true, penetrationRemaining, out _);
					}
				}
			}

			HandleDestroyedPartPenetrationResistance(ship, part, worldPoint);
		}

		/// <summary>
		/// After the first contact of each kind, Finished* effects fire. An operational first hit
		/// here sets only the operational flag, and structural parts skip the friendly-damage
		/// check.
		/// </summary>
		private void OnFinishedPenetratingPart(Ship ship, Part part, Vector2 worldPoint, float penetrationRemaining)
		{
			if (part.Rules.HealthType == HealthType.Operational)
			{
				if (!_alreadyHitOperational)
				{
					DoHitEffect(ship, part, null, null, null, null, _rules.HitOperational, worldPoint, true, penetrationRemaining, out _);

					_alreadyHitOperational = true;
				}
				else
				{
					DoHitEffect(ship, part, null, null, null, null, _rules.FinishedPenetratingOperational, worldPoint, true, penetrationRemaining, out _);
				}
			}
			else
			{
				if (!_alreadyHitStructural)
				{
					DoHitEffect(ship, part, null, null, null, null, _rules.HitStructural, worldPoint, true, penetrationRemaining, out _);

					_alreadyHitStructural = true;
				}
				else
				{
					DoHitEffect(ship, part, null, null, null, null, _rules.FinishedPenetratingStructural, worldPoint, true, penetrationRemaining, out _);
				}
			}

			HandleDestroyedPartPenetrationResistance(ship, part, worldPoint);
		}

		/// <summary>
		/// No budget is spent. The bullet is destroyed unless the effect bounced it or the rules
		/// let it pass through bullets.
		/// </summary>
		private void OnHitBullet(BulletTargetable bullet, Vector2 worldPoint, out bool bounce)
		{
			float prevPenRemaining = _penetrationRemaining;

			DoHitEffect(null, null, null, null, bullet, null,
				_rules.HitBullet, worldPoint, penetrates: _rules.PenetratesBullets, prevPenRemaining, out bounce
			);

			if (!bounce && !_rules.PenetratesBullets)
			{
				this.Bullet.MarkForDestruction(worldPoint, true);
			}
		}

		/// <summary>
		/// Same pattern as OnHitBullet, using the crew rules.
		/// </summary>
		private void OnHitCrew(SpaceCrew sc, Vector2 worldPoint, out bool bounce)
		{
			float prevPenRemaining = _penetrationRemaining;

			DoHitEffect(null, null, null, null, null, sc,
				_rules.HitCrew, worldPoint, penetrates: _rules.PenetratesCrew, prevPenRemaining, out bounce
			);

			if (!bounce && !_rules.PenetratesCrew)
			{
				this.Bullet.MarkForDestruction(worldPoint, true);
			}
		}

		/// <summary>
		/// True when the part's generated rect collider covers the cell (any cell for the Normal
		/// rect type), or when the bullet path ray-casts into one of the part's custom fixtures
		/// that has a body.
		/// </summary>
		private static bool IsCellRectMatchForDetectingFixture(Part part, IntVector2 cell, ref Segment bulletPath)
		{
			if (part.Rules.GenerateRectCollider)
			{
				if (part.Rules.RectColliderRectType != PartRectType.Normal)
				{
					var partRect = part.GetRect(part.Rules.RectColliderRectType);
					if (!partRect.Contains(cell))
					{
						// if no match here, fall through to check polygons
					}
					else
					{
						return true;
					}
				}
				else
				{
					return true;
				}
			}

			var customFixs = part.Ship.Physics.GetCustomFixtures(part);
			if (customFixs is not null)
			{
				for (int i = 0; i < customFixs.Count; i++)
				{
					Fixture custFix = customFixs[i];
					if (custFix.Body is null)
					{
						continue;
					}

					// Radius 0 and MaxFraction 1 test the full segment as a thin ray. With the
					// identity transform, shape vertices are tested untransformed against the path
					// points.
					RayCastInput rayInput = new RayCastInput
					{
						Point1 = bulletPath.Point1,
						Point2 = bulletPath.Point2,
						MaxFraction = 1,
						Radius = 0
					};
					Halfling.Physics2D.Common.Transform identity = Halfling.Physics2D.Common.Transform.Identity;
					if (custFix.Shape.RayCast(out _, ref rayInput, ref identity, 0))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Returns the target ship, or null when it equals the source ship (including when both are
		/// null).
		/// </summary>
		private Ship? GetLegitTargetShip()
		{
			var shipTar = this.Bullet.TargetShip;

			if (shipTar == this.Bullet.SourceShip)
			{
				return null;
			}

			return shipTar;
		}
	}
}
