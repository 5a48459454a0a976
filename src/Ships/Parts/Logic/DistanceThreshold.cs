/*
 * Turns a distance read from another component of the same part into an on/off toggle and a
 * falloff value, both recomputed on a fixed update while the component is operational. The
 * distance source is looked up by ID when the component joins a part. Becoming operational
 * registers the check and runs it once immediately, so both outputs are current. Becoming
 * non-operational unregisters the check and forces the toggle off, but leaves Value at its last
 * result. Both outputs raise their change events only when the stored value actually changes.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Commands;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using System;

namespace Garvetix.Ships.Parts.Logic
{
    /// <summary>
    /// Settings for the check. When UseCommandDistance is set, a confirmed follow command can
    /// supply both the distance and the threshold; otherwise ThresholdDistance is compared with the
    /// source's plain distance.
    /// </summary>
    [ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
    [SerialDerivedType(TypeName = "DistanceThreshold")]
    class DistanceThresholdRules : OperationalPartComponentRules
    {
        [Serialize, PortableHash]
        public BuffableFloat ThresholdDistance = default;
        [Serialize(Optional = true), PortableHash]
        public bool UseCommandDistance = false;
        [Serialize, PortableHash]
        public ID<PartComponentRules> GetDistanceFrom = default;
        [Serialize(Optional = true), PortableHash]
        public bool InvertToggle = false;
        /// <summary>
        /// Width of the band around the threshold over which Value moves between 1 and 0; the
        /// exponent in the next field shapes that curve.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public float ValueFalloffFromThreshold = 0f;
        [Serialize(Optional = true), PortableHash]
        public float ValueFalloffFromThresholdExponent = 1f;
        [Serialize(Optional = true), PortableHash]
        public bool InvertValue = false;

        public override PartComponent CreateComponent()
        {
            return new DistanceThreshold(this);
        }
    }

    class DistanceThreshold : OperationalPartComponent, IPartComponentToggle, IPartComponentValue
    {
        public event EventHandler<EventArgs> ToggleChanged;
        public event EventHandler<EventArgs> ValueChanged;

        public DistanceThresholdRules Rules { get; }

        private IPartComponentDistance _distanceFrom = null;

        private bool p_isToggleOn = false;
        public bool IsToggleOn
        {
            get => p_isToggleOn;
            private set
            {
                if (value != p_isToggleOn)
                {
                    p_isToggleOn = value;
                    ToggleChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        bool IPartComponentToggle.IsToggleOnAnticipated 
            => IsToggleOn;

        private float p_value = 0f;
        public float Value
        {
            get => p_value;
            private set
            {
                // float.Equals treats NaN as equal to NaN, so a repeated NaN result does not raise
                // ValueChanged on every tick.
                if (!value.Equals(p_value))
                {
                    p_value = value;
                    ValueChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public DistanceThreshold(DistanceThresholdRules rules) 
            : base(rules)
        {
            Rules = rules;
        }

        public override void DoExpandedDebugGui(QuickGui gui)
        {
            base.DoExpandedDebugGui(gui);
            gui.Label($"<white>Distance:</white> {_distanceFrom.Distance:0.0#}");
        }

        protected sealed override void OnAddedToPart2(Part part)
        {
            _distanceFrom = part.GetComponent<IPartComponentDistance>(Rules.GetDistanceFrom);
        }

        protected sealed override void OnRemovedFromPart2(Part part)
        {
            _distanceFrom = null;
        }

        protected sealed override void OnOperational()
        {
            // The same order value 21 must be passed when unregistering in OnNonOperational.
            Ship.Parts.RegisterFixedUpdateCallback(21, OnCheckDistanceThreshold);
            OnCheckDistanceThreshold(null, null);
        }

        protected sealed override void OnNonOperational()
        {
            Ship.Parts.UnregisterFixedUpdateCallback(21, OnCheckDistanceThreshold);
            IsToggleOn = false;
        }

        private void OnCheckDistanceThreshold(FixedUpdater fixedUpdater, SceneRoot root)
        {
            float threshold;
            float distance;

            if(Rules.UseCommandDistance)
            {
                // The follow target's distance is used only if the distance source can measure it;
                // otherwise the code falls back to the fixed threshold and the plain distance. A
                // null FollowRadius gives a threshold of 0, so any non-negative distance counts as
                // at or above it.
                if(Ship.Commands.CurConfirmedCommand is BaseFollowCommand followCommand
                 && _distanceFrom.TryGetShipToShipDistance(followCommand.Target, out distance))
                {
                    threshold = followCommand.FollowRadius ?? 0f;
                }
                else
                {
                    threshold = Rules.ThresholdDistance.GetValue(Part);
                    distance = _distanceFrom.Distance;
                }
            }
            else
            {
                threshold = Rules.ThresholdDistance.GetValue(Part);
                distance = _distanceFrom.Distance;
            }

            bool atOrAboveThreshold = distance >= threshold;
            // This is an XOR with InvertToggle: distance 50 against threshold 100 gives false, and
            // InvertToggle turns that into on.
            IsToggleOn = atOrAboveThreshold != Rules.InvertToggle;

            // linear down to exponential falloff:
            //   staring at threshold Value=1
            //   ending at FalloffFromThreshold Value=0
            float deviation = Mathx.Abs(distance - threshold);
            // Example: threshold 100, distance 130 and falloff 60 give deviation 30 and t 0.5.
            // Exponent 1 then gives Value 0.5, and exponent 2 gives 0.25, so Value 0.75. Distances
            // on either side of the threshold are treated alike.
            float deviationT = Mathx.InverseLerp(0, Rules.ValueFalloffFromThreshold, deviation);
            float value = Mathx.Pow(deviationT, Rules.ValueFalloffFromThresholdExponent);
            // Without InvertValue the result is 1 at the threshold and drops as deviation grows.
            // InvertValue returns the raw curve instead, which is 0 at the threshold.
            Value = Rules.InvertValue ? value : 1f - value;
        }
    }
}
