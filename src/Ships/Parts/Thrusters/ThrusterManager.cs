/*
 * Keeps the ship's operational thrusters in a sorted list and turns desired motion into thruster
 * activation. Thrusters register through the explicit interface as they gain or lose operation;
 * each change clears the per-direction acceleration cache and schedules a deterministic refresh of
 * whether fixed updates run. The Calculate methods convert desired forces, accelerations or
 * velocities between world and ship frames and between acceleration and force units, all funneling
 * into CalculateDesiredSRF. CommitActivationLevels then ramps each committed level toward its
 * uncommitted target over one fixed-update interval. Cached maximum accelerations per direction
 * also store the uncommitted levels left behind, so a cache hit restores them before the ramp time
 * is computed.
 */
#define DEBUG
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Thrusters;

internal partial class ThrusterManager : PermanentShipComponent, IEnumerable<Thruster>, Thruster.IThrusterManagerMembers
{
    /// <summary>
    /// Must stay sorted by the thrusters' own ordering, because inserts and removals find their
    /// positions with BinarySearch.
    /// </summary>
    private readonly List<Thruster> _orderedThrusters = new();
    /// <summary>
    /// Read in RefreshFixedUpdatingEnabled to decide whether uncommanded thrusters may still run.
    /// </summary>
    private Time _lastCommandedTime = Time.MaxValue;
    /// <summary>
    /// Keyed by the exact direction vector (X and Y linear, Z angular); each entry holds the
    /// maximum acceleration and the uncommitted level each thruster had after computing it. Cleared
    /// whenever thrusters or parts change.
    /// </summary>
    private readonly Dictionary<Vector3, (float MaxAcceleration, Dictionary<Thruster, float> History)> _cachedAccelerations = new();
    /// <summary>
    /// Stops more than one pending refresh being queued for this ship.
    /// </summary>
    private bool _needsRefreshFixedUpdatingEnabled;

    public int Count => _orderedThrusters.Count;

    /// <summary>
    /// Also true for an empty manager, since All over no items is true.
    /// </summary>
    public bool HasZeroThrust => _orderedThrusters.All(t => t.ActivationLevel.Equals(0));
    public Vector2 WorldLinearAcceleration { get; private set; }
    public Angle AngularAcceleration { get; private set; }
    /// <summary>
    /// Uses the unit vector of the flight-direction angle with a zero angular part; going through
    /// the cache also restores that direction's cached uncommitted levels on a hit.
    /// </summary>
    public float ForwardAcceleration => CalculateMaximumAccelerationAndRampTimeCached(
                                            new Vector3(Vector2.FromAngle(Ship.FlightDirection), 0))
                                       .MaxAcceleration;

    static ThrusterManager()
    {
        // One allocator serves every pooled scratch object for all managers.
        ObjectPool<TempCalcData>.Allocator = new Allocator<TempCalcData>(() => new TempCalcData());
    }

    public ThrusterManager(Ship ship) : base(ship)
    {
        FixedUpdateBucket = -7;
        // Sets the initial fixed-update state; SetNeedsRefreshFixedUpdatingEnabled decides whether
        // that happens now or is queued.
        SetNeedsRefreshFixedUpdatingEnabled();
        // Any part change invalidates the cached accelerations.
        ship.Parts.PartsChanged += (a, b) => _cachedAccelerations.Clear();
        // Gaining command execution can re-enable fixed updates, so a refresh is scheduled.
        ship.Commands.CommandExecutionGained += (_, _) => SetNeedsRefreshFixedUpdatingEnabled();
        ship.StructureContiguity.ShipSplitting += OnShipSplitting;
        ship.Components.Add(this);
    }

