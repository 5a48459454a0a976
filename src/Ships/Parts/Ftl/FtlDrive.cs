/*
 * Models an FTL drive that spins up while toggled on, filling an optional power storage, and spins
 * down at a fixed rate after being toggled off. The drive reports to the ship's FTL manager when
 * it becomes operational or non-operational, and that manager sets the toggle. During spin-down, a
 * fixed-update callback on the ship lowers a readiness fraction that the value interface reports.
 * That callback moves between ships as the part is attached and detached. Fuel is kept in an
 * optional separate storage, which the manager reads and subtracts from.
 */
using Garvetix.Ships.Parts.Graphics;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Special;
using Garvetix.Simulation.MediaEffects;
using System;
using Garvetix.Data;
using Halfling.Gui.Quick;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Ftl
{
    internal class FtlDrive :
        OperationalPartComponent, IPartComponentToggle, IPartComponentValue
    {
        /// <summary>
        /// This needs to be known to the ship's FTL manager, so it can
        /// spin us down when apropos.
        /// </summary>
        public interface IFtlManagerMembers
        {
            void OnFtlDriveOperational(FtlDrive drive);
            void OnFtlDriveNonOperational(FtlDrive drive);
        }

        IResourceStorage? _powerStorage;
        IResourceStorage? _fuelStorage;

        /// <summary>
        /// Readiness fraction during spin-down. It starts at the power fill level when the drive is
        /// toggled off and falls to zero; it is null when no spin-down is running.
        /// </summary>
        float? _spinDown;
        /// <summary>
        /// Raised on every spin-down tick so value subscribers see the falling fraction.
        /// </summary>
        EventHandler<EventArgs>? _spinDownReduced;

        public event EventHandler<EventArgs>? ToggleChanged;
        event EventHandler<EventArgs>? IPartComponentValue.ValueChanged
        {
            // Value subscribers hear toggle changes, spin-down ticks and power storage changes.
            // The storage link is made only if a power storage is resolved at the moment the
            // handler is added or removed.
            add
            {
                ToggleChanged += value;
                _spinDownReduced += value;
                if (_powerStorage != null)
                    _powerStorage.ResourcesChanged += value;
            }
            remove
            {
                ToggleChanged -= value;
                _spinDownReduced -= value;
                if (_powerStorage != null)
                    _powerStorage.ResourcesChanged -= value;
            }
        }

        public new FtlDriveRules Rules { get; }

        /// <summary>
        /// When set to true, we start spinning up and once fully spun up,
        /// <see cref="IsReadyToJump"/> will be true.
        /// 
        /// When setting this to false, we spin down at a constant rate
        /// defined by <see cref="FtlDriveRules.SpinDownDuration"/>, and the
        /// stored power is drained.
        /// You can always set it to false to interrupt spining up.
        /// </summary>
        public bool IsToggleOn
        {
            get => p_isToggleOn;
            set
            {
                if (value != p_isToggleOn)
                {
                    if (!value)
                    {
                        if (!_spinDown.HasValue && Ship != null)
                            Ship.Parts.RegisterFixedUpdateCallback((int)PartFixedUpdateBuckets.Ftl, OnSpinningDown);

                        // This is read before the toggle flag changes, so ReadinessNumerator still
                        // returns the stored power; 50 of 100 stored gives a spin-down start of
                        // 0.5.
                        _spinDown = ReadinessNumerator / ReadinessDenominator;
                    }
                    else if (_spinDown.HasValue)
                    {
                        // Toggling back on cancels any spin-down in progress.
                        _spinDown = null;

                        if (Ship != null)
                            Ship.Parts.UnregisterFixedUpdateCallback((int)PartFixedUpdateBuckets.Ftl, OnSpinningDown);
                    }

                    p_isToggleOn = value;
                    ToggleChanged?.Invoke(this, EventArgs.Empty);
                }

                // This runs on every false assignment, not only on a change, so repeated off
                // assignments keep the power storage empty.
                if (!value && _powerStorage != null)
                {
                    if (_powerStorage.Resources > 0)
                        _powerStorage.Resources = 0;
                }
            }
        }
        bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;
        private bool p_isToggleOn = false;

        /// <summary>
        /// Whether this drive is spun up sufficiently to allow FTL jumps. Also
        /// see <see cref="IsToggleOn"/>.
        /// </summary>
        public bool IsReadyToJump
        {
            get
            {
                // With no power storage, the drive is ready as soon as it is toggled on.
                return IsToggleOn && (_powerStorage == null ||
                    _powerStorage.Resources == _powerStorage.MaxResources);
            }
        }
        public float ReadinessNumerator
        {
            get
            {
                // Without a power storage, an enabled drive counts as fully ready: 1 over a
                // denominator of 1.
                if (IsToggleOn)
                    return _powerStorage?.Resources ?? 1;
                else
                    return 0;
            }
        }
        public float ReadinessDenominator => _powerStorage?.MaxResources ?? 1;
        float IPartComponentValue.Value
        {
            // Uses the spin-down fraction while one is running, and the current readiness fraction
            // otherwise.
            get => _spinDown ?? (ReadinessNumerator / ReadinessDenominator);
        }

        public int Fuel
        {
            get
            {
                return _fuelStorage?.Resources ?? 0;
            }
            set
            {
                // With no fuel storage MaxFuel is 0, so only 0 is accepted and nothing is stored.
                if (value < 0 || value > MaxFuel)
                    throw new ArgumentOutOfRangeException(nameof(value));

                if (_fuelStorage != null)
                    _fuelStorage.Resources = value;
            }
        }
        public int MaxFuel => _fuelStorage?.MaxResources ?? 0;

        public FtlDrive(FtlDriveRules rules) :
            base(rules)
        {
            Rules = rules;
        }

        public void PlayJumpOutMediaEffects(Ship gateShip)
        {
            if (gateShip == null)
                throw new ArgumentNullException(nameof(gateShip));

            PlayOneShotMediaEffects(Rules.JumpOutMediaEffects);

            if (Rules.JumpOutGateMediaEffects != null)
            {
                // Gate effects play at the gate's effects source point transformed into world
                // space, or at the gate ship's center if the gate has no such point.
                var gate = FtlGate.GetGate(gateShip);

                var fxLoc = gate.JumpEffectsSource == null ?
                    gateShip.WorldCenter : gateShip.TransformPointToWorld(gate.JumpEffectsSource.Value);

                PlayOneShotMediaEffects(Rules.JumpOutGateMediaEffects, worldLocation: fxLoc);
            }
        }

        public void PlayJumpInMediaEffects(Ship gateShip)
        {
            if (gateShip == null)
                throw new ArgumentNullException(nameof(gateShip));

            PlayOneShotMediaEffects(Rules.JumpInMediaEffects);

            if (Rules.JumpInGateMediaEffects != null)
            {
                var gate = FtlGate.GetGate(gateShip);

                var fxLoc = gate.JumpEffectsSource == null ?
                    gateShip.WorldCenter : gateShip.TransformPointToWorld(gate.JumpEffectsSource.Value);

                PlayOneShotMediaEffects(Rules.JumpInGateMediaEffects, worldLocation: fxLoc);
            }
        }

        public override void DoExpandedDebugGui(QuickGui gui)
        {
            base.DoExpandedDebugGui(gui);
            PartDebugger.DoExpandableComponentGui(gui, (PartComponent?)_powerStorage, "PowerStorage");
            PartDebugger.DoExpandableComponentGui(gui, (PartComponent?)_fuelStorage, "FuelStorage");
        }

        protected override void OnAddedToPart2(Part part)
        {
            if (Rules.PowerStorage.HasValue)
                _powerStorage = part.GetComponent<IResourceStorage>(Rules.PowerStorage.Value);
            if (Rules.FuelStorage.HasValue)
                _fuelStorage = part.GetComponent<IResourceStorage>(Rules.FuelStorage.Value);
        }

        protected override void OnRemovedFromPart2(Part part)
        {
            _powerStorage = null;
            _fuelStorage = null;
        }

        /// <summary>
        /// Re-registers a spin-down already in progress with the ship the part is attaching to.
        /// </summary>
        protected override void OnPartAttached()
        {
            if (_spinDown.HasValue)
                Ship.Parts.RegisterFixedUpdateCallback((int)PartFixedUpdateBuckets.Ftl, OnSpinningDown);
        }

        protected override void OnPartDetached(Ship ship)
        {
            // Uses the ship passed in to unregister the callback.
            if (_spinDown.HasValue)
                ship.Parts.UnregisterFixedUpdateCallback((int)PartFixedUpdateBuckets.Ftl, OnSpinningDown);
        }

        protected override void OnOperational()
        {
            ((IFtlManagerMembers)Ship.Ftl).OnFtlDriveOperational(this);
        }
        protected override void OnNonOperational()
        {
            ((IFtlManagerMembers)Ship.Ftl).OnFtlDriveNonOperational(this);
            // The drive leaves the manager first and is then toggled off, which starts a spin-down
            // and drains the stored power.
            IsToggleOn = false;
        }

        private void OnSpinningDown(FixedUpdater fixedUpdater, SceneRoot root)
        {
            // Each tick removes Interval divided by SpinDownDuration. With an interval of 0.02 and
            // a duration of 2, a fraction of 0.5 reaches zero after 50 ticks.
            _spinDown = _spinDown - (float)(fixedUpdater.Interval / Rules.SpinDownDuration);
            if (_spinDown <= 0)
            {
                _spinDown = null;
                Ship.Parts.UnregisterFixedUpdateCallback((int)PartFixedUpdateBuckets.Ftl, OnSpinningDown);
            }

            // Also raised on the final tick. After that the value falls back to the readiness
            // fraction, which is 0 while the drive is toggled off.
            _spinDownReduced?.Invoke(this, EventArgs.Empty);
        }
    }
}
