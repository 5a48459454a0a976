/*
 * Removes explicit targets from weapons; each pair names a weapon and a target's CommandID. The
 * constructors accept either IDs or target objects, and keep only the UniqueID of each target.
 * Locally each target is hidden at once. Execute removes it for each weapon the sender may command
 * whose ship still exists and whose part is intact, or for every non-null weapon when forced.
 */
using System.Collections.Generic;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "RemoveTargets")]
class MPRemoveTargetsInput : MPInput
{
    /// <summary>
    /// Only the target's CommandID is carried; the receiving side finds the target again through
    /// the weapon's ExplicitTargets indexer.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public List<(Weapon Weapon, CommandID Target)> Targets { get; } = new();

    public override bool IsEmpty => Targets.Count == 0;

    public MPRemoveTargetsInput() { }

    public MPRemoveTargetsInput(Weapon weapon, CommandID target)
    {
        Targets.Add((weapon, target));
    }

    public MPRemoveTargetsInput(IDictionary<Weapon, CommandID> targets)
    {
        foreach (var kvp in targets)
        {
            Targets.Add((kvp.Key, kvp.Value));
        }
    }
    
    public MPRemoveTargetsInput(Weapon weapon, WeaponTarget target)
    {
        Targets.Add((weapon, target.UniqueID));
    }

    public MPRemoveTargetsInput(IDictionary<Weapon, WeaponTarget> targets)
    {
        foreach (var kvp in targets)
        {
            Targets.Add((kvp.Key, kvp.Value.UniqueID));
        }
    }
    
    public override void ExecuteLocalImmediate(GameRoot game)
    {
        foreach ((var weapon, var commandID) in Targets)
        {
            if (weapon?.Ship != null && weapon.Ship.ExistsInSim(game.Sim) && !weapon.Part.IsDestroyed)
            {
                // The target may already be gone, in which case the lookup yields null and the
                // pair is skipped.
                var target = weapon.ExplicitTargets[commandID];

                if (target != null)
                {
                    weapon.ExplicitTargets.SetDisplayed(target, false);
                }
            }
        }
    }

    public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
    {
        foreach ((var weapon, var commandID) in Targets)
        {
            // A null weapon is skipped even when forced; force bypasses only the ship, rights and
            // part checks.
            if (weapon != null && (force || (weapon.Ship != null
                                             && weapon.Ship.Commands.CanExecuteCommandsFrom(playerIndex)
                                             && weapon.Ship.ExistsInSim(game.Sim)
                                             && !weapon.Part.IsDestroyed)))
            {
                var target = weapon.ExplicitTargets[commandID];

                if (target != null)
                {
                    weapon.ExplicitTargets.RemoveTarget(target);
                }
            }
        }
    }
}