    /// <summary>
    /// Hashes the enabled flag, the count and each thruster in list order, so the sort order is
    /// part of the hash.
    /// </summary>
    public void GetIntegrityHash(IntegrityHash iHash)
    {
        FixedUpdatingEnabled.GetIntegrityHash(iHash);
        _orderedThrusters.Count.GetIntegrityHash(iHash);
        for (int i = 0; i < _orderedThrusters.Count; i++)
        {
            _orderedThrusters[i].GetIntegrityHash(iHash);
        }
    }

    /// <summary>
    /// Input and output are world-relative force with torque in Z; Z passes through both rotations
    /// unchanged.
    /// </summary>
    public Vector3 CalculateDesiredWRF(Vector3 desiredWRF, bool useUnrampedActivationRanges = false)
    {
        // Rotates from world frame into ship frame by the negated deterministic rotation, and the
        // result back by the opposite angle. Both SinCos calls swap their outputs, which the
        // formulas below expect.
        var rot = -(float)Ship.DetRotation;
        Mathx.SinCos(rot, out var cos, out var sin);
        var desiredWSF = new Vector3(desiredWRF.X * sin - desiredWRF.Y * cos,
            desiredWRF.X * cos + desiredWRF.Y * sin,
            desiredWRF.Z);
        var srf = CalculateDesiredSRF(desiredWSF, useUnrampedActivationRanges);
        Mathx.SinCos(-rot, out cos, out sin);
        return new Vector3(srf.X * sin - srf.Y * cos, srf.X * cos + srf.Y * sin, srf.Z);
    }
    public Vector3 CalculateDesiredSRA(Vector3 desiredSRA, bool useUnrampedActivationRanges = false)
    {
        var mass = Ship.Physics.Body.Mass;
        var inertia = Ship.Physics.Body.IntertiaAboutCentroid;
        // Converts acceleration to force: linear parts scale by mass, the angular part by inertia
        // about the centroid, and the result is divided back; e.g. mass 2 and desired X 3 ask for
        // force 6, and an achieved force of 4 returns acceleration 2.
        var desiredSRF = new Vector3(desiredSRA.X * mass, desiredSRA.Y * mass, desiredSRA.Z * inertia);
        var srf = CalculateDesiredSRF(desiredSRF, useUnrampedActivationRanges);
        return new Vector3(srf.X / mass, srf.Y / mass, srf.Z / inertia);
    }
    public Vector3 CalculateDesiredWRA(Vector3 desiredWRA, bool useUnrampedActivationRanges = false)
    {
        var mass = Ship.Physics.Body.Mass;
        var inertia = Ship.Physics.Body.IntertiaAboutCentroid;
        // Same unit conversion as CalculateDesiredSRA, but in the world frame, so the rotation
        // happens inside CalculateDesiredWRF.
        var desiredWRF = new Vector3(desiredWRA.X * mass, desiredWRA.Y * mass, desiredWRA.Z * inertia);
        var wrf = CalculateDesiredWRF(desiredWRF, useUnrampedActivationRanges);
        return new Vector3(wrf.X / mass, wrf.Y / mass, wrf.Z / inertia);
    }
    /// <summary>
    /// Asks for the acceleration that brings the ship's ship-relative velocity (X and Y, and the
    /// turn rate in Z) to desiredSRV, scaled by the ship's velocity calculate factors; a zero
    /// desiredSRV brakes the ship to a standstill.
    /// </summary>
    public Vector3 CalculateDesiredSRV(Vector3 desiredSRV, bool useUnrampedActivationRanges = false)
    {
        var srv = GetCurrentSRV();
        // The velocity gap times a factor becomes the requested acceleration; e.g. desired X 10,
        // current X 4 and factor 0.5 request 3.
        var desiredSRA = new Vector3((desiredSRV.X - srv.X) * Ship.Rules.VelocityCalculateFactor,
            (desiredSRV.Y - srv.Y) * Ship.Rules.VelocityCalculateFactor,
            (desiredSRV.Z - srv.Z) * Ship.Rules.AngularVelocityCalculateFactor);
        return CalculateDesiredSRA(desiredSRA, useUnrampedActivationRanges);
    }
    public Vector3 GetCurrentSRV()
    {
        // Linear velocity goes into X and Y, angular velocity into Z.
        var wsv = new Vector3(Ship.Physics.Body.LinearVelocity, Ship.Physics.Body.AngularVelocity);

        var rot = -(float)Ship.DetRotation;
        // Rotates the linear part by the negated deterministic rotation into the ship frame; the
        // angular rate needs no rotation and is copied.
        Mathx.SinCos(rot, out var sin, out var cos);
        return new Vector3(wsv.X * cos - wsv.Y * sin, wsv.X * sin + wsv.Y * cos, wsv.Z);
    }

