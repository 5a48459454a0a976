#region Using Directives

using Garvetix.Bullets.Targeting;
using Garvetix.Crew;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Colliders;
using Garvetix.Ships.Parts.Defenses;
using Garvetix.Simulation;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;

#endregion

namespace Garvetix.Bullets.Hits
{
	#nullable enable
	partial class BulletPenetratingHit
	{
		/// <summary>
		/// Decides what the bullet's body meets. An operational shield of another ship counts where
		/// the contact lies in its arc and the shield filter allows it; a part of a ship counts as
		/// the friendly and non-friendly low and high collision settings allow (its own source part
		/// only after SourcePartCollisionDelay, and friendly parts are passed through with the
		/// HitFriendly effect when PenetratesFriendlies is set); targetable bullets and crew count
		/// as the bullet and crew filters allow. Returning true keeps the contact, which makes the
		/// bullet bounce; false lets it go on. Contacts with the ship the bullet is already passing
		/// through are left to HandlePenetrationDamage.
		/// </summary>
		private bool OnCollision(Fixture sender, Fixture other, Contact contact)
		{
			if (this.Bullet.IsMarkedForDestruction || base.Sim is not { } sim)
			{
				return false;
			}

			Vector2 worldPoint = GetWorldCollisionPoint(sender, other);
			bool bounce;
			if (other.UserData is ArcShield shield)
			{
				if (!shield.IsOperational || shield.Ship is not { } shieldShip || (shieldShip == _hitShip && _prevLocOnHitShip is not null))
				{
					return false;
				}
				var sector = shield.DetWorldSector;
				if (!sector.Arc.Contains(sector.Circle.Center.DirectionTo(worldPoint))
					|| !_rules.ShieldCollisions.ValidateHitShield(shield, this.Bullet.SourceShip, null, GetLegitTargetShip()))
				{
					return false;
				}
				OnHitShield(shieldShip, shield, worldPoint, out bounce);
			}
			else
			{
				switch (other.Body?.UserData)
				{
					case Ship ship:
					{
						if (ship == _hitShip && _prevLocOnHitShip is not null)
						{
							return false;
						}

						bool high = (other.CollisionCategories & CollisionCategories.HighLOSBlocker) != 0;
						bool friendly = this.Bullet.SourceShip is { } sourceShip && !sourceShip.IsEnemiesWith(ship);
						bool collides = friendly
							? (high ? _rules.FriendlyShipHighCollisions : _rules.FriendlyShipLowCollisions)
							: (high ? _rules.NonFriendlyShipHighCollisions : _rules.NonFriendlyShipLowCollisions);
						if (!collides)
						{
							return false;
						}

						Part? part = ship.Physics.GetContactPart(other, worldPoint, out BaseCollider? hitCollider);
						if (part is null)
						{
							return false;
						}
						if (part == this.Bullet.SourcePart && _rules.SourcePartCollisionDelay is { } delay
							&& sim.LogicalTime - _timeSpawned < delay)
						{
							return false;
						}

						if (friendly && _rules.PenetratesFriendlies)
						{
							DoHitEffect(ship, part, hitCollider, null, null, null, _rules.HitFriendly, worldPoint, true, _penetrationRemaining, out _);
							return false;
						}

						OnHitPart(ship, part, hitCollider, worldPoint, out bounce);
						if (!bounce && !this.Bullet.IsMarkedForDestruction)
						{
							// The bullet goes on into the ship from the part it hit.
							_prevHitPart = part;
						}
						else
						{
							_prevLocOnHitShip = null;
							_prevHitPart = null;
						}
						break;
					}
					case BulletTargetable targetable:
						if (targetable.Bullet == this.Bullet || !_rules.BulletCollisions.ValidateHitBullet(targetable, this.Bullet.SourceShip))
						{
							return false;
						}
						OnHitBullet(targetable, worldPoint, out bounce);
						break;
					case SpaceCrew crew:
						if (!_rules.CrewCollisions.ValidateHitCrew(crew, this.Bullet.SourceShip, null, GetLegitTargetShip()))
						{
							return false;
						}
						OnHitCrew(crew, worldPoint, out bounce);
						break;
					default:
						return false;
				}
			}

			_contactPoint = worldPoint;
			return bounce;
		}

