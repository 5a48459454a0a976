/*
 * Moves a part's location toward a destination on fixed-update ticks, at a speed blended between
 * buffable start and end speeds. It reports progress through Value and fires Triggered once the
 * destination is reached. It gives an arrival estimate through Time, which stays cached until a
 * buff on the part changes. When interpolating, the drawn location is blended between the last two
 * tick positions.
 */
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

partial class RailgunProjectile(RailgunProjectileRules rules) : OperationalChainablePartComponent(rules),
	IPartComponentTrigger, IPartComponentValue, IPartComponentTime
{
	public new RailgunProjectileRules Rules { get; } = rules;
	private Vector2 _curLoc;
	private Vector2 _prevLoc;
	private Vector2 _destLoc;
	private float _totalDist;
	private Time? _cachedTime;

	protected sealed override void OnAddedToPart3(Part part)
	{
		// Both speeds are buffable, so any buff change makes the cached arrival time invalid.
		part.BuffAdded += OnBuffsUpdated;
		part.BuffUpdated += OnBuffsUpdated;
		part.BuffRemoved += OnBuffsUpdated;
	}

	protected sealed override void OnRemovedFromPart3(Part part)
	{
		part.BuffAdded -= OnBuffsUpdated;
		part.BuffUpdated -= OnBuffsUpdated;
		part.BuffRemoved -= OnBuffsUpdated;
	}

	protected sealed override void OnNonOperational()
	{
		this.Ship.Parts.UnregisterFixedUpdateCallback(-21, OnUpdateProjectile);

		if (this.Rules.Interpolate)
		{
			this.Ship.Parts.UnregisterUpdateCallback(5, OnInterpolate);
		}

		InvalidateLocation();
	}

	private void OnUpdateProjectile(FixedUpdater fixedUpdater, SceneRoot root)
	{
		// Kept so the drawn location can be blended between this tick and the next.
		_prevLoc = _curLoc;
		var remainingDist = _curLoc.DistanceTo(_destLoc);
		if (remainingDist <= 0.0f)
		{
			this.Triggered?.Invoke(this, EventArgs.Empty);
			return;
		}
		// Progress runs from 0 at the start to 1 at the destination, so with a total of 100 and 25
		// left, curT is 0.75.
		var curT = Mathx.InverseLerp(_totalDist, 0.0f, remainingDist);
		var speedStart = this.Rules.SpeedStart.GetValue(this.Part);
		var speedEnd = this.Rules.SpeedEnd.GetValue(this.Part);
		var speed = Mathx.Lerp(speedStart, speedEnd, curT);
		_curLoc = _curLoc.TranslateToward(_destLoc, speed * fixedUpdater.Interval.Seconds);

		this.Value = curT;

		InvalidateLocation();
	}

	private void OnInterpolate(SceneRoot root)
	{
		InvalidateLocation();
	}

	protected override Vector2 GetRulesLocation()
	{
		if (this.IsOperational)
		{
			if (this.Rules.Interpolate)
			{
				// This is the fraction of a fixed step elapsed since the last tick, so an interval
				// of 0.02s with 0.01s accumulated gives 0.5.
				var t = (this.Sim.FixedUpdater.AccumulatedTime - this.Sim.FixedUpdater.LogicalTime) / this.Sim.FixedUpdater.Interval;
				return Vector2.Lerp(_prevLoc, _curLoc, t);
			}

			return _curLoc;
		}

		return base.GetRulesLocation();
	}

	private void OnBuffsUpdated(BuffType arg1, float arg2)
	{
		_cachedTime = null;
		// Listeners are told the estimate changed, and it is recomputed on the next read.
		this.TimeChanged?.Invoke(this, EventArgs.Empty);
	}

	public event EventHandler<EventArgs>? Triggered;

	private float p_value;

	public event EventHandler<EventArgs>? ValueChanged;

	public float Value
	{
		get => p_value;
		private set
		{
			if (!value.Equals(p_value))
			{
				p_value = value;
				ValueChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	public event EventHandler<EventArgs>? TimeChanged;

	/// <summary>The time the projectile still needs to arrive, at the mean of its start and end speeds.</summary>
	public Time Time => _cachedTime ??= (Time)(_curLoc.DistanceTo(_destLoc) / Mathx.Max((this.Rules.SpeedStart.GetValue(this.Part) + this.Rules.SpeedEnd.GetValue(this.Part)) / 2f, float.Epsilon));
}
