using Garvetix.Game.Multiplayer;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling.Collections;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Logic;
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Timer")]
[ReflectivePortableHashing(Explicit = true)]
class PartTimerRules : OperationalPartComponentRules
{
	/// <summary>
	/// The number of seconds that it takes for this timer to trigger.
	/// </summary>
	[Serialize]
	[PortableHash]
	public BuffableTime Duration;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool AutoStart;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool Repeats;

	[Serialize(Optional = true)]
	[PortableHash]
	public ID<PartComponentRules>? StartTrigger;

	[Serialize(Optional = true)]
	[PortableHash]
	public ID<PartComponentRules>? StopTrigger;

	[Serialize(Optional = true)]
	[PortableHash]
	public ID<PartComponentRules>? ResetTrigger;

	/// <summary>
	/// If the reset trigger is fired, then this timer is reset to <see cref="Duration" />. But you can override <see cref="Duration"/> when it's being reset by using this.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat? DurationAfterResetTrigger;

	/// <summary>
	/// If true, then <see cref="Triggered"/> is called as soon as the timer is externally started (via <see cref="StartTrigger"/> or
	/// <see cref="AutoStart"/>).
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public bool TriggerWhenStarted;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool StartExpired;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool InvertToggle;

	public override PartComponent CreateComponent()
	{
		return new PartTimer(this);
	}
}

class PartTimer : OperationalPartComponent, IPartComponentTrigger, IPartComponentToggle, IPartComponentValue
{
	/// <summary>
	/// One manager per ship, held weakly so it does not keep a removed ship alive.
	/// </summary>
	static readonly ConditionalWeakTable<Ship, PartTimerManager> s_managers = new ConditionalWeakTable<Ship, PartTimerManager>();

	class PartTimerManager : ShipComponent, IComparer<PartTimer>
	{
		readonly MinQueue<PartTimer> _timerQueue;

		public PartTimerManager(Ship ship)
		{
			_timerQueue = new MinQueue<PartTimer>(this);
			// Fixed update bucket for the manager; the value is kept as set.
			FixedUpdateBucket = -23;
		}

		/// <summary>
		/// The caller is responsible for ensuring that nothing changes <paramref name="timer"/>.<see cref="_triggerTime"/> while it's enqueued, or if it does, then it needs to call <see cref="RemoveQueuedTimer"/> and then pass it to this to enqueue it again afterwards.
		/// </summary>
		public void EnqueueTimer(PartTimer timer)
		{
			_timerQueue.Enqueue(timer);

			// Fixed updating is switched on only once the queue has work, and off again below once
			// it is empty, so idle ships do no timer polling.
			if (!FixedUpdatingEnabled)
				// Using Sim.EnqueueDeterministic here creates different order of operations than if this is invoked directly and can create OOS issues
				Sim.EnqueueDeterministic(timer.Ship.UniqueID, this, static self => self.FixedUpdatingEnabled = true);
		}

		public void RemoveQueuedTimer(PartTimer timer)
		{
			_timerQueue.Remove(timer);
		}

		int IComparer<PartTimer>.Compare(PartTimer x, PartTimer y)
		{
			// Compares absolute trigger times; only valid for timers that are enqueued, whose
			// _triggerTime is absolute.
			return x._triggerTime.CompareTo(y._triggerTime);
		}

		protected sealed override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			var now = Sim.LogicalTime;

			// Timers are ordered by trigger time, so draining stops at the first timer not yet
			// due; a repeating timer that is still due after re-enqueueing fires again in the same
			// update.
			while (_timerQueue.TryPeek(out var timer) && now >= timer._triggerTime)
				_timerQueue.Dequeue().OnTimerTriggered(this);

