/*
 * Holds live player steering as a ship command: rotation and auto-brake flags, an optional desired
 * heading, a weapon aim point with fire flags and an optional fire-only set, and a target ship
 * with an aim-assist part location. SetThrusterActivations combines the linear SRA from
 * GetLinearSRA with the rotational SRA from GetRotationalSRA and commits the thruster levels.
 * Activation hands the aim data to the ship's weapons, and deactivation clears it. The command has
 * no travel goal: its origin and destination are the ship's own center, it lists no world
 * destinations and it predicts zero arrival time.
 */
using System.Collections.Generic;

using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Timing;

using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;

namespace Garvetix.Ships.Commands;

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "DirectControl")]
internal partial class DirectControlCommand : Command, IAttackCommand
{
    [Serialize(Optional = true)] public DirectControlFlags Flags { get; private set; }
    [Serialize(Optional = true)] public Direction? DesiredRotation { get; private set; }
    [Serialize(Optional = true)] public Vector2? AimWeaponsAtShipLoc { get; private set; }
    [Serialize(Optional = true)] public int FireWeaponsFlags { get; private set; }

    [Serialize(Optional = true, Alias = "FireOnlyWeapons", OverrideSerializer = typeof(NullableSerializer),
        OverrideDeserializer = typeof(NullableSerializer))]
    private HashSet<IntVector2> _fireOnlyWeapons;

    public IReadOnlyCollection<IntVector2> FireOnlyWeapons => _fireOnlyWeapons;

    [Serialize(Optional = true)] public Ship ShipTarget { get; private set; }
    [Serialize(Optional = true)] public IntVector2? AimAssistTargetLoc { get; private set; }

    /// <summary>
    /// The target is exposed to attack logic only while it still exists in the sim; otherwise it is
    /// null.
    /// </summary>
    Ship IAttackCommand.Target => ShipTarget?.ExistsInSim(Sim, true) == true ? ShipTarget : null;

    public DirectControlCommand(Ship ship, CommandID id, DirectControlFlags flags, Direction? desiredRot,
        Vector2? aimWeaponsAtShipLoc, int fireWeaponsFlags, HashSet<IntVector2> fireOnlyWeapons, Ship shipTarget,
        IntVector2? aimAssistTargetLoc) : base(ship, id, false)
    {
        Flags = flags;
        DesiredRotation = desiredRot;
        AimWeaponsAtShipLoc = aimWeaponsAtShipLoc;
        FireWeaponsFlags = fireWeaponsFlags;
        _fireOnlyWeapons = fireOnlyWeapons;
        ShipTarget = shipTarget;
        AimAssistTargetLoc = aimAssistTargetLoc;
    }

    [GenericConstructor]
    protected DirectControlCommand(GenericSerialReader reader)
        : base(reader)
    {
    }

    public override void GetIntegrityHash(IntegrityHash iHash)
    {
        // Nullable fields are hashed with zero substitutes. The fire-only set contributes only its
        // element count. A target that has left the sim hashes as 0, the same as having no target.
        base.GetIntegrityHash(iHash);
        ((byte)Flags).GetIntegrityHash(iHash);
        (DesiredRotation ?? Direction.Zero).GetIntegrityHash(iHash);
        (AimWeaponsAtShipLoc ?? Vector2.Zero).GetIntegrityHash(iHash);
        FireWeaponsFlags.GetIntegrityHash(iHash);
        (_fireOnlyWeapons?.Count ?? 0).GetIntegrityHash(iHash);
        (AimAssistTargetLoc ?? IntVector2.Zero).GetIntegrityHash(iHash);
        if (ShipTarget != null && ShipTarget.ExistsInSim(Sim, true))
            ShipTarget.UniqueID.GetIntegrityHash(iHash);
        else
            0.GetIntegrityHash(iHash);
    }

    public override bool IsValid()
    {
        return base.IsValid() && Ship.Commands.CanExecuteCommands;
    }

    public override void SetThrusterActivations()
    {
        // The linear SRA fills the first two components and the rotational SRA the third, and the
        // thrusters resolve that combined request.
        var desiredSRA = new Vector3(GetLinearSRA(), GetRotationalSRA());
        this.Ship.Thrusters.CalculateDesiredSRA(desiredSRA, true);
        this.Ship.Thrusters.CommitActivationLevels();
    }

