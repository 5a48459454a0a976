/*
 * Keeps an ordered queue of targets for one weapon, where each entry carries a confirmed flag and
 * a displayed flag, and the first confirmed or first displayed entry counts as the current one.
 * All inserts and removals go through InsertTarget and RemoveTarget, which keep the list and the
 * ID dictionary in step. After each change the manager recomputes whether the first displayed
 * target is retargetable and tells the ship's weapon manager when that changes. It also mirrors
 * the first confirmed target into ship metadata, so OnPartAttaching can restore it. GetTargetInfo
 * turns displayed targets into overlay entries and chained lines, and ReadFrom and WriteTo persist
 * only confirmed targets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Garvetix.Simulation.Overlays;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

internal class TargetManager : Weapon.ITargetManagerMembers, IEnumerable<WeaponTarget>, IEnumerable
{
    /// <summary>
    /// List order matters: it decides the current confirmed and displayed targets and the order in
    /// which target lines are chained.
    /// </summary>
    private readonly List<WeaponTarget> _targets = new();
    /// <summary>
    /// Lookup by UniqueID; InsertTarget uses Dictionary.Add, so inserting a second target with an
    /// ID already present throws.
    /// </summary>
    private readonly Dictionary<CommandID, WeaponTarget> _targetsByID = new();
    /// <summary>
    /// Last value computed by RefreshHasRetargetableExplicitTargetDisplayed; it is compared against
    /// the new value so the weapon manager gets one gained or lost call per change, and it is read
    /// on attach and detach.
    /// </summary>
    private bool _hasRetargetableExplicitTargetDisplayed;

    public Weapon Weapon { get; }
    public Ship Ship => Weapon.Ship;
    public SimRoot Sim => Weapon.Sim;

    public int Count => _targets.Count;
    /// <summary>
    /// These counts and checks scan the whole list on every call.
    /// </summary>
    public int ConfirmedCount => _targets.Count(t => t.IsConfirmed);
    public int DisplayedCount => _targets.Count(t => t.IsDisplayed);

    public bool HasConfirmed => _targets.Any(t => t.IsConfirmed);
    public bool HasDisplayed => _targets.Any(t => t.IsDisplayed);

    public WeaponTarget this[int index] => _targets[index];

    /// <summary>
    /// Returns null for an unknown ID, unlike RemoveTarget(CommandID), which throws.
    /// </summary>
    public WeaponTarget? this[CommandID id]
    {
        get
        {
            _targetsByID.TryGetValue(id, out WeaponTarget? target);
            return target;
        }
    }

    /// <summary>
    /// First confirmed target in list order, or null when none is confirmed;
    /// RefreshSelfTargetMetadata saves this one.
    /// </summary>
    public WeaponTarget? CurConfirmedTarget
    {
        get
        {
            for (int i = 0; i < _targets.Count; i++)
            {
                WeaponTarget target = _targets[i];
                if (target.IsConfirmed)
                {
                    return target;
                }
            }

            return null;
        }
    }

    public WeaponTarget? CurDisplayedTarget
    {
        get
        {
            for (int i = 0; i < _targets.Count; i++)
            {
                WeaponTarget target = _targets[i];
                if (target.IsDisplayed)
                {
                    return target;
                }
            }

            return null;
        }
    }

    public IEnumerable<WeaponTarget> ConfirmedTargets => _targets.Where(t => t.IsConfirmed);
    public IEnumerable<WeaponTarget> DisplayedTargets => _targets.Where(t => t.IsDisplayed);

    public TargetManager(Weapon weapon)
    {
        if(weapon is null)
        {
            throw new ArgumentNullException(nameof(weapon));
        }

        Weapon = weapon;
    }

    /// <summary>
    /// A confirmed target goes right after the last confirmed entry; for example, in [C1, C2, D1]
    /// with C1 and C2 confirmed, FindLastIndex returns 1 and the new target lands at index 2. With
    /// no confirmed entries, -1 + 1 puts it at the front. An unconfirmed target always goes at the
    /// end.
    /// </summary>
    public void EnqueueTarget(WeaponTarget target, bool append, bool confirmed, bool refreshSelfTargetMetadata = true)
    {
        if(confirmed)
        {
            if(!append)
            {
                // Passes false so the metadata refresh waits for InsertTarget, which runs it only
                // when refreshSelfTargetMetadata is true.
                ClearConfirmed(false);
            }

            int index = _targets.FindLastIndex(t => t.IsConfirmed) + 1;
            InsertTarget(index, target, confirmed, refreshSelfTargetMetadata);
        }
        else
        {
            if(!append)
            {
                // Replacing unconfirmed targets only hides existing entries; it does not remove
                // them, and their confirmed flags stay as they are.
                SetAllDisplayed(false);
            }

            InsertTarget(_targets.Count, target, confirmed, refreshSelfTargetMetadata);
        }
    }

    /// <summary>Inserts the target at the specified index.</summary>
    public void InsertTarget(int index, WeaponTarget target, bool confirmed, bool refreshSelfTargetMetadata = true)
    {
        if(target is null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        _targets.Insert(index, target);
        _targetsByID.Add(target.UniqueID, target);

        IWeaponTarget weaponTarget = target;
        // Every inserted target starts out displayed, whatever the confirmed argument is.
        weaponTarget.IsDisplayed = true;
        weaponTarget.IsConfirmed = confirmed;
        RefreshHasRetargetableExplicitTargetDisplayed();

        // Only confirmed targets can change the saved self-target, so unconfirmed inserts skip the
        // refresh.
        if(confirmed && refreshSelfTargetMetadata)
        {
            RefreshSelfTargetMetadata();
        }
    }

    /// <summary>Inserts the target just before the specified target.</summary>
    public void InsertTargetBefore(WeaponTarget target, WeaponTarget beforeTarget, bool confirmed, bool refreshSelfTargetMetadata = true)
    {
        if(beforeTarget is null)
        {
            throw new ArgumentNullException(nameof(beforeTarget));
        }

        // A beforeTarget that is missing from the queue raises InvalidOperationException rather
        // than inserting at -1.
        int index = _targets.IndexOf(beforeTarget);
        if(index < 0)
        {
            throw new InvalidOperationException("The specified 'beforeTarget' is not in the target queue.");
        }

        InsertTarget(index, target, confirmed, refreshSelfTargetMetadata);
    }

    /// <summary>Inserts the target just after the specified target.</summary>
    public void InsertTargetAfter(WeaponTarget target, WeaponTarget afterTarget, bool confirmed, bool refreshSelfTargetMetadata = true)
    {
        if(afterTarget is null)
        {
            throw new ArgumentNullException(nameof(afterTarget));
        }

        int index = _targets.IndexOf(afterTarget);
        if(index < 0)
        {
            throw new InvalidOperationException("The specified 'afterTarget' is not in the target queue.");
        }

        InsertTarget(index + 1, target, confirmed, refreshSelfTargetMetadata);
    }

    public void RemoveTarget(WeaponTarget target, bool refreshSelfTargetMetadata = true)
    {
        if(target is null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        // Removing a target that is not queued leaves the list and the dictionary unchanged.
        _targets.Remove(target);
        _targetsByID.Remove(target.UniqueID);
        RefreshHasRetargetableExplicitTargetDisplayed();

        // The removed target keeps its flags, so IsConfirmed here still reports whether it was
        // confirmed before removal.
        if(target.IsConfirmed && refreshSelfTargetMetadata)
        {
            RefreshSelfTargetMetadata();
        }
    }

    public void RemoveTarget(CommandID id, bool refreshSelfTargetMetadata = true)
    {
        // The dictionary indexer throws KeyNotFoundException for an unknown ID.
        RemoveTarget(_targetsByID[id], refreshSelfTargetMetadata);
    }

    public void RemoveTarget(Part target, bool refreshSelfTargetMetadata = true)
    {
        if(target is null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        // Matches by reference through the object cast; First throws InvalidOperationException if
        // no queued target points at this part.
        WeaponTarget weaponTarget = _targets.First(t => (object)t.Target == target);
        RemoveTarget(weaponTarget, refreshSelfTargetMetadata);
    }

    public void Clear(bool refreshSelfTargetMetadata = true)
    {
        // Walks backward so each removal does not shift the indices still to be visited.
        for(int i = _targets.Count - 1; i >= 0; i--)
        {
            RemoveTarget(_targets[i], refreshSelfTargetMetadata);
        }
    }

    public void ClearConfirmed(bool refreshSelfTargetMetadata = true)
    {
        for(int i = _targets.Count - 1; i >= 0; i--)
        {
            WeaponTarget target = _targets[i];
            if(target.IsConfirmed)
            {
                RemoveTarget(target, refreshSelfTargetMetadata);
            }
        }
    }

    /// <summary>
    /// Always refreshes metadata, because it calls RemoveTarget with the default argument.
    /// </summary>
    public void ClearDisplayed()
    {
        for(int i = _targets.Count - 1; i >= 0; i--)
        {
            WeaponTarget target = _targets[i];
            if(target.IsDisplayed)
            {
                RemoveTarget(target);
            }
        }
    }

    /// <summary>
    /// Skips metadata refresh, so the saved self-target stays as it is until a later refresh.
    /// </summary>
    public void CullInvalid()
    {
        for(int i = _targets.Count - 1; i >= 0; i--)
        {
            WeaponTarget target = _targets[i];
            if(!target.IsValid(Weapon))
            {
                RemoveTarget(target, refreshSelfTargetMetadata: false);
            }
        }
    }

    /// <summary>
    /// Only setting confirmed to true triggers a metadata refresh; unconfirming does not.
    /// </summary>
    public void SetConfirmed(WeaponTarget target, bool confirmed, bool refreshSelfTargetMetadata = true)
    {
        if(target is null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        IWeaponTarget weaponTarget = target;
        weaponTarget.IsConfirmed = confirmed;

        if(confirmed && refreshSelfTargetMetadata)
        {
            RefreshSelfTargetMetadata();
        }
    }

    /// <summary>
    /// The displayed flag decides the current displayed target, so the retargetable state is
    /// recomputed after each change.
    /// </summary>
    public void SetDisplayed(WeaponTarget target, bool displayed)
    {
        if(target is null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        IWeaponTarget weaponTarget = target;
        weaponTarget.IsDisplayed = displayed;
        RefreshHasRetargetableExplicitTargetDisplayed();
    }

    public void SetAllConfirmed(bool confirmed)
    {
        // When confirming, each call may refresh metadata, so a queue of n targets does up to n
        // refreshes.
        for(int i = _targets.Count - 1; i >= 0; i--)
        {
            SetConfirmed(_targets[i], confirmed);
        }
    }

    public void SetAllDisplayed(bool displayed)
    {
        for(int i = _targets.Count - 1; i >= 0; i--)
        {
            SetDisplayed(_targets[i], displayed);
        }
    }

    public IEnumerator<WeaponTarget> GetEnumerator() => _targets.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool HasTarget(Part target)
    {
        if(target is null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        return _targets.Any(t => (object)t.Target == target);
    }

    public WeaponTarget GetWeaponTarget(Part part)
    {
        if(part is null)
        {
            throw new ArgumentNullException(nameof(part));
        }

        return _targets.First(t => (object)t.Target == part);
    }

    /// <summary>
    /// Merges this weapon's displayed targets into shared dictionaries. Each key stores the latest
    /// PlayerTimeGiven, so overlays with identical target and visuals that come from several
    /// weapons or entries collapse into one entry.
    /// </summary>
    public void GetTargetInfo(
        Dictionary<TargetOverlayInfo, Time> targets,
        IDictionary<TargetLineOverlayInfo, Time> targetLines, bool isWholeShip)
    {
        // Nothing is added when this weapon's rules hide explicit targets.
        if(!Weapon.Rules.ShowExplicitTarget)
        {
            return;
        }

        WeaponTarget? prev = null;
        foreach(WeaponTarget target in DisplayedTargets)
        {
            // Targets that no longer exist in the simulation are skipped and do not take part in
            // the line chain.
            if(!target.Target.ExistsInSim(Sim, false))
            {
                continue;
            }

            if(isWholeShip && Weapon.Rules.IsWholeShipTargetInfoSuppressed(Weapon.Ship, target.Target))
            {
                continue;
            }

            // Each visual takes the weapon's override where one is set and otherwise the global
            // weapon-target default.
            var targetOverlayInfo = new TargetOverlayInfo(
                target.Target,
                Weapon.Rules.OverrideTargetNineSlice ?? GameApp.Rules.Commands.WeaponTarget.TargetNineSlice,
                Weapon.Rules.OverrideTargetCircle ?? GameApp.Rules.Commands.WeaponTarget.TargetCircle,
                Weapon.Rules.OverrideReticleSprite ?? GameApp.Rules.Commands.WeaponTarget.ReticleSprite);

            // Keeps the newer time when this key is already present.
            if(!targets.TryGetValue(targetOverlayInfo, out Time time) || target.PlayerTimeGiven > time)
            {
                targets[targetOverlayInfo] = target.PlayerTimeGiven;
            }

            // The first line runs from the weapon to the first target and each later line runs
            // from the previous shown target, so skipped targets do not leave gaps in the chain.
            Segment segment = prev is not null ? new Segment(prev.Target.WorldCenter, target.Target.WorldCenter) : new Segment(Weapon.WorldLocation, target.Target.WorldCenter);
            var targetLineOverlayInfo = new TargetLineOverlayInfo(segment, Weapon.Rules.OverrideTargetLine ?? GameApp.Rules.Commands.WeaponTarget.TargetLine);
            if(!targetLines.TryGetValue(targetLineOverlayInfo, out time) || target.PlayerTimeGiven > time)
            {
                targetLines[targetLineOverlayInfo] = target.PlayerTimeGiven;
            }

            prev = target;
        }
    }

    /// <summary>
    /// Each stored target is enqueued as confirmed and appended, which keeps the saved order; each
    /// enqueue also refreshes metadata.
    /// </summary>
    public void ReadFrom(GenericSerialReader reader)
    {
        if(reader is null)
        {
            throw new ArgumentNullException(nameof(reader));
        }

        foreach(WeaponTarget target in reader.Read<WeaponTarget[]>())
        {
            EnqueueTarget(target, true, true);
        }
    }

    /// <summary>
    /// Only confirmed targets are written, so targets that are displayed but not confirmed are not
    /// saved.
    /// </summary>
    public void WriteTo(GenericSerialWriter writer)
    {
        if(writer is null)
        {
            throw new ArgumentNullException(nameof(writer));
        }

        var confirmedTargets = new List<WeaponTarget>(ConfirmedTargets);
        writer.Write(confirmedTargets);
    }

    /// <summary>
    /// Re-registers a retargetable displayed target with the new ship's weapon manager, then
    /// restores any target saved in ship metadata under the key of this part plus rules ID.
    /// </summary>
    void Weapon.ITargetManagerMembers.OnPartAttaching(Ship ship)
    {
        if(_hasRetargetableExplicitTargetDisplayed)
        {
            TargetManager.IWeaponManagerMembers weaponManager = ship.Weapons;
            weaponManager.OnWeaponGainedExplicitTargetDisplayed();
        }

        if(Weapon.Rules.SaveSelfTargetPartCategories is not null)
        {
            var key = (new PartSaveData(Weapon.Part), Weapon.Rules.ID);
            if(ship.Metadata.WeaponSelfTargets.TryGetValue(key, out PartSaveData targetPart))
            {
                Part? part = ship.Parts.GetExactPart(targetPart, PartRectType.Normal);
                // The saved part must resolve on this ship and still fall into a saved category;
                // otherwise nothing is restored.
                if(part is not null && part.Ship == ship && Weapon.Rules.ShouldSaveSelfTargetPartCategories(part))
                {
                    // Restored targets get CommandID(default, Int32.MaxValue), and append false
                    // makes them replace any current confirmed targets.
                    var target = new WeaponTarget(Weapon, part, new CommandID(default, Int32.MaxValue), true);
                    EnqueueTarget(target, false, true, true);
                }
            }
        }

        if(Weapon.Rules.SaveShipRelativeTargets)
        {
            var key = (new PartSaveData(Weapon.Part), Weapon.Rules.ID);
            if(ship.Metadata.WeaponShipRelativeTargets.TryGetValue(key, out Halfling.Geometry.Vector2 targetShipLoc))
            {
                var shipLocTarget = new ShipRelativeTarget(Weapon.Part, targetShipLoc);
                var target = new WeaponTarget(Weapon, shipLocTarget, new CommandID(default, Int32.MaxValue), true);
                EnqueueTarget(target, false, true, true);
            }
        }
    }

    /// <summary>
    /// Undoes the registration made on attach or by the refresh method, so the ship's count of
    /// weapons with displayed targets stays balanced.
    /// </summary>
    void Weapon.ITargetManagerMembers.OnPartDetached(Ship ship)
    {
        if(_hasRetargetableExplicitTargetDisplayed)
        {
            TargetManager.IWeaponManagerMembers weaponManager = ship.Weapons;
            weaponManager.OnWeaponLostExplicitTargetDisplayed();
        }
    }

    /// <summary>
    /// True only when the weapon is on a ship, some target is displayed, and the rules allow
    /// ship-wide retargeting for the first displayed target.
    /// </summary>
    private void RefreshHasRetargetableExplicitTargetDisplayed()
    {
        WeaponTarget? curTarget = _targets.FirstOrDefault(t => t.IsDisplayed);
        bool newHasRetargetable = Ship is not null &&
                                  curTarget is not null &&
                                  !Weapon.Rules.IsShipWideExplicitTargetingSuppressed(Ship, curTarget.Target);
        if(newHasRetargetable != _hasRetargetableExplicitTargetDisplayed)
        {
            _hasRetargetableExplicitTargetDisplayed = newHasRetargetable;
            if(Ship is not null)
            {
                if(newHasRetargetable)
                {
                    TargetManager.IWeaponManagerMembers weaponManager = Ship.Weapons;
                    weaponManager.OnWeaponGainedExplicitTargetDisplayed();
                }
                else
                {
                    TargetManager.IWeaponManagerMembers weaponManager = Ship.Weapons;
                    weaponManager.OnWeaponLostExplicitTargetDisplayed();
                }
            }
        }
    }

    /// <summary>
    /// Stores the first confirmed target when it is a qualifying part on this ship. Otherwise it
    /// removes the stored entry, but only when the stored part still resolves on the ship, so an
    /// entry whose part is not found is kept.
    /// </summary>
    private void RefreshSelfTargetMetadata()
    {
        if(Ship is null)
        {
            return;
        }

        var key = (new PartSaveData(Weapon.Part), Weapon.Rules.ID);
        if(CurConfirmedTarget?.Target is Part targetPart && targetPart.Ship == Ship && Weapon.Rules.ShouldSaveSelfTargetPartCategories(targetPart))
        {
            Ship.Metadata.WeaponSelfTargets[key] = new PartSaveData(targetPart);
        }
        else if(Ship.Metadata.WeaponSelfTargets.TryGetValue(key, out PartSaveData oldTarget))
        {
            if(Ship.Parts.GetExactPart(oldTarget, PartRectType.Normal) is not null)
            {
                Ship.Metadata.WeaponSelfTargets.Remove(key);
            }
        }

        // A ship-relative target is saved by ship location; any other current target removes the
        // saved location.
        if(Weapon.Rules.SaveShipRelativeTargets)
        {
            if(CurConfirmedTarget?.Target is ShipRelativeTarget shipLocTarget)
            {
                Ship.Metadata.WeaponShipRelativeTargets[key] = shipLocTarget.ShipLoc;
            }
            else
            {
                Ship.Metadata.WeaponShipRelativeTargets.Remove(key);
            }
        }
    }

    /// <summary>
    /// Callbacks on the ship's weapon manager, which is reached by casting Ship.Weapons, for
    /// weapons that gain or lose a retargetable displayed target.
    /// </summary>
    public interface IWeaponManagerMembers
    {
        void OnWeaponGainedExplicitTargetDisplayed();
        void OnWeaponLostExplicitTargetDisplayed();
    }

    /// <summary>
    /// Writable view of a target's flags; the manager sets IsConfirmed and IsDisplayed only through
    /// it.
    /// </summary>
    public interface IWeaponTarget
    {
        bool IsConfirmed { get; set; }
        bool IsDisplayed { get; set; }
    }
}
