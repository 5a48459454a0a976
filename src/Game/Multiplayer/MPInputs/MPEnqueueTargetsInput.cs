/*
 * Carries a batch of weapon and target pairs from one player so that each weapon's explicit target
 * queue can be updated. ExecuteLocalImmediate queues the targets on the sending machine right
 * away, stamps them with the player clock time and can play an interface sound. Execute then
 * applies the input with the sender's player index: unless forced, it checks command rights and
 * that the ship and part still exist. If the target is already queued it confirms it, otherwise it
 * queues it as new. Append decides whether the weapon's confirmed targets are cleared first.
 */
using System.Collections.Generic;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "EnqueueTargets")]
class MPEnqueueTargetsInput : MPInput
{
    [Serialize]
    public bool Append { get; private set; }

    /// <summary>
    /// PlayLocalSound has no Serialize attribute, so only the instance built by the sender's
    /// constructor can have it set; a deserialized copy leaves it false.
    /// </summary>
    public bool PlayLocalSound { get; }

    [Serialize(ReadContentOnly = true)]
    public List<(Weapon Weapon, WeaponTarget Target)> Targets { get; } = new();

    public override bool IsEmpty => Targets.Count == 0;

    private MPEnqueueTargetsInput() { }

    public MPEnqueueTargetsInput(bool append, bool playLocalSound)
    {
        Append = append;
        PlayLocalSound = playLocalSound;
    }

    public MPEnqueueTargetsInput(Weapon weapon, WeaponTarget target, bool append, bool playLocalSound)
         : this(append, playLocalSound)
    {
        Targets.Add((weapon, target));
    }

    public MPEnqueueTargetsInput(IDictionary<Weapon, WeaponTarget> targets, bool append, bool playLocalSound)
        : this(append, playLocalSound)
    {
        foreach (var kvp in targets)
        {
            Targets.Add((kvp.Key, kvp.Value));
        }
    }

    public override void ExecuteLocalImmediate(GameRoot game)
    {
        foreach ((var weapon, var target) in Targets)
        {
            // The null-conditional guards against a null weapon, and targets for a ship that has
            // left the sim or a destroyed part are skipped.
            if (weapon?.Ship != null && weapon.Ship.ExistsInSim(game.Sim) && !weapon.Part.IsDestroyed)
            {
                target.PlayerTimeGiven = App.Clock.Time;
                weapon.ExplicitTargets.EnqueueTarget(target, Append, false, true);
            }
        }
        
        if (PlayLocalSound)
        {
            App.Audio.Play(GameApp.Rules.Commands.WeaponTarget.IssueSound, AudioGroups.Interface);
        }
    }

    public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
    {
        foreach ((var weapon, var target) in Targets)
        {
            if (weapon != null && (force || (weapon.Ship != null
                                             && weapon.Ship.Commands.CanExecuteCommandsFrom(playerIndex)
                                             && weapon.Ship.ExistsInSim(game.Sim)
                                             && !weapon.Part.IsDestroyed)))
            {
                // In replace mode the weapon's confirmed targets are cleared before this weapon's
                // target is looked up, inside the loop for each weapon.
                if (!Append)
                {
                    weapon.ExplicitTargets.ClearConfirmed();
                }
                
                // On the sender, ExecuteLocalImmediate may already have queued this target, so it
                // can be found here by UniqueID and confirmed instead of being added a second
                // time.
                var existingTarget = weapon.ExplicitTargets[target.UniqueID];

                if (existingTarget != null)
                {
                    // Force confirms without checks; otherwise both the queued entry and the
                    // incoming target must still be valid for this weapon, else the stale entry is
                    // dropped.
                    if (force || (existingTarget.IsValid(weapon) && target.IsValid(weapon)))
                    {
                        weapon.ExplicitTargets.SetConfirmed(existingTarget, true);
                    }
                    else
                    {
                        weapon.ExplicitTargets.RemoveTarget(existingTarget);
                    }
                }
                else if (force || target.IsValid(weapon))
                {
                    // A new target is always enqueued with true as the second argument, whatever
                    // Append holds, because replace mode has already cleared the confirmed targets
                    // above.
                    weapon.ExplicitTargets.EnqueueTarget(target, true, true, true);
                }
            }
        }
    }
}
