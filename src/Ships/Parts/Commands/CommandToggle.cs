/*
 * Toggle that mirrors the ship's ability to execute commands. On attach it takes the current state
 * and subscribes to the gain and loss events, and on detach it unsubscribes.
 */
using System;
using Garvetix.Ships.Parts.Logic;

namespace Garvetix.Ships.Parts.Commands;

/// <summary>
/// Toggle that is <c>true</c> while a ship has command execution.
/// </summary>
internal class CommandToggle : PartComponent, IPartComponentToggle
{
    private bool p_isToggleOn;

    public CommandToggle(CommandToggleRules rules) : base(rules)
    {
        Rules = rules;
    }

    public event EventHandler<EventArgs>? ToggleChanged;

    public CommandToggleRules Rules { get; }

    public bool IsToggleOn
    {
        get => p_isToggleOn;
        private set
        {
            // Repeated gain or loss events cause no extra ToggleChanged.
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

    protected sealed override void OnPartAttached()
    {
        // The state is read before subscribing, so the toggle starts correct without waiting for
        // an event.
        IsToggleOn = Ship.Commands.CanExecuteCommands;
        Ship.Commands.CommandExecutionGained += OnCommandExecutionGained;
        Ship.Commands.CommandExecutionLost += OnCommandExecutionLost;
    }

    protected override void OnPartDetaching()
    {
        Ship.Commands.CommandExecutionGained -= OnCommandExecutionGained;
        Ship.Commands.CommandExecutionLost -= OnCommandExecutionLost;
    }

    private void OnCommandExecutionGained(object? sender, EventArgs e) => IsToggleOn = true;

    private void OnCommandExecutionLost(object? sender, EventArgs e) => IsToggleOn = false;
}
