/*
 * Decides whether an effect may touch a hit object (ship, part, shield, bullet, crew member or
 * nugget) using a set of serialized flags. The constructor applies one of four presets. Each
 * ValidateHit method then checks, in order, that the object exists, that its kind is enabled, and
 * any invulnerability, category or deconstruction rule. Last comes allegiance between the hit
 * object and the source ship. The two private ValidateAllegiance overloads sort a hit into self,
 * junk, enemy, ally or neutral and read the matching nullable flag, falling back to the game's
 * damage rules when every flag in the chain is null.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Defenses;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Garvetix.Bullets.Targeting;

namespace Garvetix.Simulation
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	[TrackMultipleReferences]
	internal class EffectFilter
	{
		/// <summary>
		/// Presets for the constructor; a field a preset does not assign keeps false or null, and a
		/// null allegiance flag defers to the game's damage rules.
		/// </summary>
		public enum Defaults
		{
			All,
			Enemy,
			None,
			CollisionsOff
		}

        public EffectFilter() : this(Defaults.All) { }
        
        public EffectFilter(Defaults defaults)
		{
            switch (defaults)
            {
                case Defaults.All:
                    Ships = true;
                    OperationalHealth = true;
                    StructuralHealth = true;
                    Shields = true;
                    Bullets = true;
                    Crew = true;
                    Nuggets = true;
                    IgnoreInvulnerability = true;
                    Friendlies = true;
                    Enemies = true;
                    Neutrals = true;
                    Junk = true;
                    break;
                // Enables every object kind but leaves IgnoreInvulnerability false and all
                // allegiance flags null, so allegiance is settled by CanBeDamagedBy or
                // Mode.CanDamage; AffectsBullets and AffectsCrew are then false because no flag is
                // explicitly true.
                case Defaults.Enemy:
                    Ships = true;
                    OperationalHealth = true;
                    StructuralHealth = true;
                    Shields = true;
                    Bullets = true;
                    Crew = true;
                    Nuggets = true;
                    break;
                // Self and the Targeted flags stay null, but with every kind switch false each
                // ValidateHit method rejects the hit.
                case Defaults.None:
                    Ships = false;
                    OperationalHealth = false;
                    StructuralHealth = false;
                    Shields = false;
                    Bullets = false;
                    Crew = false;
                    Nuggets = false;
                    Friendlies = false;
                    Enemies = false;
                    Neutrals = false;
                    Junk = false;
                    break;
                // All kinds are on and invulnerability is ignored, but the four general allegiance
                // flags are false and the unset Self and Targeted flags fall through to them. Any
                // hit that reaches an allegiance check is therefore rejected. Hits that skip that
                // check, such as those with no source ship and nuggets, still pass.
                case Defaults.CollisionsOff:
                    Ships = true;
                    OperationalHealth = true;
                    StructuralHealth = true;
                    Shields = true;
                    Bullets = true;
                    Crew = true;
                    Nuggets = true;
                    IgnoreInvulnerability = true;
                    Friendlies = false;
                    Enemies = false;
                    Neutrals = false;
                    Junk = false;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(defaults), defaults, null);
            }
		}

		#region allow targets

		/// <summary>
		/// Kind switches: false makes the matching ValidateHit method reject at once, and a part
		/// hit needs Ships plus the health flag for its HealthType.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public bool Ships;
		[Serialize(Optional = true)]
		[PortableHash]
		public bool OperationalHealth;
		[Serialize(Optional = true)]
		[PortableHash]
		public bool StructuralHealth;

        /// <summary>
        /// When non-null, a part passes only if one of its TypeCategories is in the set, so an
        /// empty set rejects every part; null turns the check off.
        /// </summary>
        [Serialize(Optional = true)]
        [PortableHash]
        public HashSet<ID<PartCategory>>? OnlyPartCategories;
		/// <summary>
		/// When non-null, a part with any of its TypeCategories in the set is rejected; this runs
		/// after OnlyPartCategories, so a part must pass both.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public HashSet<ID<PartCategory>>? ExcludePartCategories;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool Shields;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool Bullets;
		/// <summary>
		/// Include and exclude filters for bullets, tested with MatchesCategories; null skips
		/// either test.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public HashSet<ID<BulletTargetableRules>>? OnlyBulletCategories;
		[Serialize(Optional = true)]
		[PortableHash]
		public HashSet<ID<BulletTargetableRules>>? ExcludeBulletCategories;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool Crew;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool Nuggets;

		/// <summary>
		/// When false, invulnerable ships are rejected, and so are invulnerable shields unless the
		/// exception in ValidateHitShield applies.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public bool IgnoreInvulnerability;
		/// <summary>
		/// Allegiance flags are tri-state: true or false decides outright, and null hands the
		/// decision down the chain in ValidateAllegiance. A Targeted flag is read only when the hit
		/// ship is also the target ship and falls back to its general flag.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public bool? Self;
		[Serialize(Optional = true)]
		[PortableHash]
		public bool? TargetedSelf;
		[Serialize(Optional = true)]
		[PortableHash]
		public bool? Friendlies;
		[Serialize(Optional = true)]
		[PortableHash]
		public bool? TargetedFriendlies;
		[Serialize(Optional = true)]
		[PortableHash]
		public bool? Enemies;
		[Serialize(Optional = true)]
		[PortableHash]
		public bool? TargetedEnemies;
		[Serialize(Optional = true)]
		[PortableHash]
		public bool? Neutrals;
		[Serialize(Optional = true)]
		[PortableHash]
		public bool? TargetedNeutrals;
		[Serialize(Optional = true)]
		[PortableHash]
		public bool? Junk;
		[Serialize(Optional = true)]
		[PortableHash]
		public bool? TargetedJunk;

		/// <summary>
		/// Null accepts both kinds of hit, true accepts only hits flagged IsDeconstruction, and
		/// false accepts only hits without that flag; only ValidateHitPart reads it.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public bool? Deconstruction;
		#endregion

		/// <summary>
		/// True only when Bullets is on and at least one allegiance flag is explicitly true; null
		/// counts as unset, so a filter that relies on damage-rule fallbacks reports false here
		/// even though ValidateHitBullet may pass.
		/// </summary>
		public bool AffectsBullets =>
			Bullets && (
				Self == true || TargetedSelf == true ||
				Friendlies == true || TargetedFriendlies == true ||
				Enemies == true || TargetedEnemies == true ||
				Neutrals == true || TargetedNeutrals == true ||
				Junk == true || TargetedJunk == true
			);

		public bool AffectsCrew =>
			Crew && (
				Self == true || TargetedSelf == true ||
				Friendlies == true || TargetedFriendlies == true ||
				Enemies == true || TargetedEnemies == true ||
				Neutrals == true || TargetedNeutrals == true ||
				Junk == true || TargetedJunk == true
			);

		/// <summary>
		/// A null part yields a null ship, so ValidateHitShip rejects before ValidateHitPart runs;
		/// the part's HealthType goes to the damage-rule fallback.
		/// </summary>
		public bool ValidateHitShipAndPart(Part? hitPart, Ship? sourceShip, int? sourcePlayerIndex, Ship? targetShip,
			HitEffectFlags flags = HitEffectFlags.None)
		{
			return ValidateHitShip(hitPart?.Ship, sourceShip, sourcePlayerIndex, targetShip, hitPart?.Rules.HealthType)
				   && ValidateHitPart(hitPart, flags);
		}

		/// <summary>
		/// Allegiance is skipped when sourceShip is null, and a non-null sourcePlayerIndex replaces
		/// the source ship's own player index in that check.
		/// </summary>
		public bool ValidateHitShip(Ship? hitShip, Ship? sourceShip, int? sourcePlayerIndex, Ship? targetShip,
			HealthType? healthType = null)
		{
			if (hitShip == null) return false;

			if (!Ships) return false;

			if (!IgnoreInvulnerability && hitShip.IsInvulnerable)
				return false;

			if (sourceShip != null)
			{
				if (!ValidateAllegiance(hitShip, sourceShip, sourcePlayerIndex ?? sourceShip.Metadata.PlayerIndex,
						targetShip, healthType)) return
					false;
			}

			return true;
		}

		public bool ValidateHitPart(Part? hitPart, HitEffectFlags flags = HitEffectFlags.None)
		{
			if (hitPart == null) return false;

			if (Deconstruction is { } deconstruction)
			{
				if (deconstruction)
				{
					if ((flags & HitEffectFlags.IsDeconstruction) == 0)
						// don't affect non-deconstructions
						return false;
				}
				else
				{
					if ((flags & HitEffectFlags.IsDeconstruction) != 0)
						// don't affect deconstructions
						return false;
				}
			}

			// A HealthType other than the two handled here throws instead of returning false.
			switch (hitPart.Rules.HealthType)
			{
				case HealthType.Operational:
					if (!OperationalHealth) return false;

					break;
				case HealthType.Structural:
					if (!StructuralHealth) return false;

					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			if (OnlyPartCategories != null
				&& !ContainsCategory(OnlyPartCategories)) return false;

			if (ExcludePartCategories != null
				&& ContainsCategory(ExcludePartCategories)) return false;

			return true;

			// Local function over the captured hitPart; it stops at the first of the part's
			// categories found in the set.
			bool ContainsCategory(HashSet<ID<PartCategory>> categories)
			{
				foreach (var category in hitPart.Rules.TypeCategories)
				{
					if (categories.Contains(category))
					{
						return true;
					}
				}

				return false;
			}
		}

		public bool ValidateHitShield(ArcShield? hitShield, Ship? sourceShip, int? sourcePlayerIndex, Ship? targetShip,
			HealthType? healthType = null)
		{
			// A shield whose ship is missing or has no Sim is rejected before the Shields flag is
			// read.
			var hitShip = hitShield?.Ship;
			if (hitShip?.Sim == null) return false;

			if (!Shields) return false;

			if (!IgnoreInvulnerability && hitShip.IsInvulnerable)
			{
				if (sourceShip == null
					|| targetShip != hitShip
					|| !sourceShip.IsEnemiesWith(hitShip))
					// Allow targeted shields to be damaged by enemies if invulnerability is enabled (for the laser task)
					return false;
			}

			if (sourceShip != null &&
				!ValidateAllegiance(hitShip, sourceShip, sourcePlayerIndex ?? sourceShip.Metadata.PlayerIndex, targetShip, healthType))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// The allegiance check is mirrored: the effect's source ship plays the hit ship, the
		/// bullet's owner plays the source and the bullet's target is the target. Targeted flags
		/// therefore apply when the effect's source ship is the ship the bullet aims at.
		/// </summary>
		public bool ValidateHitBullet(
			BulletTargetable? hitBullet,
			Ship? sourceShip
		)
		{
			if (hitBullet?.Sim == null) return false;
			if (!Bullets) return false;

			if (OnlyBulletCategories != null && !hitBullet.MatchesCategories(OnlyBulletCategories))
				return false;
			if (ExcludeBulletCategories != null && hitBullet.MatchesCategories(ExcludeBulletCategories))
				return false;

			// Skipped when the bullet has no owner, its owner is not in the bullet's Sim, or no
			// source ship is given; the bullet then passes on kind and category alone.
			if (hitBullet.Bullet.SourceShip?.ExistsInSim(hitBullet.Sim) == true && sourceShip != null)
			{
				if (!ValidateAllegiance(
						sourceShip,
						hitBullet.Bullet.SourceShip,
						hitBullet.Bullet.SourceShip.Metadata.PlayerIndex,
						hitBullet.Bullet.TargetShip
					)
				) return false;
			}

			return true;
		}

		/// <summary>
		/// Crew whose home ship is in the crew's Sim are judged as that ship. Other crew are judged
		/// by their own player index against the source ship's, and that path ignores
		/// sourcePlayerIndex. Neither path passes a HealthType.
		/// </summary>
		public bool ValidateHitCrew(SpaceCrew? hitCrew, Ship? sourceShip, int? sourcePlayerIndex, Ship? targetShip)
		{
			if (hitCrew?.Sim == null) return false;

			if (!Crew) return false;

			if (hitCrew.Soul.HomeShip?.ExistsInSim(hitCrew.Sim) == true)
			{
				if (sourceShip != null &&
					!ValidateAllegiance(hitCrew.Soul.HomeShip, sourceShip, sourcePlayerIndex ?? sourceShip.Metadata.PlayerIndex,
						targetShip))
				{
					return false;
				}
			}
			else
			{
				if (sourceShip != null &&
					!ValidateAllegiance(hitCrew.Sim, hitCrew.Soul.PlayerIndex, sourceShip))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Nuggets get no allegiance or invulnerability test: a nugget in a Sim passes exactly when
		/// Nuggets is set.
		/// </summary>
		public bool ValidateHitNugget(Resources.Nugget? hitNugget)
		{
			if (hitNugget?.Sim == null) return false;

			return Nuggets;
		}

		/// <summary>
		/// Only the first non-null of HitShield, HitPart, HitBullet and HitCrew is checked, in that
		/// order, and the null player index makes each check use the source ship's own. A HitShip
		/// on the params overrides the part's ship for the ship test.
		/// </summary>
		public bool ValidateMediaEffect(MediaEffectParams effectParams)
		{
			if (effectParams.HitShield != null)
				return ValidateHitShield(effectParams.HitShield, effectParams.SourceShip, null, effectParams.TargetShip);
			else if (effectParams.HitPart != null)
			{
				var hitShip = effectParams.HitShip ?? effectParams.HitPart.Ship;
				return ValidateHitShip(hitShip, effectParams.SourceShip, null, effectParams.TargetShip,
						       effectParams.HitPart.Rules.HealthType)
				       && ValidateHitPart(effectParams.HitPart);
			}
			else if (effectParams.HitBullet != null)
				return ValidateHitBullet(effectParams.HitBullet, effectParams.SourceShip);
			else if (effectParams.HitCrew != null)
				return ValidateHitCrew(effectParams.HitCrew, effectParams.SourceShip, null, effectParams.TargetShip);

			// If no hit target is specified, go with it
			return true;
		}

		/// <summary>
		/// Classifies the hit ship against the source, and the first match wins: same ship, junk,
		/// enemy of sourcePlayerIndex, ally, otherwise neutral. Each class reads its Targeted flag
		/// when the hit ship is the target, then its general flag, then CanBeDamagedBy. Example:
		/// for a ship that hits itself while targeting itself, with TargetedSelf and Self null and
		/// TargetedFriendlies true, the result is true without calling CanBeDamagedBy.
		/// </summary>
		bool ValidateAllegiance(Ship hitShip, Ship sourceShip, int sourcePlayerIndex, Ship? targetShip,
			HealthType? healthType = null)
		{
			if (hitShip == sourceShip)
			{
				if (hitShip == targetShip)
				{
					// Self hits fall back to the friendly flags before the damage rule, so
					// Friendlies = false blocks self hits while Self is null; only this class uses
					// the Ship overload of CanBeDamagedBy.
					return TargetedSelf ??
					       Self ??
					       TargetedFriendlies ??
					       Friendlies ??
					       hitShip.CanBeDamagedBy(sourceShip, targetShip, healthType);
				}
				// else
				return Self ??
				       Friendlies ??
				       hitShip.CanBeDamagedBy(sourceShip, targetShip, healthType);
			}
			else if (hitShip.IsJunk)
			{
				if (hitShip == targetShip)
				{
					return TargetedJunk ??
					       Junk ??
					       hitShip.CanBeDamagedBy(sourcePlayerIndex, targetShip, healthType);
				}
				// else
				return Junk ??
				       hitShip.CanBeDamagedBy(sourcePlayerIndex, targetShip, healthType);
			}
			else if (hitShip.IsEnemiesWith(sourcePlayerIndex))
			{
				if (hitShip == targetShip)
				{
					return TargetedEnemies ??
					       Enemies ??
					       hitShip.CanBeDamagedBy(sourcePlayerIndex, targetShip, healthType);
				}
				// else
				return Enemies ??
				       hitShip.CanBeDamagedBy(sourcePlayerIndex, targetShip, healthType);
			}
			else if (hitShip.IsAlliesWith(sourcePlayerIndex))
			{
				if (hitShip == targetShip)
				{
					return TargetedFriendlies ??
					       Friendlies ??
					       hitShip.CanBeDamagedBy(sourcePlayerIndex, targetShip, healthType);
				}
				// else
				return Friendlies ??
				       hitShip.CanBeDamagedBy(sourcePlayerIndex, targetShip, healthType);
			}
			else
			{
				if (hitShip == targetShip)
				{
					return TargetedNeutrals ??
					       Neutrals ??
					       hitShip.CanBeDamagedBy(sourcePlayerIndex, targetShip, healthType);
				}
				// else
				return Neutrals ??
				       hitShip.CanBeDamagedBy(sourcePlayerIndex, targetShip, healthType);
			}
		}

		/// <summary>
		/// Player-index counterpart used for crew with no home ship in the Sim. It has no targeted
		/// or neutral class: a hit index of -3 reads Junk, and any index that is neither the
		/// source's, -3, nor an enemy under Mode.AreEnemies is treated as friendly.
		/// </summary>
		bool ValidateAllegiance(SimRoot sim, int hitPlayerIndex, Ship sourceShip, HealthType? healthType = null)
		{
			if (hitPlayerIndex == sourceShip.Metadata.PlayerIndex)
			{
				return Self ??
				       Friendlies ??
				       sim.Mode.CanDamage(sourceShip.Metadata.PlayerIndex, hitPlayerIndex, healthType, false, false);
			}
			// else
			if (hitPlayerIndex == -3)
			{
				return Junk ??
				       sim.Mode.CanDamage(sourceShip.Metadata.PlayerIndex, hitPlayerIndex, healthType, false, false);
			}
			// else
			if (sim.Mode.AreEnemies(hitPlayerIndex, sourceShip.Metadata.PlayerIndex))
			{
				return Enemies ??
				       sim.Mode.CanDamage(sourceShip.Metadata.PlayerIndex, hitPlayerIndex, healthType, false, false);
			}
			// else
			return Friendlies ??
			       sim.Mode.CanDamage(sourceShip.Metadata.PlayerIndex, hitPlayerIndex, healthType, false, false);
		}
	}
}
