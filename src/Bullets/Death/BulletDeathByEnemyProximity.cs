/*
 * Kills a bullet after enemies stay near it long enough. Once StartDelay has passed since spawn,
 * every Interval it searches a circle of Range for ships and, if enabled, targetable bullets; a
 * detection raises an accumulator by AccumulateRate and a miss lowers it by DeaccumulateRate,
 * never below zero. Reaching AccumulateThreshold kills the bullet, and Factor maps progress toward
 * the threshold onto OutputFactorRange, which Die can use to scale death effects.
 */
using Garvetix.Bullets.Targeting;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Bullets.Death;

class BulletDeathByEnemyProximity : BaseBulletDeath, IBulletComponentFactor
{
	readonly BulletDeathByEnemyProximityRules _rules;

	[Serialize(Optional = true)]
	Time _intervalRemaining;

	[Serialize(Optional = true)]
	float _accumulator;

	float IBulletComponentFactor.Factor
	{
		get
		{
			// Example: threshold 4 and accumulator 2 give progress 0.5, which the default range of
			// 0 to 1 returns unchanged.
			var inverseLerp = Mathx.InverseLerp(0, _rules.AccumulateThreshold.GetValue(Bullet), _accumulator);
			return Mathx.Lerp(_rules.OutputFactorRange, inverseLerp);
		}
	}

	public BulletDeathByEnemyProximity(Bullet bullet, BulletDeathByEnemyProximityRules rules)
		: base(bullet, rules)
	{
		_rules = rules;
		_intervalRemaining = rules.Interval.GetValue(bullet);
		FixedUpdateBucket = 5;
	}

	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		_intervalRemaining.GetIntegrityHash(iHash);
	}

	protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		// During the delay the interval countdown is held too.
		if (Sim.LogicalTime - Bullet.SpawnedAt < _rules.StartDelay.GetValue(Bullet)) return;
		
		_intervalRemaining -= fixedUpdater.Interval;
		if (_intervalRemaining <= 0)
		{
			var range = _rules.Range.GetValue(Bullet);
			var searchArea = new Circle(Bullet.Physics.Location, range);

			// When ships are detected, the bullet search is skipped.
			var isDetected = (_rules.DetectsShips && DetectShips(searchArea)) ||
				(_rules.DetectsBullets && DetectBullets(searchArea));
			if (isDetected)
			{
				_accumulator += _rules.AccumulateRate.GetValue(Bullet);
			}
			else
			{
				_accumulator = (_accumulator - _rules.DeaccumulateRate.GetValue(Bullet)).Max(0);
			}

			if (_accumulator >= _rules.AccumulateThreshold.GetValue(Bullet))
			{
				Die(default);
			}


			_intervalRemaining = _rules.Interval.GetValue(Bullet);
		}
	}

	bool DetectShips(Circle searchArea)
	{
		// The junk filter is false unless the bullet's own target ship is junk, in which case null
		// is passed.
		bool? isJunk = Bullet.TargetShip is {IsJunk: true} ? null : false;
		return Sim.Ships.DetHasIntersectingWith(
			searchArea,
			false,
			isJunk,
			ship =>
			{
				if (Bullet.SourceShip == null) return false;

				if (ship.IsEnemiesWith(Bullet.SourceShip))
				{
					return true;
				}

				// A ship that is not an enemy still counts when it is the bullet's target and the
				// source ship can damage it.
				if (Bullet.TargetShip == ship &&
					ship.CanBeDamagedBy(Bullet.SourceShip, Bullet.TargetShip, null))
				{
					return true;
				}

				return false;
			});
	}

	bool DetectBullets(Circle searchArea)
	{
		using var tempList = TempList<Geo<BulletTargetable, Vector2>>.Alloc();
		Sim.Bullets.TargetableBullets.FindIntersectsWith(searchArea, tempList, uint.MaxValue);

		for (var i = 0; i < tempList.Count; i++)
		{
			var other = tempList[i].Object;
			// Bullets the source ship should not target are skipped; with no source ship this
			// check is not made.
			if (Bullet.SourceShip != null &&
				other.Bullet.ShouldBeTargetedBy(Bullet.SourceShip) == false)
				continue;

			// A null category list accepts any category.
			if (_rules.DetectsBulletCategories != null)
			{
				if (other.MatchesCategories(_rules.DetectsBulletCategories) == false)
					continue;
			}

			return true;
		}

		return false;
	}
}