		/// <summary>
		/// Follows the bullet through the ship it went into, cell by cell along its path since the
		/// last update. Entering another part costs that part's initial penetration resistance (or
		/// all of the penetration, for a kind of part the bullet may not penetrate) and fires its
		/// penetrating effect; each further cell of the same part costs the part's continuing
		/// resistance, and a cell of a part destroyed under the bullet still costs what was recorded
		/// for it. Leaving a part fires its finished effect. The bullet is destroyed in the cell
		/// where its penetration runs out; once its path ends outside the ship, it is no longer
		/// followed. While inside, PenetrationSpeed (when set) is its speed relative to the ship.
		/// </summary>
		private void HandlePenetrationDamage()
		{
			if (_hitShip is not { } ship || _prevLocOnHitShip is not { } prevLoc || ship.Physics.Body is null)
			{
				return;
			}

			Vector2 worldLoc = this.Bullet.Physics.Location;
			Vector2 shipLoc = ship.DetTransformPointFromWorld(worldLoc);
			var path = new Segment(prevLoc, shipLoc);

			// Walks the cells the path crosses, in order, leaving out the cell it starts in (handled
			// in the previous update or by the hit that started the penetration).
			IntVector2 cell = Ship.GetCellFromShipLoc(prevLoc);
			IntVector2 endCell = Ship.GetCellFromShipLoc(shipLoc);
			Vector2 delta = path.Vector;
			int stepX = (int)Mathx.Sign(delta.X);
			int stepY = (int)Mathx.Sign(delta.Y);
			float tDeltaX = stepX != 0 ? 1f / Mathx.Abs(delta.X) : float.PositiveInfinity;
			float tDeltaY = stepY != 0 ? 1f / Mathx.Abs(delta.Y) : float.PositiveInfinity;
			float tMaxX = stepX > 0 ? (cell.X + 1 - prevLoc.X) * tDeltaX : stepX < 0 ? (prevLoc.X - cell.X) * tDeltaX : float.PositiveInfinity;
			float tMaxY = stepY > 0 ? (cell.Y + 1 - prevLoc.Y) * tDeltaY : stepY < 0 ? (prevLoc.Y - cell.Y) * tDeltaY : float.PositiveInfinity;
			int cellCount = Mathx.Abs(endCell.X - cell.X) + Mathx.Abs(endCell.Y - cell.Y);

			bool insideShip = _prevHitPart is not null || (_destroyedPartPenResistance?.ContainsKey(cell) ?? false);
			for (int i = 0; i < cellCount; i++)
			{
				if (tMaxX < tMaxY)
				{
					cell = new IntVector2(cell.X + stepX, cell.Y);
					tMaxX += tDeltaX;
				}
				else
				{
					cell = new IntVector2(cell.X, cell.Y + stepY);
					tMaxY += tDeltaY;
				}

				Vector2 cellWorldPoint = ship.DetTransformPointToWorld(path.FindClosestPoint(cell.Center));
				Part? part = ship.Parts[cell, PartRectType.Normal];
				if (part is not null && !IsCellRectMatchForDetectingFixture(part, cell, ref path))
				{
					part = null;
				}

				float prevPenRemaining = _penetrationRemaining;
				if (part != _prevHitPart)
				{
					if (_prevHitPart is { } leftPart)
					{
						// A part destroyed meanwhile has left the ship and gets no effect.
						if (leftPart.Ship == ship)
						{
							OnFinishedPenetratingPart(ship, leftPart, cellWorldPoint, prevPenRemaining);
						}
						_prevHitPart = null;
					}

					if (part is not null)
					{
						if ((!_rules.PenetratesOperational && part.Rules.HealthType == HealthType.Operational)
							|| (!_rules.PenetratesStructural && part.Rules.HealthType == HealthType.Structural))
						{
							_penetrationRemaining = 0;
						}
						else
						{
							_penetrationRemaining -= part.GetInitialPenetrationResistance(null) * GetPenetrationFactor(part);
						}
						_prevHitPart = part;
						OnPenetratingPart(ship, part, cellWorldPoint, prevPenRemaining);
					}
				}
				else if (part is not null)
				{
					_penetrationRemaining -= part.GetContinuingPenetrationResistance() * GetPenetrationFactor(part);
				}

				insideShip = part is not null;
				if (part is null && _destroyedPartPenResistance is not null && _destroyedPartPenResistance.TryGetValue(cell, out float resistance))
				{
					_penetrationRemaining -= resistance;
					insideShip = true;
				}

				if (_penetrationRemaining <= 0)
				{
					_contactPoint = cellWorldPoint;
					this.Bullet.MarkForDestruction(cellWorldPoint, true);
					return;
				}
			}

			if (!insideShip)
			{
				if (_prevHitPart is { } lastPart && lastPart.Ship == ship)
				{
					OnFinishedPenetratingPart(ship, lastPart, worldLoc, _penetrationRemaining);
				}
				_prevHitPart = null;
				_prevLocOnHitShip = null;
				return;
			}

			_prevLocOnHitShip = shipLoc;

			if (_rules.PenetrationSpeed is { } penetrationSpeed)
			{
				Vector2 shipVelocity = ship.Physics.Body.GetLinearVelocityFromWorldPoint(worldLoc);
				Vector2 relativeVelocity = this.Bullet.Physics.LinearVelocity - shipVelocity;
				if (!relativeVelocity.IsZero)
				{
					this.Bullet.Physics.LinearVelocity = shipVelocity + relativeVelocity.Normalize(penetrationSpeed.GetValue(this.Bullet));
				}
			}
		}

