/*
 * Base class for plain part components with the same derived IsOperational rule. The component
 * must be attached to an active part, the optional toggle must read as on after inversion, and
 * when DisableWhenDeconstructing is set no deconstruction may be queued. OnAddedToPart subscribes
 * to toggle and part activation events, runs OnAddedToPart2, and then computes the first state.
 * OnRemovedFromPart unsubscribes, forces the flag false, and then runs OnRemovedFromPart2. The
 * transition hooks fire only on a real change.
 */
using Halfling.Gui.Quick;
using Halfling.Serialization;
using System;
using System.Linq;
using static Garvetix.Ships.Construction.ConstructionManager;

namespace Garvetix.Ships.Parts
{
    using Logic;

    [ReflectiveSerialization(Explicit = true)]
    internal abstract class OperationalPartComponent : PartComponent, IDeconstructionNotify
    {
        /// <summary>
        /// Null when Rules.OperationalToggle has no value, and then ToggleOperational is true.
        /// </summary>
        private IPartComponentToggle _operationalToggle;

        private bool p_isOperational;

        public OperationalPartComponentRules Rules { get; }

        public bool IsOperational
        {
            get { return p_isOperational; }
            // This private setter is the only path that fires OnOperational or OnNonOperational,
            // and only when the value changes.
            private set
            {
                if (value != p_isOperational)
                {
                    p_isOperational = value;
                    if (value)
                        OnOperational();
                    else
                        OnNonOperational();
                }
            }
        }

        /// <summary>
        /// Effectively IsToggleOn XOR InvertOperationalToggle. For example, a toggle that is off
        /// with inversion set reads as operational.
        /// </summary>
        public bool ToggleOperational { get { return _operationalToggle == null || _operationalToggle.IsToggleOn != Rules.InvertOperationalToggle; } }

        protected OperationalPartComponent(OperationalPartComponentRules rules) : base(rules)
        {
            Rules = rules;
        }

        public override void DoExpandedDebugGui(QuickGui gui)
        {
            // Adds a single expandable line for the linked toggle component, labelled
            // "OperationalToggle".
            PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_operationalToggle, "OperationalToggle");
        }

        protected sealed override void OnAddedToPart(Part part)
        {
            // Locate toggle if we have one
            if (Rules.OperationalToggle.HasValue)
            {
                // The toggle is fetched by its rules ID from the part being attached, and it is
                // subscribed to straight away.
                _operationalToggle = part.GetComponent<IPartComponentToggle>(Rules.OperationalToggle.Value);
                _operationalToggle.ToggleChanged += OnOperationalToggleChanged;
            }

            // Subscribe to events
            part.Activated += OnPartActivated;
            part.Deactivated += OnPartDeactivated;

            // The subclass hook runs before IsOperational is first evaluated, so its setup is in
            // place if OnOperational fires.
            OnAddedToPart2(part);

            // Update state
            IsOperational = ShouldBeOperational(part);
        }
        protected virtual void OnAddedToPart2(Part part) { }
        /// <summary>
        /// The flag is forced false before OnRemovedFromPart2, so OnNonOperational runs while
        /// subclass state still exists.
        /// </summary>
        protected sealed override void OnRemovedFromPart(Part part)
        {
            // Unsubscribe from events
            if (_operationalToggle != null)
            {
                _operationalToggle.ToggleChanged -= OnOperationalToggleChanged;
                _operationalToggle = null;
            }
            part.Activated -= OnPartActivated;
            part.Deactivated -= OnPartDeactivated;

            // Update state
            IsOperational = false;

            OnRemovedFromPart2(part);
        }
        protected virtual void OnRemovedFromPart2(Part part) { }


        #region Events

        private void OnOperationalToggleChanged(object sender, EventArgs e)
        {
            // Every trigger recomputes the full condition through ShouldBeOperational, using the
            // attached Part.
            IsOperational = ShouldBeOperational(Part);
        }
        private void OnPartActivated(CommonBasePart part)
        {
            IsOperational = ShouldBeOperational(Part);
        }
        private void OnPartDeactivated(CommonBasePart part)
        {
            // Deactivation switches the component off without consulting the toggle or the
            // deconstruction state.
            IsOperational = false;
        }
        void IDeconstructionNotify.OnDeconstructing()
        {
            if (Rules.DisableWhenDeconstructing)
                IsOperational = false;
        }
        void IDeconstructionNotify.OnNotDeconstructing()
        {
            // This recomputes rather than restoring the old value, so any other failing condition
            // still keeps the component off.
            if (Rules.DisableWhenDeconstructing)
                IsOperational = ShouldBeOperational(Part);
        }

        #endregion

        private bool ShouldBeOperational(Part part)
        {
            return
                part != null
                && part.IsActive
                && ToggleOperational
                && (!Rules.DisableWhenDeconstructing || part.Ship?.OptionalConstructionManager?.IsDeconstructionQueued(part, false) != true);
        }

        /// <summary>
        /// Called when IsOperational transitions from being false to being true. This will only be called after OnAddedToPart. If the part is removed while being "operational", OnNonOperational will be called before OnRemovedFromPart.
        /// </summary>
        protected virtual void OnOperational() { }
        /// <summary>
        /// Called when IsOperational transitions from being true to being false.
        /// </summary>
        protected virtual void OnNonOperational() { }
    }
}
