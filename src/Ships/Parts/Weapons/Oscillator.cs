/*
 * Swings a part's rotation back and forth by a wave set by the rules' angle and interval. It runs
 * on per-frame updates with the clock when interpolating, or on fixed updates with logical time
 * otherwise. The start time shifts on each operational change, so unless a reset is asked for, the
 * wave resumes where it paused.
 */
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

class Oscillator(OscillatorRules rules) : OperationalChainablePartComponent(rules)
{
	private Time _startTime;
	public new OscillatorRules Rules { get; } = rules;

	protected sealed override void OnOperational()
	{
		if (this.Rules.Interpolate)
		{
			this.Ship.Parts.RegisterUpdateCallback(6, this.OnUpdate);
		}
		else
		{
			this.Ship.Parts.RegisterFixedUpdateCallback(-20, this.OnFixedUpdate);
		}

		if (this.Rules.ResetWhenOperational)
		{
			// The start is now, so the wave restarts from phase zero.
			_startTime = GetTime();
			InvalidateRotation();
		}
		else
		{
			// For example, stopping at 15s after running 5s leaves _startTime at -5, and
			// restarting at 30s makes it 25, so the elapsed time resumes at 5.
			_startTime += GetTime();
		}
	}

	protected sealed override void OnNonOperational()
	{
		if (this.Rules.Interpolate)
		{
			this.Ship.Parts.UnregisterUpdateCallback(6, this.OnUpdate);
		}
		else
		{
			this.Ship.Parts.UnregisterFixedUpdateCallback(-20, this.OnFixedUpdate);
		}

		if (this.Rules.ResetWhenNonOperational)
		{
			_startTime = Halfling.Timing.Time.Zero;
			InvalidateRotation();
		}
		else
		{
			_startTime -= GetTime();
		}
	}

	private void OnFixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		InvalidateRotation();
	}

	private void OnUpdate(SceneRoot root)
	{
		InvalidateRotation();
	}

	protected override Direction GetRulesRotation()
	{
		var dir = base.GetRulesRotation();
		// While stopped, the elapsed time is -_startTime, which holds the frozen phase.
		var time = IsOperational ? GetTime() : Time.Zero;
		return dir - Halfling.Mathx.MirrorWave((time - _startTime).Seconds, this.Rules.Interval.Seconds) * this.Rules.Angle;
	}

	private Time GetTime()
	{
		// The clock must match the chosen callback, or the pause arithmetic mixes two time bases.
		if (!this.Rules.Interpolate)
		{
			return this.Sim.LogicalTime;
		}
		return this.Sim.Clock.Time;
	}
}