    /// <summary>
    /// Moves each thruster's committed level toward its uncommitted target once per fixed-update
    /// interval, using the recovery level as the ramp and the target, capped by that ramp, as the
    /// committed level.
    /// </summary>
    public void CommitActivationLevels()
    {
        var count = _orderedThrusters.Count;
        var interval = (Time)Sim.FixedUpdater.Interval;
        for (var i = 0; i < count; i++)
        {
            var thruster = _orderedThrusters[i];
            var uncomittedActivationLevel = thruster.UncomittedActivationLevel;
            var activationLevel = thruster.ActivationLevel;
            var activationRecoveryLevel = thruster.ActivationRecoveryLevel;
            if (uncomittedActivationLevel >= 0)
            {
                // A non-negative target with a negative recovery level resets both to zero, so the
                // thruster ramps up from zero instead of sweeping through the opposite sign.
                switch (activationRecoveryLevel)
                {
                    case < 0:
                        activationRecoveryLevel = 0;
                        activationLevel = 0;
                        break;
                }

                var activationChangeTime = (uncomittedActivationLevel >= activationLevel)
                    ? thruster.ActivationIncreaseTime
                    : thruster.ActivationRecoveryTime;
                // Example: interval 0.05 and increase time 0.5 give a step of 0.1; target 1 with
                // recovery 0.3 moves recovery to 0.4, and the committed level becomes min(1, 0.4)
                // = 0.4.
                var changeAmount = interval / activationChangeTime;
                activationRecoveryLevel = Mathx.MoveToward(activationRecoveryLevel,
                    uncomittedActivationLevel,
                    changeAmount);
                // Taking the minimum lets a lowered target apply at once, while a raised one is
                // held back by the ramp.
                activationLevel = Mathx.Min(uncomittedActivationLevel, activationRecoveryLevel);
            }
            else
            {
                // Mirror of the positive case: a positive recovery level is reset to zero before
                // ramping toward a negative target.
                switch (activationRecoveryLevel)
                {
                    case > 0:
                        activationRecoveryLevel = 0;
                        activationLevel = 0;
                        break;
                }

                var activationChangeTime = (uncomittedActivationLevel <= activationLevel)
                    ? thruster.ActivationIncreaseTime
                    : thruster.ActivationRecoveryTime;
                var changeAmount = interval / activationChangeTime;
                activationRecoveryLevel = Mathx.MoveToward(activationRecoveryLevel,
                    uncomittedActivationLevel,
                    changeAmount);
                // Max keeps the less negative of target and recovery, so the magnitude is capped
                // by the ramp in the same way.
                activationLevel = Mathx.Max(uncomittedActivationLevel, activationRecoveryLevel);
            }

            thruster.ActivationRecoveryLevel = activationRecoveryLevel;
            thruster.ActivationLevel = activationLevel;
        }
    }
    /// <summary>
    /// Also clears each thruster's activation history, so the next commit starts from zero levels.
    /// </summary>
    public void ZeroActivationLevels()
    {
        var count = _orderedThrusters.Count;
        for (var i = 0; i < count; i++)
        {
            var thruster = _orderedThrusters[i];
            thruster.ActivationLevel = 0;
            thruster.ActivationRecoveryLevel = 0;
            thruster.ClearActivationHistory();
        }
    }
    public float CalculateMaximumAcceleration(float x, float y, float z = 0)
    {
        return CalculateMaximumAcceleration(new Vector3(x, y, z));
    }
    /// <summary>
    /// Estimates how long the uncommitted levels take to reach from the recovery levels: each
    /// thruster's remaining rise in magnitude times its increase time, weighted by |level × force|,
    /// averaged over the total weight. E.g. weights 10 and 30 with per-thruster times 0.2 and 0.4
    /// give (2 + 12) / 40 = 0.35.
    /// </summary>
    public float CalculateRampTime()
    {
        var rampTimeSum = 0f;
        var maxFuelUsageSum = 0f;
        var count = _orderedThrusters.Count;
        for (var i = 0; i < count; i++)
        {
            var thruster = _orderedThrusters[i];
            var maxFuelUsage = Mathx.Abs(thruster.UncomittedActivationLevel * thruster.Force);
            maxFuelUsageSum += maxFuelUsage;
            // On a sign change the whole target magnitude counts as the rise.
            var levelChange = (Mathx.Sign(thruster.UncomittedActivationLevel) == Mathx.Sign(thruster.ActivationRecoveryLevel))
                ? Mathx.Abs(thruster.UncomittedActivationLevel) - Mathx.Abs(thruster.ActivationRecoveryLevel)
                : Mathx.Abs(thruster.UncomittedActivationLevel);
            // Thrusters lowering their magnitude add weight but no ramp time, pulling the average
            // down.
            if (levelChange > 0)
            {
                rampTimeSum += (levelChange) * (float)thruster.ActivationIncreaseTime * maxFuelUsage;
            }
        }
        // The negated comparison also returns 0 when the sum is NaN, not only when it is zero.
        if (!(maxFuelUsageSum > 0))
        {
            return 0;
        }

        return rampTimeSum / maxFuelUsageSum;
    }
    public (float MaxAcceleration, float RampTime) CalculateMaximumAccelerationAndRampTimeCached(float x, float y, float z = 0)
    {
        return CalculateMaximumAccelerationAndRampTimeCached(new Vector3(x, y, z));
    }
    /// <summary>
    /// On a hit, writes the stored uncommitted levels back to the thrusters so the ramp time
    /// matches this direction; on a miss, computes the maximum and records the levels each thruster
    /// is left with. The ramp time itself is never cached.
    /// </summary>
    public (float MaxAcceleration, float RampTime) CalculateMaximumAccelerationAndRampTimeCached(Vector3 direction)
    {
        if (_cachedAccelerations.TryGetValue(direction, out var cachedData))
        {
            foreach (var (thruster, level) in cachedData.History)
            {
                thruster.UncomittedActivationLevel = level;
            }
        }
        else
        {
            cachedData.MaxAcceleration = CalculateMaximumAcceleration(direction);
            cachedData.History = new Dictionary<Thruster, float>();
            foreach (var thruster in _orderedThrusters)
            {
                cachedData.History.Add(thruster, thruster.UncomittedActivationLevel);
            }
            _cachedAccelerations.Add(direction, cachedData);
        }
        return (cachedData.MaxAcceleration, CalculateRampTime());
    }

