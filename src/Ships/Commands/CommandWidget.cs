/*
 * Tracks the hover and press state of an on-screen handle attached to a Command, and picks the
 * sprite to draw from that state. Each Input call builds the hit rectangle from the sprite for the
 * state left by the previous call, then updates IsMouseOver and IsMouseDown, which GetSprite reads
 * on the next call. Subclasses supply the rotation and may override location, colour factor,
 * visibility and input handling. Reset clears both flags.
 */
using System;

using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Garvetix.Game.Multiplayer;
using Garvetix.Input;
using Garvetix.Simulation;

namespace Garvetix.Ships.Commands;

internal abstract partial class CommandWidget
{
    public CommandWidgetRules Rules { get; }
    public Command Command { get; }

    public bool IsMouseOver { get; private set; }
    public bool IsMouseDown { get; private set; }

    protected CommandWidget(CommandWidgetRules rules, Command command)
    {
        if (rules == null)
            throw new ArgumentNullException(nameof(rules));
        if (command == null)
            throw new ArgumentNullException(nameof(command));
        this.Rules = rules;
        this.Command = command;
    }

    public virtual bool ShouldShowWidget(bool widgetMode)
    {
        return widgetMode;
    }

    public virtual bool Input(float pixelToWorldScale, Vector2 origin, Vector2 worldMouseLoc,
        ref Command replacementCommand, bool alreadyReacted)
    {
        // If another widget already reacted, or the command input is held or was just released,
        // the widget drops its hover and press state and reports no reaction.
        if (alreadyReacted || Inputs.Game.Command || Inputs.Game.Command.WasReleased)
        {
            IsMouseOver = false;
            IsMouseDown = false;
            return false;
        }
        var rect = GetRect(GetSprite().Size, pixelToWorldScale, origin);
        // This reads IsMouseDown from the previous call, so it must run before the next line. On
        // the frame the click is released, hover survives only if this widget held the press.
        IsMouseOver = rect.Contains(worldMouseLoc) && !Inputs.General.UIClick && (!Inputs.General.UIClick.WasReleased || IsMouseDown);
        // A press starts only inside the rectangle. Once started, it lasts while the click is
        // held, even if the cursor leaves the rectangle.
        IsMouseDown = (Inputs.General.UIClick && IsMouseDown) || (Inputs.General.UIClick.WasPressed && rect.Contains(worldMouseLoc));
        return IsMouseOver || IsMouseDown;
    }

    public virtual void Reset()
    {
        IsMouseOver = false;
        IsMouseDown = false;
    }

    protected virtual Color GetColorFactor()
    {
        return Color.White;
    }

    private ISprite GetSprite()
    {
        // Pressed takes precedence over hover, so a held widget keeps its down sprite while the
        // cursor is outside it.
        if (IsMouseDown)
            return Rules.StateDownSprite;
        if (IsMouseOver)
            return Rules.StateOverSprite;
        return Rules.StateNoneSprite;
    }

    /// <summary>
    /// By default a widget stands where its command leads the ship (the origin of the next
    /// command); Rules.PixelOffset moves it from there on screen.
    /// </summary>
    protected virtual Vector2 GetWorldLocation(Vector2 origin) => Command.GetNextCommandOrigin(origin);
    protected abstract Direction GetWorldRotation(Vector2 origin);
}

[ReflectiveSerialization(Explicit = true)]
internal class CommandWidgetRules
{
    [Serialize] public ISprite StateNoneSprite;
    [Serialize] public ISprite StateOverSprite;
    [Serialize] public ISprite StateDownSprite;
    [Serialize(Optional = true)] public Vector2 PixelOffset;
    [Serialize(Optional = true)] public Vector2 MaxWorldSize;
    [Serialize(Optional = true)] public Vector2 MaxShipRelativeSize;
}
