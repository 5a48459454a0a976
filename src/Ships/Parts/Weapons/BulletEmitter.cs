/*
 * Fires projectile bullets. The rules hold the bullet definition, spread and aiming mode, and the
 * emitter aims and spawns bullets into the simulation. Range and ideal range come straight from
 * the bullet rules. Each Emit call creates one bullet, turned by the spread and launched with the
 * ship's motion at the spawn point.
 */
using System.Collections.Generic;
using Garvetix.Bullets;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Direction = Halfling.Geometry.Direction;
using Halfling.Timing;
using Garvetix.Ships.Buffs;
using System;

namespace Garvetix.Ships.Parts.Weapons;

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "BulletEmitter"),
 ReflectivePortableHashing(Explicit = true)]
internal class BulletEmitterRules : EmitterRules
{
    [Serialize, PortableHash]
    public BulletRules Bullet;

    [Serialize(Optional = true), PortableHash]
    public Range<BuffableAngle> Spread;

    [Serialize(Optional = true), PortableHash]
    public bool EvenSpread;
    
    [Serialize(Optional = true), PortableHash]
    public bool TargetLeadPrediction = true;

    [GenericConstructor]
    protected BulletEmitterRules(GenericSerialReader reader) : base(reader)
    {
    }

    public override PartComponent CreateComponent() => new BulletEmitter(this);

    public override float GetRange(IReadOnlyDictionary<BuffType, float> buffs) => Bullet.Range.GetValue(buffs);

    public override float GetIdealRange(float targetRadius, IReadOnlyDictionary<BuffType, float> buffs) => 
        Bullet.GetIdealRange(targetRadius, buffs);
}

internal class BulletEmitter : Emitter
{
    public BulletEmitterRules Rules { get; }

    public BulletEmitter(BulletEmitterRules rules) : base(rules)
    {
        Rules = rules;
    }

    /// <summary>
    /// With lead prediction, the aim point is computed from the spawn point, the ship body's
    /// position, its linear and angular velocity, and the buffed bullet speed, optionally allowing
    /// for the fire delay. The success of that computation is returned. Without prediction, the
    /// target's current center is used and aiming always succeeds.
    /// </summary>
    public override bool TryGetAimLocation(ITarget target, bool considerDelay, out Vector2 aimLoc)
    {
        if (Rules.TargetLeadPrediction)
        {
            return Algorithms.TryComputeAimLocation(
                        target,
                        startLoc: GetWorldSpawnLoc(),
                        shooterLoc: Ship.Physics.Body.WorldCenter,
                        shooterVel: Ship.Physics.Body.LinearVelocity,
                        shooterAngularVel: Ship.Physics.Body.AngularVelocity,
                        bulletSpeed: Rules.Bullet.Speed.GetValue(Part.Buffs),
                        out aimLoc, out _, considerDelay ? (float)GetFireDelay() : 0f);
        }

        aimLoc = target.DetWorldCenter;
        return true;
    }

    protected override void Emit(float burstProgress)
    {
        Vector2 worldSpawnLoc = GetWorldSpawnLoc();

        var minSpread = (Angle)Rules.Spread.Min.GetValue(Part);
        var maxSpread = (Angle)Rules.Spread.Max.GetValue(Part);
        // Even spread moves linearly with burst progress: with a spread of -10 to 10 degrees, a
        // progress of 0.25 gives -5 degrees.
        Angle spreadAngle =
            Rules.EvenSpread ? 
                minSpread + burstProgress * (maxSpread - minSpread) : 
                Rand.Angle(minSpread, maxSpread);

        Direction worldSpawnDir = GetWorldSpawnDir() + spreadAngle;
        // Velocity of the ship body at the spawn point, so the bullet carries the ship's rotation
        // as well as its travel. It is passed as both velocity arguments.
        Vector2 startVel =
            (Vector2)Ship.Physics.Body.GetLinearVelocityFromWorldPoint(worldSpawnLoc);
        var p = new BulletParams(Sim, Ship, Part, ShipLocation, GetFireTarget(), GetShipTarget(), worldSpawnLoc,
            worldSpawnDir, startVel, startVel, Sim.LogicalTime, 1f);
        var b = new Bullets.Bullet(Rules.Bullet, p, Part.Buffs);
        Sim.Bullets.Add(b);
    }
}