    /// <summary>
    /// Candidate data for one thruster; sorting orders candidates by ascending distance to the
    /// desired result.
    /// </summary>
    private readonly struct ThrusterInfo : IComparable<ThrusterInfo>
    {
        public readonly Thruster Thruster;
        public readonly Vector3 SRF;
        public readonly Vector3 FSRF;
        public readonly Range<float> ActivationRange;
        private readonly float _distToDesired;

        public ThrusterInfo(Thruster thruster,
            Vector3 srf,
            Vector3 fsrf,
            Range<float> activationRange,
            float distToDesired)
        {
            Thruster = thruster;
            SRF = srf;
            FSRF = fsrf;
            ActivationRange = activationRange;
            _distToDesired = distToDesired;
        }

        public int CompareTo(ThrusterInfo st)
        {
            return _distToDesired.CompareTo(st._distToDesired);
        }
    }
    /// <summary>
    /// Pooled scratch arrays with one slot per thruster, starting at 32 and grown by
    /// EnsureCapacity.
    /// </summary>
    private class TempCalcData
    {
        public Vector3[] ThrusterSRFs = new Vector3[32];
        public Vector3[] ThrusterFSRFs = new Vector3[32];
        public Vector3[] ThrusterNFSRFs = new Vector3[32];
        public Range<float>[] ThrusterActivationRanges = new Range<float>[32];
        public void EnsureCapacity(int capacity)
        {
            Halfling.Util.EnsureCapacity(ref ThrusterSRFs, capacity);
            Halfling.Util.EnsureCapacity(ref ThrusterFSRFs, capacity);
            Halfling.Util.EnsureCapacity(ref ThrusterNFSRFs, capacity);
            Halfling.Util.EnsureCapacity(ref ThrusterActivationRanges, capacity);
        }
    }