		/// <summary>
		/// Fires the hit rules' effects where the bullet met something: the hit effects are queued
		/// to run deterministically and the media effects are played, both scaled by the
		/// penetration the bullet had before the hit (as a fraction of its initial penetration)
		/// times the factor of the FactorEffectsWith component. The bullet bounces when the rules
		/// say so and it does not go on through what it hit.
		/// </summary>
		private void DoHitEffect(Ship? ship, Part? part, BaseCollider? hitCollider, ArcShield? shield, BulletTargetable? bullet, SpaceCrew? crew,
			HitRules? hitRules, Vector2 worldPoint, bool penetrates, float penetrationRemaining, out bool bounce)
		{
			bounce = !penetrates && hitRules is { Bounce: true };
			if (hitRules is null || base.Sim is not { } sim)
			{
				return;
			}

			float penetration = _rules.Penetration.GetValue(this.Bullet);
			float scale = penetration > 0 ? Mathx.Max(penetrationRemaining / penetration, 0) : 1f;
			if (_factorEffectsWith is not null)
			{
				scale *= _factorEffectsWith.Factor;
			}

			if (hitRules.HitEffects is { } hitEffects)
			{
				var effectParams = HitEffectParams.Alloc(sim, worldPoint, this.Bullet.Buffs);
				effectParams.WorldVelocity = this.Bullet.Physics.LinearVelocity;
				effectParams.FrameOfReference = this.Bullet.Physics.FrameOfReference;
				effectParams.WorldDirection = this.Bullet.Rotation;
				effectParams.SourceShip = this.Bullet.SourceShip;
				effectParams.SourcePart = this.Bullet.SourcePart;
				effectParams.SourceShipRelativePoint = this.Bullet.SourceShipRelativePoint;
				effectParams.SourceBullet = this.Bullet;
				effectParams.CurrentActionSourcePlayer = this.Bullet.SourceShip?.Metadata.PlayerIndex;
				effectParams.Target = this.Bullet.Target;
				effectParams.TargetShip = this.Bullet.TargetShip;
				effectParams.HitShip = ship;
				effectParams.HitPart = part;
				effectParams.HitCollider = hitCollider;
				effectParams.HitShield = shield;
				effectParams.HitBullet = bullet;
				effectParams.HitCrew = crew;
				effectParams.EffectScale = scale;
				sim.EnqueueDeterministic(this.Bullet.SourceShip?.UniqueID ?? default, hitEffects, effectParams);
				effectParams.Release();
			}

			if (hitRules.MediaEffects is { } mediaEffects)
			{
				var node = MultiMediaEffectNode.Alloc(mediaEffects, sim, worldPoint, this.Bullet.Rotation);
				node.Parameters.FrameOfReference = ship?.Physics.Body?.GetLinearVelocityFromWorldPoint(worldPoint) ?? this.Bullet.Physics.FrameOfReference;
				node.Parameters.WorldVelocity = this.Bullet.Physics.LinearVelocity;
				node.Parameters.SourceShip = this.Bullet.SourceShip;
				node.Parameters.SourceBullet = this.Bullet;
				node.Parameters.TargetShip = this.Bullet.TargetShip;
				node.Parameters.HitShip = ship;
				node.Parameters.HitPart = part;
				node.Parameters.HitShield = shield;
				node.Parameters.HitBullet = bullet;
				node.Parameters.HitCrew = crew;
				node.Parameters.IsPenetrating = penetrates;
				node.Parameters.Intensity = scale;
				node.PlayOneShot();
			}
		}

		/// <summary>
		/// Called for each part the bullet meets and survives. The bullet is now followed in this
		/// ship from the point (a new ship drops what was kept for the previous one), and the
		/// part's cells keep the part's continuing resistance, so that cells of a part the hit
		/// destroys still slow the bullet down when it passes through them.
		/// </summary>
		private void HandleDestroyedPartPenetrationResistance(Ship ship, Part part, Vector2 worldPoint)
		{
			if (_hitShip != ship)
			{
				if (_hitShip is not null)
				{
					_hitShip.Unparenting -= this.OnHitShipRemoving;
				}
				_hitShip = ship;
				_hitShip.Unparenting += this.OnHitShipRemoving;
				_prevLocOnHitShip = null;
				_prevHitPart = null;
				_destroyedPartPenResistance?.Clear();
			}
			_prevLocOnHitShip ??= ship.DetTransformPointFromWorld(worldPoint);

			_destroyedPartPenResistance ??= new Dictionary<IntVector2, float>();
			float resistance = part.GetContinuingPenetrationResistance() * GetPenetrationFactor(part);
			foreach (IntVector2 cell in part.GetCells(part.Rules.RectColliderRectType))
			{
				_destroyedPartPenResistance[cell] = resistance;
			}
		}

		private float GetPenetrationFactor(Part part)
			=> part.Rules.HealthType == HealthType.Operational ? _rules.OperationalPenetrationFactor : _rules.StructuralPenetrationFactor;
	}
}