			if (_timerQueue.Count == 0)
				// Using Sim.EnqueueDeterministic here creates different order of operations than if this is invoked directly and can create OOS issues
				Sim.EnqueueDeterministic(Ship.UniqueID, this, static self => self.FixedUpdatingEnabled = false);
		}
	}

	IPartComponentTrigger _startTrigger, _stopTrigger, _resetTrigger;

	/// <summary>
	/// _triggerTime holds an absolute sim time only while the timer is operational and running;
	/// otherwise it holds the time remaining. NegativeInfinity means the timer has never been
	/// started or set.
	/// </summary>
	Time _triggerTime = Time.NegativeInfinity; // knowing Infinity or -Infinity is better (more explicit) than using nullable -> BS code & extra usage constraints
	EventHandler<EventArgs> e_toggleChanged;
	bool p_isRunning;

	event EventHandler<EventArgs> IPartComponentToggle.ToggleChanged
	{
		add { e_toggleChanged += value; }
		remove { e_toggleChanged -= value; }
	}

	event EventHandler<EventArgs> IPartComponentValue.ValueChanged
	{
		// Only the toggle interface raises change notifications; the value interface refuses
		// subscribers outright.
		add { throw new NotSupportedException("Cannot register/unregister for the PartTimer.ValueChanged event."); }
		remove { throw new NotSupportedException("Cannot register/unregister for the PartTimer.ValueChanged event."); }
	}

	public PartTimerRules Rules { get; }

	/// <summary>
	/// Invoked when the timer expires.
	/// It will be invoked again, if <see cref="PartTimerRules.Repeats"/> is true.
	/// </summary>
	public event EventHandler<EventArgs> Triggered;

	[Serialize(Optional = true)]
	public bool IsRunning
	{
		get { return p_isRunning;}
		private set
		{
			if (value != p_isRunning)
			{
				p_isRunning = value;
				// A non-operational timer keeps its remaining time and is not queued;
				// OnOperational converts and enqueues it later.
				if (IsOperational)
				{
					var manager = GetManager();
					if (p_isRunning)
					{
						// Switching between relative and absolute form: e.g. 3s remaining at
						// logical time 100 becomes a trigger time of 103, and stopping at 101
						// turns it back into 2.
						_triggerTime += Sim.LogicalTime;
						manager.EnqueueTimer(this);
					}
					else
					{
						manager.RemoveQueuedTimer(this);
						_triggerTime -= Sim.LogicalTime;
					}
				}
			}
		}
	}

	public Time TimeRemaining
	{
		get
		{
			// A timer that was never started reports infinite time left, so it reads as off and
			// its value is infinite.
			if (_triggerTime == Time.NegativeInfinity)
				return Time.PositiveInfinity;
			return (IsOperational && IsRunning) ? _triggerTime - Sim.LogicalTime : _triggerTime;
		}
	}

	/// <summary>
	/// On means expired (no time left), flipped when InvertToggle is set.
	/// </summary>
	bool IPartComponentToggle.IsToggleOn => (TimeRemaining <= Time.Zero) != Rules.InvertToggle;
	/// <summary>
	/// Also counts as on while the timer is running, since it is expected to expire.
	/// </summary>
	bool IPartComponentToggle.IsToggleOnAnticipated => ((IsOperational && IsRunning || TimeRemaining <= Time.Zero) != Rules.InvertToggle);

	float IPartComponentValue.Value => TimeRemaining / Rules.Duration.GetValue(Part);

	public override bool HasSaveState => true;

	public PartTimer(PartTimerRules rules)
		: base(rules)
	{
		Rules = rules;
	}

	public override void WriteTo(GenericSerialWriter writer)
	{
		base.WriteTo(writer);
		// Saves remaining time rather than absolute time so a load at a different logical time
		// resumes with the same time left.
		var timeRemaining = (IsOperational && IsRunning) ? _triggerTime - Sim.LogicalTime : _triggerTime;
		writer.WriteToPath("RemainingTime", timeRemaining);
	}

	public override void ReadFrom(GenericSerialReader reader)
	{
		base.ReadFrom(reader);

		// Toggle state is sampled before and after the load so listeners hear only of a real
		// change.
		var wasToggleOn = ((IPartComponentToggle)this).IsToggleOn;

		var timeRemaining = reader.ReadOptionalFromPath("RemainingTime", Time.NegativeInfinity);

		// Because startups can happen at different times in MP games especially, we set the _triggerTime to the current time + time remaining to ensure that a player that
		// loads later doesn't end up with behind OOS values
		_triggerTime = (IsOperational && IsRunning) ? Sim.LogicalTime + timeRemaining : timeRemaining;

		var isToggleOn = ((IPartComponentToggle)this).IsToggleOn;
		if (wasToggleOn != isToggleOn)
			e_toggleChanged?.Invoke(this, EventArgs.Empty);
	}

	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		_triggerTime.GetIntegrityHash(iHash);
		IsRunning.GetIntegrityHash(iHash);
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);

		gui.Label($"<white>Is Running:</white> {IsRunning}");
		gui.Label($"<white>Time Remaining:</white> {TimeRemaining}");
		if (gui.Button("Start/Restart"))
			OnStartTriggered(null, null);
		if (gui.Button("Stop"))
			OnStopTriggered(null, null);
	}

	protected sealed override void OnAddedToPart2(Part part)
	{
		if (Rules.StartTrigger.HasValue)
		{
			_startTrigger = part.GetComponent<IPartComponentTrigger>(Rules.StartTrigger.Value);
			_startTrigger.Triggered += OnStartTriggered;
		}
		if (Rules.StopTrigger.HasValue)
		{
			_stopTrigger = part.GetComponent<IPartComponentTrigger>(Rules.StopTrigger.Value);
			_stopTrigger.Triggered += OnStopTriggered;
		}
		if (Rules.ResetTrigger.HasValue)
		{
			_resetTrigger = part.GetComponent<IPartComponentTrigger>(Rules.ResetTrigger.Value);
			_resetTrigger.Triggered += OnResetTriggered;
		}
	}

	protected sealed override void OnRemovedFromPart2(Part part)
	{
		if (_startTrigger != null)
		{
			_startTrigger.Triggered -= OnStartTriggered;
			_startTrigger = null;
		}
		if (_stopTrigger != null)
		{
			_stopTrigger.Triggered -= OnStopTriggered;
			_stopTrigger = null;
		}
		if (_resetTrigger != null)
		{
			_resetTrigger.Triggered -= OnResetTriggered;
			_resetTrigger = null;
		}
	}

	protected sealed override void OnOperational()
	{
		var wasToggleOn = ((IPartComponentToggle)this).IsToggleOn;

		// IsRunning may have been set by deserialization while non-operational, so _triggerTime is
		// still relative here.
		if (IsRunning)
		{
			_triggerTime += Sim.LogicalTime;
			GetManager().EnqueueTimer(this);
		}
		else if (_triggerTime == Time.NegativeInfinity)
		{
			// Zero remaining time makes the timer read as expired before it ever runs; with
			// AutoStart, resetIfZero is false so the start does not overwrite this zero.
			if (Rules.StartExpired)
				_triggerTime = 0;
			if (Rules.AutoStart)
				StartTimer(resetIfZero: false);
		}

		var isToggleOn = ((IPartComponentToggle)this).IsToggleOn;
		if (wasToggleOn != isToggleOn)
			e_toggleChanged?.Invoke(this, EventArgs.Empty);
	}

	protected sealed override void OnNonOperational()
	{
		// Mirror of OnOperational: dequeue, then store remaining time.
		if (IsRunning)
		{
			GetManager().RemoveQueuedTimer(this);
			_triggerTime -= Sim.LogicalTime;
		}
	}

	void StartTimer(bool resetIfZero)
	{
		if (!IsRunning)
		{
			// A start trigger restarts an expired timer from Duration; an unset timer is always
			// given Duration.
			if ((resetIfZero && _triggerTime <= Time.Zero) || _triggerTime == Time.NegativeInfinity)
			{
				_triggerTime = Rules.Duration.GetValue(Part);
				// Setting a finite duration makes the timer read as off, so listeners are told.
				if (_triggerTime != Time.NegativeInfinity)
					e_toggleChanged?.Invoke(this, EventArgs.Empty);
			}
			// Must follow setting _triggerTime, because the setter adds the current time to it and
			// enqueues.
			IsRunning = true;
			if (Rules.TriggerWhenStarted)
				Triggered?.Invoke(this, EventArgs.Empty);
		}
	}

	void OnTimerTriggered(PartTimerManager manager)
	{
		// Listeners run before the state update, so during this event IsRunning is still true.
		Triggered?.Invoke(this, EventArgs.Empty);

		if (IsOperational && IsRunning)
		{
			if (Rules.Repeats)
			{
				// Adding to the old trigger time rather than to now keeps repeats on a fixed
				// period without drift from late updates.
				_triggerTime += Rules.Duration.GetValue(Part);
				manager.EnqueueTimer(this);
			}
			else
			{
				// Sets the field directly because the setter would try to dequeue a timer that was
				// already dequeued.
				p_isRunning = false;
				_triggerTime -= Sim.LogicalTime;

				e_toggleChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	void OnStartTriggered(object sender, EventArgs e) => StartTimer(resetIfZero: true);
	void OnStopTriggered(object sender, EventArgs e) => IsRunning = false;
	void OnResetTriggered(object sender, EventArgs e)
	{
		var wasToggleOn = ((IPartComponentToggle)this).IsToggleOn;

		// The reset value is relative; if running it is made absolute and the timer requeued,
		// keeping the queue ordering valid.
		if (IsOperational && IsRunning)
			GetManager().RemoveQueuedTimer(this);
		_triggerTime = Rules.DurationAfterResetTrigger?.GetValue(Part) ?? Rules.Duration.GetValue(Part);
		if (IsOperational && IsRunning)
		{
			_triggerTime += Sim.LogicalTime;
			GetManager().EnqueueTimer(this);
		}

		// Listeners are told only if the toggle state actually changed.
		var isToggleOn = ((IPartComponentToggle)this).IsToggleOn;
		if (wasToggleOn != isToggleOn)
			e_toggleChanged?.Invoke(this, EventArgs.Empty);
	}

	PartTimerManager GetManager()
	{
		if (!s_managers.TryGetValue(Ship, out var manager))
		{
			manager = new PartTimerManager(Ship);
			// The component is added to the ship through the deterministic queue; the map entry is
			// made at once so repeated calls reuse this manager.
			Sim.EnqueueDeterministic(Ship.UniqueID, () => Ship.Components.Add(manager));
			s_managers.Add(Ship, manager);
		}
		return manager;
	}
}