    /// <summary>
    /// Samples the maximum acceleration in eight directions indexed by ShipFlightDirection and
    /// keeps the confirmed direction unless another is strictly greater. The scan starts one step
    /// past the confirmed direction and wraps modulo 8; e.g. confirmed 2 with 5, and 7 at both 4
    /// and 0, picks 4, since 0 only ties.
    /// </summary>
    public ShipFlightDirection GetBestFlightDirection()
    {
        using TempArray<float> accelerations = TempArray<float>.AllocExact(8, out var accels);
        accels[0] = CalculateMaximumAccelerationAndRampTimeCached(-1, -1).MaxAcceleration; // upper left
        accels[1] = CalculateMaximumAccelerationAndRampTimeCached(0, -1).MaxAcceleration; // upper
        accels[2] = CalculateMaximumAccelerationAndRampTimeCached(1, -1).MaxAcceleration; // upper right
        accels[3] = CalculateMaximumAccelerationAndRampTimeCached(1, 0).MaxAcceleration; // right
        accels[4] = CalculateMaximumAccelerationAndRampTimeCached(1, 1).MaxAcceleration; // lower right
        accels[5] = CalculateMaximumAccelerationAndRampTimeCached(0, 1).MaxAcceleration; // down
        accels[6] = CalculateMaximumAccelerationAndRampTimeCached(-1, 1).MaxAcceleration; // lower left
        accels[7] = CalculateMaximumAccelerationAndRampTimeCached(-1,0).MaxAcceleration; // left
        var bestDir = Ship.Metadata.FlightDirection.Confirmed;
        var bestAccel = accels[(int)bestDir];
        for (var i = 1; i < 8; i++)
        {
            var currentDir = (ShipFlightDirection)(((int)Ship.Metadata.FlightDirection.Confirmed + i) % 8);
            var accel = accels[(int)currentDir];
            if (accel > bestAccel)
            {
                bestDir = currentDir;
                bestAccel = accel;
            }
        }
        return bestDir;
    }

    // Shim Code
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    IEnumerator<Thruster> IEnumerable<Thruster>.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// The public struct enumerator lets foreach avoid boxing; the interface versions forward to
    /// it.
    /// </summary>
    public List<Thruster>.Enumerator GetEnumerator() => _orderedThrusters.GetEnumerator();

    public void ClearCachedAccelerations()
    {
        _cachedAccelerations.Clear();
    }

    // Private Methods
    #region IThrusterManagerMembers

