/*
 * Counts time upward from a start value to a ceiling while the component is operational, and
 * exposes the elapsed time as a number source. Becoming operational registers a fixed-update
 * callback, which on each tick adds the update interval scaled by the rules' multiplier. Becoming
 * non-operational unregisters that callback. An optional reset trigger, and optional resets on
 * entering or leaving the operational state, set the count back to the start value. ElapsedTime is
 * serialized, and its change event also serves as the value-changed event.
 */
using System;
using Garvetix.Data;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Stopwatch")]
[ReflectivePortableHashing(Explicit = true)]
class PartStopwatchRules : OperationalPartComponentRules
{
	[Serialize]
	public float Max;

	[Serialize(Optional = true)]
	public float StartValue;

	[Serialize(Optional = true)]
	public bool ResetOnOperational;

	[Serialize(Optional = true)]
	public bool ResetOnNotOperational;

	[Serialize(Optional = true)]
	public ID<PartComponentRules>? ResetTrigger;

	[Serialize(Optional = true)]
	public float TimeScaleMultiplier = 1;

	public override PartComponent CreateComponent() => new PartStopwatch(this);
}

class PartStopwatch : OperationalPartComponent, IPartComponentValue
{
	public PartStopwatchRules Rules { get; }
	private IPartComponentTrigger? _resetTrigger;

	/// <inheritdoc/>
	public PartStopwatch(PartStopwatchRules rules) : base(rules)
	{
		Rules = rules;
		ElapsedTime = (Time) Rules.StartValue;
	}

	/// <inheritdoc/>
	protected override void OnAddedToPart2(Part part)
	{
		if (Rules.ResetTrigger is { } trigger)
		{
			_resetTrigger = part.GetComponent<IPartComponentTrigger>(trigger);
			if (_resetTrigger != null)
			{
				_resetTrigger.Triggered += ResetTriggered;
			}
		}
	}

	/// <inheritdoc/>
	protected override void OnRemovedFromPart2(Part part)
	{
		if (_resetTrigger is { } trigger)
		{
			trigger.Triggered -= ResetTriggered;
			_resetTrigger = null;
		}
	}

	private void TimeHasElapsed(FixedUpdater fixedUpdater, SceneRoot root)
	{
		// Each tick adds the interval times the multiplier, then caps the total at Max. With a
		// 0.02 s interval and a multiplier of 0.5, each tick adds 0.01. With Max 10, a reading of
		// 9.995 becomes 10 and stays there.
		ElapsedTime += (Time)((float)fixedUpdater.Interval * Rules.TimeScaleMultiplier);
		ElapsedTime = (Time)Mathx.Min((float)ElapsedTime, Rules.Max);
	}

	private void ResetTriggered(object? sender, EventArgs eventArgs)
	{
		Reset();
	}

	private void Reset()
	{
		ElapsedTime = (Time)Rules.StartValue;
	}

	event EventHandler<EventArgs>? IPartComponentValue.ValueChanged
	{
		add => ElapsedTimeChanged += value;
		remove => ElapsedTimeChanged -= value;
	}

	/// <inheritdoc/>
	public override bool HasSaveState => true;

	/// <inheritdoc/>
	protected sealed override void OnOperational()
	{
		// Unregistering uses the same order value and method, so the two calls must stay in step.
		Ship!.Parts.RegisterFixedUpdateCallback(-23, TimeHasElapsed);

		// No reset happens while a serialization operation is in progress, so operational changes
		// made during such an operation keep the elapsed time.
		if (Rules.ResetOnOperational && (SerialState.CurrentOperation == null))
		{
			Reset();
		}
	}

	/// <inheritdoc/>
	protected sealed override void OnNonOperational()
	{
		Ship!.Parts.UnregisterFixedUpdateCallback(-23, TimeHasElapsed);

		if (Rules.ResetOnNotOperational
			&& (SerialState.CurrentOperation == null))
		{
			Reset();
		}
	}

	float IPartComponentValue.Value => (float) ElapsedTime;

	public event EventHandler<EventArgs>? ElapsedTimeChanged;

	private Time p_elapsedTime;

	[Serialize(Optional = true)]
	public Time ElapsedTime
	{
		get => p_elapsedTime;
		private set
		{
			if (p_elapsedTime != value)
			{
				p_elapsedTime = value;
				ElapsedTimeChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}
