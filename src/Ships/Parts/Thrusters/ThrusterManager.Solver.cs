using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Thrusters;

internal partial class ThrusterManager
{
    /// <summary>
    /// The push asked for when measuring the most the thrusters can give in one direction: far
    /// more than any ship reaches, so every useful thruster ends at its limit.
    /// </summary>
    private const float MaximumProbe = 1e6f;

    /// <summary>
    /// Sets each operational thruster's uncommitted level so that together they come as close as
    /// they can to the ship-relative force desiredSRF (X and Y the force, Z the torque about the
    /// center of mass), and returns the force they give. Closeness weighs each of the three by
    /// the ship rules' ThrusterSRFFactors.
    /// The levels stay within what each thruster can reach by the next fixed step, or within its
    /// whole range with useUnrampedActivationRanges. Nothing is committed.
    /// </summary>
    public Vector3 CalculateDesiredSRF(Vector3 desiredSRF, bool useUnrampedActivationRanges = false)
    {
        var count = _orderedThrusters.Count;
        if (count == 0)
            return Vector3.Zero;

        var weights = Ship.Rules.ThrusterSRFFactors;

        var data = ObjectPool<TempCalcData>.Alloc();
        try
        {
            return SolveDesiredSRF(data, desiredSRF, weights, useUnrampedActivationRanges);
        }
        finally
        {
            ObjectPool<TempCalcData>.Recycle(data);
        }
    }

    private Vector3 SolveDesiredSRF(TempCalcData data, Vector3 desiredSRF, Vector3 weights, bool useUnrampedActivationRanges)
    {
        var count = _orderedThrusters.Count;
        data.EnsureCapacity(count);
        var srfs = data.ThrusterSRFs;
        var fsrfs = data.ThrusterFSRFs;
        var ranges = data.ThrusterActivationRanges;
        var interval = (float)Sim.FixedUpdater.Interval;

        var achieved = Vector3.Zero;
        for (var i = 0; i < count; i++)
        {
            var thruster = _orderedThrusters[i];
            srfs[i] = GetSRFAtFullActivation(thruster);
            // The force weighted by the rules' factors, as the solver's dot products weigh it.
            fsrfs[i] = srfs[i] * weights;
            ranges[i] = useUnrampedActivationRanges
                ? new Range<float>(thruster.MinActivation, thruster.MaxActivation)
                : GetRampedActivationRange(thruster, interval);
            // Solving starts from the level asked for last, clamped to what is now reachable.
            var level = Mathx.Clamp(thruster.UncomittedActivationLevel, ranges[i].Min, ranges[i].Max);
            thruster.UncomittedActivationLevel = level;
            achieved += srfs[i] * thruster.UncomittedActivationLevel;
        }

        // Coordinate descent on the bounded least-squares problem: each thruster in turn takes the
        // level that best closes what is left, given the others. The order is the thrusters'
        // fixed order, so every peer gets the same levels. The ship rules' ThrusterSolverIterations
        // passes are made at most; each moves every thruster to its best level given the others.
        for (var pass = 0; pass < Ship.Rules.ThrusterSolverIterations; pass++)
        {
            var changed = false;
            for (var i = 0; i < count; i++)
            {
                var norm = srfs[i].Dot(fsrfs[i]);
                if (!(norm > 0))
                    continue;
                var thruster = _orderedThrusters[i];
                var current = thruster.UncomittedActivationLevel;
                var residual = desiredSRF - achieved;
                var best = Mathx.Clamp(current + residual.Dot(fsrfs[i]) / norm, ranges[i].Min, ranges[i].Max);
                if (best != current)
                {
                    thruster.UncomittedActivationLevel = best;
                    achieved += srfs[i] * (thruster.UncomittedActivationLevel - current);
                    changed = true;
                }
            }
            if (!changed)
                break;
        }

        return achieved;
    }

    /// <summary>
    /// The most acceleration the thrusters can give in the ship-relative direction (X and Y
    /// linear, Z angular), with every thruster free over its whole range. The thrusters' uncommitted
    /// levels are left as that push sets them.
    /// </summary>
    public float CalculateMaximumAcceleration(Vector3 direction)
    {
        if (direction.LengthSquared == 0)
            return 0;
        var unit = direction.Normalize();
        var sra = CalculateDesiredSRA(unit * MaximumProbe, true);
        return Mathx.Max(0f, sra.Dot(unit));
    }

    /// <summary>
    /// Runs after the ship's command has set the thrusters: applies their forces and records the
    /// accelerations they give. Without a command the levels are held to the uncommanded range,
    /// and once the shutdown delay has passed the thrusters are stopped.
    /// </summary>
    protected sealed override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
    {
        if (Ship.Commands.CanExecuteCommands)
        {
            _lastCommandedTime = Sim.LogicalTime;
        }
        else
        {
            ClampUncommandedActivations();
            if (Sim.LogicalTime >= _lastCommandedTime + Ship.Rules.UncommandedThrusterShutdownDelay)
            {
                ZeroActivationLevels();
                SetNeedsRefreshFixedUpdatingEnabled();
            }
        }

        AssertThrustersInOrder();
        ApplyThrusterForces();

        var wrf = Vector3.Zero;
        foreach (var thruster in _orderedThrusters)
            wrf += thruster.GetWRF();
        var body = Ship.Physics.Body;
        WorldLinearAcceleration = body.Mass > 0 ? wrf.XY / body.Mass : Vector2.Zero;
        AngularAcceleration = (Angle)(body.IntertiaAboutCentroid > 0 ? wrf.Z / body.IntertiaAboutCentroid : 0f);
    }

    /// <summary>
    /// The thruster's push at full activation in the body's frame: its force along its facing,
    /// and the torque that gives about the center of mass.
    /// </summary>
    private Vector3 GetSRFAtFullActivation(Thruster thruster)
    {
        var force = Vector2.FromAngle(thruster.ShipDirection) * thruster.Force;
        var arm = thruster.ShipLocation * Ship.UniformScale - (Vector2)Ship.Physics.Body.LocalCenter;
        return new Vector3(force.X, force.Y, force.Y * arm.X - force.X * arm.Y);
    }

    /// <summary>
    /// The levels the thruster can be at after the next commit: falling is immediate, rising is
    /// limited by its increase time, and a reversal starts again from zero.
    /// </summary>
    private static Range<float> GetRampedActivationRange(Thruster thruster, float interval)
    {
        var step = interval / (float)thruster.ActivationIncreaseTime;
        var recovery = thruster.ActivationRecoveryLevel;
        return new Range<float>(
            Mathx.Max(thruster.MinActivation, Mathx.Min(recovery, 0f) - step),
            Mathx.Min(thruster.MaxActivation, Mathx.Max(recovery, 0f) + step));
    }
}
