/*
 * Exposes an on/off toggle that follows direct control of the ship. A static per-ship list is
 * filled when parts attach and emptied when they detach, so the ship-level activation and
 * deactivation calls can reach each toggle on that ship. Without a weapon, the toggle simply
 * mirrors activation. With a weapon, activation starts a fixed-update callback that sets the
 * toggle each tick from the weapon's direct-control state, and optionally its binding. The
 * callback stops once the confirmed command is no longer direct control.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts.Logic;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "DirectControlToggle"),
 ReflectivePortableHashing(Explicit = true)]
internal class DirectControlToggleRules : PartComponentRules
{
    [Serialize(Optional = true), PortableHash]
    public ID<PartComponentRules>? Weapon;

    [Serialize(Optional = true), PortableHash]
    public bool RequireWeaponBindingPressed;

    public override PartComponent CreateComponent() => new DirectControlToggle(this);
}

internal class DirectControlToggle : PartComponent, IPartComponentToggle
{
    private Weapon _weapon;
    /// <summary>
    /// Tracks whether OnFixedUpdate is registered, so repeated activations do not register it twice
    /// and detaching knows to unregister it.
    /// </summary>
    private bool _fuEnabled;
    private bool p_isToggleOn;
    public DirectControlToggleRules Rules { get; }
    public event EventHandler<EventArgs> ToggleChanged;
    bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;
    public bool IsToggleOn
    {
        get => p_isToggleOn;
        // Raises ToggleChanged only when the value actually changes.
        private set
        {
            if (value != p_isToggleOn)
            {
                p_isToggleOn = value;
                ToggleChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public DirectControlToggle(DirectControlToggleRules rules) : base(rules)
    {
        Rules = rules;
    }

    protected sealed override void OnAddedToPart(Part part)
    {
        if (Rules.Weapon is { } weaponRules)
            _weapon = part.GetComponent<Weapon>(weaponRules);
    }

    protected sealed override void OnRemovedFromPart(Part part)
    {
        _weapon = null;
    }

    protected sealed override void OnPartAttached()
    {
        // Catches a part attached while direct control is already in effect, since the ship-wide
        // activation call would have run before this toggle was listed.
        if (Ship.Commands.CurConfirmedCommand is DirectControlCommand)
            OnDirectControlActivated();

        List<DirectControlToggle> toggles = s_shipToggles.GetValue(Ship, _ => new List<DirectControlToggle>());
        toggles.Add(this);
    }

    /// <summary>
    /// Throws if this toggle is missing from its ship's list, then forces the toggle off and drops
    /// any fixed-update callback.
    /// </summary>
    protected sealed override void OnPartDetaching()
    {
        if (!s_shipToggles.TryGetValue(Ship, out List<DirectControlToggle> toggles) || !toggles.Remove(this))
            throw new System.Exception("DirectControlToggle was not associated with a ship.");
        IsToggleOn = false;

        if (_fuEnabled)
        {
            Ship.Parts.UnregisterFixedUpdateCallback((int)PartFixedUpdatePriorities.DirectionalIndicators,
                OnFixedUpdate);
            _fuEnabled = false;
        }
    }

    private void OnDirectControlActivated()
    {
        if (Rules.Weapon is not null)
        {
            if (!_fuEnabled)
            {
                Ship.Parts.RegisterFixedUpdateCallback((int)PartFixedUpdatePriorities.DirectionalIndicators,
                    OnFixedUpdate);
                _fuEnabled = true;
            }
        }
        else
            IsToggleOn = true;
    }

    private void OnDirectControlDeactivated()
    {
        // Toggles tied to a weapon are left to their fixed-update callback.
        if (Rules.Weapon is null)
            IsToggleOn = false;
    }

    private void OnFixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
    {
        // The weapon's state is applied on this tick before the command check, so the last tick
        // still sets the toggle from the weapon.
        IsToggleOn = _weapon.IsUnderDirectControl &&
                     (!Rules.RequireWeaponBindingPressed || _weapon.IsDirectControlBindingPressed);

        if (Ship.Commands.CurConfirmedCommand is not DirectControlCommand)
        {
            Ship.Parts.UnregisterFixedUpdateCallback((int)PartFixedUpdatePriorities.DirectionalIndicators,
                OnFixedUpdate);
            _fuEnabled = false;
        }
    }

    /// <summary>
    /// Keyed weakly by ship, so the table does not keep a ship alive; each list holds the toggles
    /// on that ship's attached parts.
    /// </summary>
    private static readonly ConditionalWeakTable
                                <Ship, List<DirectControlToggle>> s_shipToggles = new();
    
    /// <summary>
    /// Fans activation out to every listed toggle of the ship. A ship with no toggles is ignored,
    /// and a null ship throws.
    /// </summary>
    public static void OnDirectControlActivated(Ship ship)
    {
        if (ship is null)
            throw new ArgumentNullException(nameof(ship));

        if (s_shipToggles.TryGetValue(ship, out List<DirectControlToggle> toggles))
        {
            for (int i = 0; i < toggles.Count; i++)
                toggles[i].OnDirectControlActivated();
        }
    }

    public static void OnDirectControlDeactivated(Ship ship)
    {
        if (ship is null)
            throw new ArgumentNullException(nameof(ship));

        if (s_shipToggles.TryGetValue(ship, out List<DirectControlToggle> toggles))
        {
            for (int i = 0; i < toggles.Count; i++)
                toggles[i].OnDirectControlDeactivated();
        }
    }
}