    public override Vector2 GetNextCommandOrigin(Vector2 prevCommandOrigin)
    {
        return this.Ship.WorldCenter;
    }

    public override (Vector2 loc, Direction? rot) GetDestination()
    {
        // This uses the deterministic center and reports no rotation. GetNextCommandOrigin uses
        // the ship's WorldCenter instead.
        return (this.Ship.DetWorldCenter, null);
    }

    public override void GetWorldDestinations(List<(Vector2 loc, Direction rot, Time arrivalTime, Color color)> dests, Vector2 origin)
    {
    }

    public override Direction? GetCurrentIntendedRotation()
    {
        return this.Ship.DetRotation;
    }

    public void DrawWeaponCoverage()
    {
        DrawWeaponCoverage(this.Ship.WorldCenter, this.Ship.WorldRotation, true, false);
    }

    public override bool TryGetIconInfo(out ISprite icon, out float value, out IconValueMode mode)
    {
        icon = this.Game.Gui.Rules.DirectControlOffIcon;
        value = this.Ship.Location.DistanceTo(Sim.WorldMouseLoc);
        mode = IconValueMode.Distance;
        return true;
    }

    protected override void EffectsActivated()
    {
        // A target part is looked up only when the target still exists in the sim and an
        // aim-assist location is set; otherwise it stays null.
        Part shipTargetPart = (ShipTarget != null && Sim != null && ShipTarget.ExistsInSim(Sim, true) && AimAssistTargetLoc.HasValue)
            ? ShipTarget.Parts[AimAssistTargetLoc.Value, PartRectType.Normal]
            : null;
        // Weapons get direct-control input only when an aim point exists; with no aim point they
        // receive an empty nullable.
        this.Ship.Weapons.DirectControlInput = AimWeaponsAtShipLoc != null
            ? new WeaponDirectControlInput(AimWeaponsAtShipLoc.Value, FireWeaponsFlags, FireOnlyWeapons, shipTargetPart)
            : new WeaponDirectControlInput?();
        DirectControlToggle.OnDirectControlActivated(this.Ship);
    }

    protected override void EffectsDeactivated()
    {
        this.Ship.Weapons.DirectControlInput = null;
        DirectControlToggle.OnDirectControlDeactivated(this.Ship);
    }

    private float GetRotationalSRA()
    {
        // A desired heading steers the ship only when no RotateEither flag bit is set. A held
        // rotate key overrides it.
        if (DesiredRotation != null && (Flags & DirectControlFlags.RotateEither) == 0)
        {
            return GetDesiredRotationalSRA(DesiredRotation, out _);
        }
        float rotationalSRA = 0.0f;
        // Left counts -1 and right +1, so holding both gives 0. For example, RotateLeft alone
        // gives -1, which is then scaled by the maximum rotational acceleration and the ship's
        // AngularVelocityCalculateFactor.
        if ((Flags & DirectControlFlags.RotateLeft) != 0)
            rotationalSRA--;
        if ((Flags & DirectControlFlags.RotateRight) != 0)
            rotationalSRA++;
        if (!rotationalSRA.Equals(0.0f))
        {
            rotationalSRA *= this.Ship.Thrusters.CalculateMaximumAccelerationAndRampTimeCached(0.0f, 0.0f, rotationalSRA).Item1 * this.Ship.Rules.AngularVelocityCalculateFactor;
        }
        else if ((Flags & DirectControlFlags.AutoBrake) != 0)
        {
            // With no net rotation input, AutoBrake requests an acceleration opposite to the
            // current angular velocity, scaled by RetroAngularVelocityCalculateFactor.
            rotationalSRA = (-this.Ship.Physics.Body.AngularVelocity * this.Ship.Rules.RetroAngularVelocityCalculateFactor);
        }
        return rotationalSRA;
    }

    protected override float GetPredictedArrivalTime(Command whoIsAsking)
    {
        return 0;
    }
    protected override Command CloneSubclass(CommandID newID)
    {
        // The clone receives the same fire-only set instance as this command, because the
        // constructor stores the reference it is given.
        return new DirectControlCommand(this.Ship, newID, Flags, DesiredRotation, AimWeaponsAtShipLoc, FireWeaponsFlags, _fireOnlyWeapons, ShipTarget, AimAssistTargetLoc);
    }

    protected override BaseCommandRules GetCommandRules()
    {
        // Direct control reuses the attack command's rules.
        return GameApp.Rules.Commands.Attack;
    }
}
