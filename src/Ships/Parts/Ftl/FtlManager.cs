/*
 * Coordinates a ship's FTL drives: it keeps the set of drives that are currently operational,
 * reports combined readiness and fuel, prices local and galaxy-map jumps, and splits fuel payments
 * across drives. Drives add and remove themselves through the explicit manager interface. On each
 * fixed update, it toggles every managed drive on only while the confirmed command is preparing a
 * local or gate jump that the total fuel can pay for. A lazily computed jump cost factor is cached
 * and cleared whenever the parts or the drive set change.
 */
using Garvetix.GalaxyMap;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Special;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Timing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Ftl
{
    partial class FtlManager : PermanentShipComponent, IEnumerable<FtlDrive>, FtlDrive.IFtlManagerMembers
    {
        /// <summary>
        /// Holds only operational drives. Adding a drive twice, or removing one that is not
        /// present, throws.
        /// </summary>
        private readonly HashSet<FtlDrive> _ftlDrives =
            new HashSet<FtlDrive>();

        /// <summary>
        /// Null means stale; the next cost query recomputes it.
        /// </summary>
        float? _cachedJumpCostFactor;

        public bool HasFtlDrives => _ftlDrives.Count > 0;

        public bool IsReadyToJump
        {
            get
            {
                // Also false when the ship cannot execute commands, even if every drive is spun
                // up.
                if (HasFtlDrives && Ship.Commands.CanExecuteCommands)
                {
                    foreach (var drive in _ftlDrives)
                    {
                        if (!drive.IsReadyToJump)
                            return false;
                    }
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Local or gate jump? Not map jumps.
        /// </summary>
        public bool IsPreparingToJump
        {
            get => IsPreparingToLocalJump || IsPreparingToGateJump;
        }
        public bool IsPreparingToLocalJump
        {
            get
            {
                var jumpCmd = Ship.Commands.CurConfirmedCommand as FtlLocalJumpCommand;
                return jumpCmd != null && jumpCmd.IsValid();
            }
        }
        public bool IsPreparingToGateJump
        {
            get
            {
                var jumpCmd = Ship.Commands.CurConfirmedCommand as FtlGateJumpCommand;
                return jumpCmd != null && jumpCmd.PreparingToJump && jumpCmd.IsValid();
            }
        }

        public float FtlReadinessProgress
        {
            get
            {
                float total = 0;
                float max = 0;
                foreach (var drive in _ftlDrives)
                {
                    total += drive.ReadinessNumerator;
                    max += drive.ReadinessDenominator;
                }
                // Pools all drives instead of averaging them, so larger storages weigh more:
                // drives at 50 of 100 and 10 of 10 give 60 over 110, about 0.545. With no drives
                // this is 0 divided by 0, which is NaN.
                return total / max;
            }
        }

        public FtlManager(Ship ship) :
            base(ship)
        {
            FixedUpdateBucket = (int)ShipFixedUpdateBuckets.Ftl;
            // Fixed updating is enabled only for ships that are not junk, and it is re-evaluated
            // when the ship's player index changes.
            RefreshFixedUpdatingEnabled();

            ship.Parts.PartsChanged += (_, _) => _cachedJumpCostFactor = null;
            ship.Metadata.PlayerIndexChanged += delegate
            {
                RefreshFixedUpdatingEnabled();
            };
            ship.Components.Add(this);
        }

        public int GetTotalFuel()
        {
            int total = 0;

            foreach (var drive in _ftlDrives)
                total += drive.Fuel;

            return total;
        }

        public int GetTotalFtlMapJumpFuelCost(IList<MapNode> jumpPath)
        {
            if (jumpPath == null)
                throw new ArgumentNullException(nameof(jumpPath));
            if (!HasFtlDrives)
                throw new InvalidOperationException("This ship has no FTL drives.");

            int totalCost = 0;

            // Prices each consecutive hop separately and rounds each one up, so a path with zero
            // or one node costs 0.
            for (int i = 0; i < jumpPath.Count - 1; ++i)
            {
                var path  = jumpPath[i  ].Location.DistanceTo( jumpPath[i+1].Location );
                totalCost += GetFtlMapJumpFuelCost(path);
            }

            return totalCost;
        }

        /// <summary>
        /// Gets the fuel cost of an FTL jump to the given map distance.
        /// </summary>
        public int GetFtlMapJumpFuelCost(float mapDistance)
        {
            if (_cachedJumpCostFactor == null)
                _cachedJumpCostFactor = CalculateJumpCostFactor();

            float fuelCost0 = (float)Mathx.Pow(mapDistance, Ship.Rules.MapJumpDistanceExponent);
            float fuelCostPerMass = (Ship.Rules.MapJumpFuelCostPerMass + (fuelCost0 * Ship.Rules.MapJumpFuelCostPerMassDistance));
            // Cost is the cached factor times the flat per-mass cost plus the distance raised to
            // the exponent times the per-mass-distance cost, rounded up. With exponent 1, costs 2
            // and 0.5, distance 10 and factor 1.1, the result is 1.1 times 7, which is 7.7,
            // rounded up to 8.
            return (int)Mathx.Ceiling(_cachedJumpCostFactor.Value * fuelCostPerMass);
        }

        /// <summary>
        /// Gets the fuel cost of an FTL jump from the current position of this
        /// ship to the position of the target.
        /// </summary>
        public int GetFtlLocalJumpFuelCost(Ship dest, out float dist)
        {
            if (!HasFtlDrives)
                throw new InvalidOperationException("This ship has no FTL drives.");

            // Distance is measured between the deterministic world centers and returned through
            // dist.
            dist = Ship.DetWorldCenter.DistanceTo(dest.DetWorldCenter);
            return GetFtlLocalJumpFuelCost(dist);
        }

        /// <summary>
        /// Gets the fuel cost of an FTL jump from the current position of this
        /// ship to the position of the target.
        /// </summary>
        public int GetFtlLocalJumpFuelCost(Vector2 dest, out float dist)
        {
            if (!HasFtlDrives)
                throw new InvalidOperationException("This ship has no FTL drives.");

            dist = Ship.DetWorldCenter.DistanceTo(dest);
            return GetFtlLocalJumpFuelCost(dist);
        }

        /// <summary>
        /// Gets the fuel cost of an FTL jump for the given distance.
        /// </summary>
        public int GetFtlLocalJumpFuelCost(float distance)
        {
            if (_cachedJumpCostFactor == null)
                _cachedJumpCostFactor = CalculateJumpCostFactor();

            float fuelCost0 = (float)Mathx.Pow(distance, Ship.Rules.LocalJumpDistanceExponent);
            float fuelCostPerMass = (Ship.Rules.LocalJumpFuelCostPerMass + (fuelCost0 * Ship.Rules.LocalJumpFuelCostPerMassDistance));
            // Same formula as the map cost, but it uses the local jump rules.
            return (int)Mathx.Ceiling(_cachedJumpCostFactor.Value * fuelCostPerMass);
        }

        public void SubtractFuel(int fuel)
        {
            int totalFuel = GetTotalFuel();
            foreach (var drive in _ftlDrives)
            {
                // Each drive pays its share of the fuel held by itself and the drives after it.
                // The share is rounded up and capped by the drive's own fuel and by the amount
                // still owed.
                float fuelFactor = totalFuel > 0 ? (float)drive.Fuel / (float)totalFuel : 0;
                int subtractFuel = Mathx.Min((int)Mathx.Ceiling(fuel * fuelFactor), Mathx.Min(drive.Fuel, fuel));
                // Removing this drive's fuel from the total makes the last drive's share 1, so it
                // takes whatever remains; drives holding 30 and 10 that pay 9 give 7, then 2.
                // HashSet order decides which drive absorbs the rounding. An amount larger than
                // the total fuel empties every drive, and the rest is not subtracted.
                totalFuel -= drive.Fuel;
                drive.Fuel -= subtractFuel;
                fuel -= subtractFuel;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        public IEnumerator<FtlDrive> GetEnumerator()
        {
            return _ftlDrives.GetEnumerator();
        }

        void FtlDrive.IFtlManagerMembers.OnFtlDriveOperational(FtlDrive drive)
        {
            if (drive == null)
                throw new ArgumentNullException(nameof(drive));
            // Accepts only drives on this manager's ship.
            if (drive.Ship != Ship)
                throw new InvalidOperationException("The specified FTL drive does not belong to this manager's ship.");

            if (!_ftlDrives.Add(drive))
                throw new InvalidOperationException("The specified FTL drive is already managed by this manager.");

            // The drive set changed, so the cached cost factor is cleared.
            _cachedJumpCostFactor = null;
        }
        void FtlDrive.IFtlManagerMembers.OnFtlDriveNonOperational(FtlDrive drive)
        {
            if (drive == null)
                throw new ArgumentNullException(nameof(drive));

            if (!_ftlDrives.Remove(drive))
                throw new InvalidOperationException("The specified FTL drive is not managed by this manager.");

            _cachedJumpCostFactor = null;
        }

        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            bool _HasSufficientFuel()
            {
                if (!HasFtlDrives)
                    return false;

                switch (Ship.Commands.CurConfirmedCommand)
                {
                    case FtlGateJumpCommand gateJumpCmd:
                        {
                            // Ships not controlled by a human player skip the fuel check for gate
                            // jumps.
                            if (!Ship.IsHumanPlayerShip)
                                return true;

                            if (Game.DestinationMapNode.Confirmed == null)
                                return false;

                            bool isEnoughFuel;
                            int totalFtlMapJumpFuelCost;
                            using (var path = TempList<MapNode>.Alloc())
                            {
                                // The path to the confirmed destination node is written into a
                                // pooled list, which is released when the using block ends.
                                Game.Map.Nodes.FindPathTo(Game.DestinationMapNode.Confirmed, path);
                                totalFtlMapJumpFuelCost = GetTotalFtlMapJumpFuelCost(path);
                                isEnoughFuel = totalFtlMapJumpFuelCost <= GetTotalFuel();
                            }
                            return isEnoughFuel;
                        }
                    case FtlLocalJumpCommand localJumpCmd:
                        {
                            // Once the jump is under way, the fuel check passes without
                            // recomputing the cost.
                            if (localJumpCmd.IsDoingJump)
                                return true;

                            var localFtlJumpDest = localJumpCmd.GetJumpDestination(false);
                            if (localFtlJumpDest == null)
                                return false;

                            var localFtlJumpCost = GetFtlLocalJumpFuelCost(localFtlJumpDest.Value, out _);
                            return localFtlJumpCost <= GetTotalFuel();
                        }
                }

                return false;
            }

            // Short-circuit evaluation means the fuel check runs only while a jump is being
            // prepared.
            var isToggleOn = IsPreparingToJump && _HasSufficientFuel();

            foreach (var drive in _ftlDrives)
            {
                // Assigned on every tick, including false, so idle drives keep their power storage
                // drained.
                drive.IsToggleOn = isToggleOn;
            }
        }

        private void RefreshFixedUpdatingEnabled()
        {
            var enable = !Ship.IsJunk;
            if (enable != FixedUpdatingEnabled)
            {
                FixedUpdatingEnabled = enable;
                // Disabling fixed updates stops the per-tick toggle, so drives are switched off
                // here instead.
                if (!enable)
                {
                    foreach (var drive in _ftlDrives)
                        drive.IsToggleOn = false;
                }
            }
        }
    }
}