    void Thruster.IThrusterManagerMembers.OnThrusterOperational(Thruster thruster)
    {
        if (thruster == null) throw new ArgumentNullException(nameof(thruster));
        if (thruster.Ship != Ship) throw new InvalidOperationException("The specified thruster does not belong to this manager's ship.");

        // For a thruster not yet in the list BinarySearch returns the complement of the insertion
        // point, so ~ gives the sorted slot; a thruster already present yields a negative index
        // and Insert throws.
        var index = ~_orderedThrusters.BinarySearch(thruster);
        _orderedThrusters.Insert(index, thruster);
        _cachedAccelerations.Clear();
        SetNeedsRefreshFixedUpdatingEnabled();
    }

    void Thruster.IThrusterManagerMembers.OnThrusterNonOperational(Thruster thruster)
    {
        if (thruster == null) throw new ArgumentNullException(nameof(thruster));

        // A thruster not in the list gives a negative index, and RemoveAt throws.
        var index = _orderedThrusters.BinarySearch(thruster);
        _orderedThrusters.RemoveAt(index);
        _cachedAccelerations.Clear();
        SetNeedsRefreshFixedUpdatingEnabled();
    }
    #endregion

    /// <summary>
    /// Clamps each committed level into its part's buffed uncommanded range.
    /// </summary>
    private void ClampUncommandedActivations()
    {
        var count = _orderedThrusters.Count;
        for (var i = 0; i < count; i++)
        {
            var thruster = _orderedThrusters[i];
            thruster.ActivationLevel = Mathx.Clamp(thruster.ActivationLevel,
                thruster.Rules.MinUncommandedActivation.GetValue(thruster.Part),
                thruster.Rules.MaxUncommandedActivation.GetValue(thruster.Part));
        }
    }

    private void ApplyThrusterForces()
    {
        // Iterating a pooled copy keeps changes to the list during ApplyForce from affecting this
        // loop.
        using var orderedThrustersCopy = TempList<Thruster>.Alloc(_orderedThrusters);
        foreach (var thruster in orderedThrustersCopy)
        {
            thruster.ApplyForce();
        }
    }

    [Conditional("DEBUG")]
    private void AssertThrustersInOrder()
    {
        for (var i = 0; i < _orderedThrusters.Count - 1; i++)
        {
            var t1 = _orderedThrusters[i];
            var t2 = _orderedThrusters[i + 1];
        }
    }

    /// <summary>
    /// Outside a simulation the refresh runs at once; inside, it is queued once on the
    /// deterministic queue under the ship's unique ID, and the flag blocks more queuing until the
    /// refresh clears it.
    /// </summary>
    private void SetNeedsRefreshFixedUpdatingEnabled()
    {
        if (Sim == null)
        {
            RefreshFixedUpdatingEnabled();
        }
        else if (!_needsRefreshFixedUpdatingEnabled)
        {
            _needsRefreshFixedUpdatingEnabled = true;
            Sim.EnqueueDeterministic(Ship.UniqueID, RefreshFixedUpdatingEnabled);
        }
    }
    private void RefreshFixedUpdatingEnabled()
    {
        // Runs only with at least one thruster and either command execution or a logical time
        // still within the shutdown delay after the last command. With Sim null the lifted
        // comparison is false, so only command execution counts.
        FixedUpdatingEnabled = _orderedThrusters.Count > 0 &&
                               (
                                   Ship.Commands.CanExecuteCommands ||
                                   Sim?.LogicalTime < _lastCommandedTime + Ship.Rules.UncommandedThrusterShutdownDelay
                               );
        if (!FixedUpdatingEnabled)
        {
            // A disabled manager reports zero acceleration instead of a stale value.
            WorldLinearAcceleration = Vector2.Zero;
            AngularAcceleration = Angle.Zero;
        }
        _needsRefreshFixedUpdatingEnabled = false;
    }

    private void OnShipSplitting(Ship oldShip, Ship newShip)
    {
        // The split-off ship inherits the last command time, so its uncommanded shutdown delay
        // continues from the same point.
        newShip.Thrusters._lastCommandedTime = _lastCommandedTime;
    }
}
