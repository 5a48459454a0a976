/*
 * Delays each event of a source trigger on the same part by a buffable time, keeping one countdown
 * per event so that overlapping events each fire later. The countdowns live in a saved list. A
 * fixed update callback is registered when the list gains its first entry and removed when it
 * empties. Attaching or detaching a part re-registers or drops the callback when saved countdowns
 * are pending. A countdown that ends while the component is not operational is discarded without
 * firing.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts.Logic
{
    [ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
    [SerialDerivedType(TypeName = "DelayTrigger")]
    class PartDelayTriggerRules : OperationalPartComponentRules
    {
        [Serialize, PortableHash]
        public ID<PartComponentRules> Trigger = default;
        [Serialize, PortableHash]
        public BuffableTime Delay = default;
        public override PartComponent CreateComponent()
        {
            return new PartDelayTrigger(this);
        }
    }
    class PartDelayTrigger : OperationalPartComponent, IPartComponentTrigger
    {
        public event EventHandler<EventArgs> Triggered;

        public PartDelayTriggerRules Rules { get; }

        /// <summary>
        /// Remaining time of each pending countdown, saved with the component's state.
        /// </summary>
        [Serialize(Optional = true, ReadContentOnly = true)]
        private List<Time> _delays = new List<Time>();

        private IPartComponentTrigger _trigger = null;
        private readonly Halfling.Scene2D.SceneComponent.FixedUpdateCallback _onCountdown;

        public override bool HasSaveState => true;

        public PartDelayTrigger(PartDelayTriggerRules rules) 
            : base(rules)
        {
            Rules = rules;
            // One delegate instance is reused for every register and unregister call.
            _onCountdown = OnCountdown;
        }

        protected sealed override void OnAddedToPart2(Part part)
        {
            _trigger = part.GetComponent<IPartComponentTrigger>(Rules.Trigger);
            _trigger.Triggered += OnTriggered;
        }

        protected sealed override void OnRemovedFromPart2(Part part)
        {
            _trigger.Triggered -= OnTriggered;
            _trigger = null;
        }

        protected sealed override void OnPartAttached()
        {
            if(_delays.Count > 0)
            {
                Ship.Parts.RegisterFixedUpdateCallback(-23, _onCountdown);
            }
        }

        protected sealed override void OnPartDetaching()
        {
            if (_delays.Count > 0)
            {
                Ship.Parts.UnregisterFixedUpdateCallback(-23, _onCountdown);
            }
        }

        private void OnTriggered(object sender, EventArgs e)
        {
            // Events arriving while the component is not on a part are ignored rather than queued.
            if (Part is null) return;

            Time delay = Rules.Delay.GetValue(Part);
            // A zero or negative delay skips the queue and fires at once, but still only when
            // operational.
            if(delay > Time.Zero)
            {
                _delays.Add(delay);
                if(_delays.Count == 1)
                {
                    Ship.Parts.RegisterFixedUpdateCallback(-23, _onCountdown);
                }
            }
            else
            {
                if(IsOperational)
                {
                    Triggered?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private void OnCountdown(FixedUpdater fixedUpdater, Halfling.Scene2D.SceneRoot root)
        {
            // The index advances only when an entry stays, because RemoveAt shifts later entries
            // down. Example: with entries 0.05 and 0.3 and a 0.1 interval, the first expires and
            // fires, and the second becomes 0.2 at index 0.
            for(int i = 0; i < _delays.Count;)
            {
                Time currentDelay = _delays[i];
                currentDelay -= fixedUpdater.Interval;
                
                if(currentDelay <= Time.Zero)
                {
                    _delays.RemoveAt(i);
                    if (IsOperational)
                    {
                        Triggered?.Invoke(this, EventArgs.Empty);
                    }
                }
                else
                {
                    _delays[i] = currentDelay;
                    ++i;
                }
            }

            if(_delays.Count == 0)
            {
                Ship.Parts.UnregisterFixedUpdateCallback(-23, _onCountdown);
            }
        }
    }
}
