/*
 * Toggle component whose state follows one buff on its part. It listens to the part's buff added,
 * updated and removed events. It is on when the buff is present with a value inside MinBuffValue
 * to MaxBuffValue inclusive, and that result is flipped when Invert is set.
 */
using System;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Logic;
using Halfling.Gui.Quick;

namespace Garvetix.Ships.Parts.Buffs;

/// <summary>
/// Toggles on or off depending on a part's buff level.
/// </summary>
internal class PartBuffToggle : PartComponent, IPartComponentToggle
{
    private bool p_isToggleOn;

    public PartBuffToggle(PartBuffToggleRules rules) : base(rules)
    {
        Rules = rules;
    }

    public event EventHandler<EventArgs>? ToggleChanged;

    public PartBuffToggleRules Rules { get; }

    public bool IsToggleOn
    {
        get => p_isToggleOn;
        private set
        {
            // Setting the same value returns early, so ToggleChanged fires only on real
            // transitions.
            if (value == p_isToggleOn)
            {
                return;
            }

            p_isToggleOn = value;
            ToggleChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The state is always current, so the anticipated value is the present one.
    /// </summary>
    bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;

    public override void DoExpandedDebugGui(QuickGui gui)
    {
        // Part.Buffs may be null, which is shown the same as the buff being absent.
        if (Part.Buffs != null && Part.Buffs.TryGetValue(Rules.BuffType, out var buffValue))
        {
            gui.Label($"<white>Buff Value:</white> {buffValue:0.0#} ({Rules.BuffType.BuffID})");
        }
        else
        {
            gui.Label($"<white>Buff Value:</white> NOT BUFFED ({Rules.BuffType.BuffID})");
        }
    }

    protected override void OnAddedToPart(Part part)
    {
        part.BuffAdded += OnBuffsUpdated;
        part.BuffUpdated += OnBuffsUpdated;
        part.BuffRemoved += OnBuffsUpdated;
        // Evaluate the initial toggle state against the part's current buffs.
        OnBuffsUpdated(Rules.BuffType, 0);
    }

    protected override void OnRemovedFromPart(Part part)
    {
        part.BuffAdded -= OnBuffsUpdated;
        part.BuffUpdated -= OnBuffsUpdated;
        part.BuffRemoved -= OnBuffsUpdated;
    }

    private void OnBuffsUpdated(BuffType buffType, float v)
    {
        // Events for other buff types are ignored, and the passed value is unused; the current
        // value is read from Part.Buffs instead.
        if (buffType == Rules.BuffType)
        {
            var conditionsMet = Part.Buffs != null &&
                                Part.Buffs.TryGetValue(Rules.BuffType, out var buffValue) &&
                                buffValue >= Rules.MinBuffValue &&
                                buffValue <= Rules.MaxBuffValue;
            // With Min 1, Max left at infinity and Invert false, a value of 0.5 gives off; with
            // Invert true, an unbuffed part is on.
            IsToggleOn = conditionsMet != Rules.Invert;
        }
    }
}
