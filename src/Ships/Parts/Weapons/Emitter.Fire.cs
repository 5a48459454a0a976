using System;
using Halfling;
using Halfling.Geometry;

namespace Garvetix.Ships.Parts.Weapons;

abstract partial class Emitter
{
    /// <summary>
    /// Fires one shot. The first shot of a burst picks the burst's size from Rules.Burst and,
    /// unless each shot pays for itself, takes the resources for the whole burst; without them
    /// nothing fires. Each shot pushes the ship back by the recoil, and while shots remain the
    /// next one waits BurstDelay.
    /// </summary>
    private void Fire()
    {
        if (_burstRemaining <= 0)
        {
            if (!HasResources(false))
            {
                return;
            }
            _totalBurst = Rand.Int32(Rules.Burst.Min.GetValue(Part), Rules.Burst.Max.GetValue(Part));
            _burstRemaining = _totalBurst;
            if (!Rules.UseResourcePerShotInBurst)
            {
                ConsumeResources();
            }
        }
        if (Rules.UseResourcePerShotInBurst)
        {
            if (!HasResources(false))
            {
                _burstRemaining = 0;
                return;
            }
            ConsumeResources();
        }

        // 0 for the first shot of the burst and 1 for the last.
        float burstProgress = _totalBurst > 1 ? (float)(_totalBurst - _burstRemaining) / (_totalBurst - 1) : 0f;
        Emit(burstProgress);
        _burstRemaining--;

        float recoil = Rules.Recoil.GetValue(Part);
        if (recoil != 0)
        {
            Ship.Physics.Body.ApplyLinearImpulse(Vector2.FromAngle(GetWorldSpawnDir()) * -recoil, GetWorldSpawnLoc());
        }

        if (_burstRemaining > 0)
        {
            _fireDelayRemaining = (Halfling.Timing.Time)Rules.BurstDelay.GetValue(Part);
        }

        Triggered?.Invoke(this, EventArgs.Empty);
        ((IWeaponManagerMembers)Ship.Weapons).OnEmitterFired(this);
    }

    /// <summary>
    /// Takes one shot's (or one burst's) resources from each storage: the rules' amount scaled by
    /// the resource factor and rounded up, as HasResources counts it.
    /// </summary>
    private void ConsumeResources()
    {
        float usageScale = GetResourceUsageFactor();
        for (int i = 0; i < _resourceStorages.Length; i++)
        {
            int resourcesUsed = (int)Mathx.Ceiling(Rules.ResourceUsage[i].ResourcesUsed.GetValue(Part) * usageScale);
            _resourceStorages[i]!.AddResources(-resourcesUsed);
        }
    }
}
