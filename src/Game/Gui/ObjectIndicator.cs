using System;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Simulation;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling.Input;
using Halfling.Timing;

namespace Garvetix.Game.Gui;

/// <summary>
/// The on-screen marker of one ObjectIndicatorSource: its icon at the object's place on the
/// screen, or, when the object is off screen, pulled in to the edge with an arrow pointing toward
/// it. It shows the source's text beside it, pulses while the source asks for it, and plays a ping
/// when GameGui tells it to. Clicking it hands the click to the source.
/// </summary>
internal class ObjectIndicator : Button, IComparable<ObjectIndicator>
{
    private readonly GameGui _gui;
    private readonly Label _textLabel;
    private Direction _arrowDirection;
    private Time? _pingStart;

    public ObjectIndicatorSource Source { get; }

    public ObjectIndicatorRules Rules => _gui.Game.Rules.GameGui.ObjectIndicators;

    /// <summary>
    /// True while the object lies outside the screen and the indicator sits at its edge.
    /// </summary>
    public bool IsOffScreen { get; private set; }

    public ObjectIndicator(GameGui gui, ObjectIndicatorSource source)
        : base((Button)null)
    {
        _gui = gui ?? throw new ArgumentNullException(nameof(gui));
        Source = source ?? throw new ArgumentNullException(nameof(source));

        StateNormalNineSlice.Flags = NineSliceFlags.None;
        StateHighlightedNineSlice.Flags = NineSliceFlags.None;
        StatePressedNineSlice.Flags = NineSliceFlags.None;
        StateDisabledNineSlice.Flags = NineSliceFlags.None;

        Components.Add(new WidgetDelegatedRenderer(OnRender, this));

        _textLabel = new Label();
        _textLabel.InputBlockMode = InputBlockMode.None;
        _textLabel.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
        _textLabel.TextRenderer.XmlFormatting = true;
        _textLabel.TextRenderer.HAlignment = HAlignment.Center;
        _textLabel.TextRenderer.VAlignment = VAlignment.Top;
        _textLabel.TextRenderer.OversizeMode = OversizeMode.GrowFont;
        _textLabel.TextRenderer.Clip = false;
        _textLabel.AutoSize.AutoWidthMode = AutoSizeMode.OnlyGrow;
        _textLabel.AutoSize.AutoHeightMode = AutoSizeMode.OnlyGrow;
        _textLabel.AutoSize.Anchor = new Vector2(0.5f, 0f);
        Components.Add(new WidgetSingleChild<Label>(this, _textLabel));

        Clicked += (_, _) => Source.OnClicked();
        ConfigureAltClick(Inputs.General.UIFocusClick, (_, _) => Source.OnFocusClicked());
    }

    /// <summary>
    /// Places the indicator for this frame. <paramref name="uiLoc"/> is the object's place in UI
    /// space, which lies outside <paramref name="screenRect"/> when <paramref name="offScreen"/> is
    /// set; the indicator is then kept inside the screen and clear of the GUI's blockers.
    /// </summary>
    public void Update(Vector2 uiLoc, float uiSize, Rect screenRect, RotRect worldViewRect, bool offScreen,
        bool allowInteractions)
    {
        IsOffScreen = offScreen;
        Vector2 loc = uiLoc;
        if (offScreen)
        {
            Vector2 viewCenter = screenRect.Center;
            _arrowDirection = viewCenter.DirectionTo(uiLoc);
            // The edge point is found on the screen rect shrunk by the indicator's distance from
            // the edge, so the whole indicator and its arrow stay visible.
            Rect inner = screenRect.Inflate(-Rules.OffScreenDistFromEdge - uiSize / 2f);
            Segment toObject = new Segment(ref viewCenter, ref uiLoc);
            Segment? crossing = inner.FindIntersection(ref toObject);
            if (crossing.HasValue)
            {
                Segment found = crossing.Value;
                loc = uiLoc.FindClosest(ref found.Point1, ref found.Point2);
            }
            _gui.AdjustShipIndicatorLocation(ref loc, viewCenter);
        }

        Vector2 size = new Vector2(uiSize, uiSize);
        Rect = Rect.CenteredOn(ref loc, ref size);

        SelfInputActive = allowInteractions && Source.AllowInteractions;

        string text = IsMouseOver ? Source.GetMouseoverText() : Source.GetNonMouseoverText();
        if (offScreen && Source.ShowDistance)
        {
            // Off screen, the distance from the middle of the view tells how far the object is.
            float distance = worldViewRect.Center.DistanceTo(Source.WorldLocation) - Source.WorldRadius;
            string distText = Localization.Strings.FormatText("Hud/IndicatorDistFmt", Mathx.Max(distance, 0f) / 1000f);
            text = string.IsNullOrEmpty(text) ? distText : text + "\n" + distText;
        }
        _textLabel.SelfActive = !string.IsNullOrEmpty(text);
        if (_textLabel.SelfActive)
        {
            _textLabel.Text = text;
            _textLabel.TextRenderer.Color = Source.TextColor;
            _textLabel.Location = new Vector2(uiSize / 2f, uiSize + Rules.TextOffset);
        }
    }

    /// <summary>
    /// Starts the ping animation. <paramref name="playSound"/> plays the ping sound (the enemy one
    /// for enemies); <paramref name="autoSlow"/> slows the game to the speed set in
    /// Settings.AutoSlowWhenEnemySpotted, or pauses it when that speed is zero.
    /// </summary>
    public void ShowPing(bool playSound, bool autoSlow)
    {
        _pingStart = App.Clock.Time;
        if (playSound)
        {
            ISoundEffect sound = Source.IsEnemy ? Rules.EnemyPingSound : Rules.PingSound;
            App.Audio.Play(sound, AudioGroups.Interface);
        }
        if (autoSlow)
        {
            GameRoot game = _gui.Game;
            float slowTo = Settings.AutoSlowWhenEnemySpotted;
            if (slowTo <= 0f)
            {
                if (!game.Sim.IsPaused.Displayed)
                    game.NetManager.EnqueueInput(new MPSetPausedInput(true));
            }
            else if (!float.IsInfinity(slowTo) && game.Sim.ClockScale.Displayed > slowTo)
            {
                game.NetManager.EnqueueInput(new MPSetClockScaleInput(slowTo));
            }
        }
    }

    /// <summary>
    /// Indicators draw in order of their source's Sort, lowest first, so the highest is on top;
    /// the tiebreaker keeps the order stable between frames.
    /// </summary>
    public int CompareTo(ObjectIndicator other)
    {
        if (other == null)
            return 1;
        int cmp = Source.Sort.CompareTo(other.Source.Sort);
        return cmp != 0 ? cmp : Source.SortTiebreaker.CompareTo(other.Source.SortTiebreaker);
    }

    private void OnRender(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
    {
        // A source whose object left the sim since the indicators were updated draws nothing; its
        // indicator goes at the next update.
        if (Source.Sim == null)
            return;
        Time now = App.Clock.Time;
        Color color = Source.Color;
        Vector2 center = uiScreenRect.Center;

        if (Source.ShowPulse && Rules.PulseSprite != null)
        {
            // The pulse grows and fades over each interval, then starts again.
            float t = ((float)now % Rules.PulseInterval) / Rules.PulseInterval;
            Range<float> scaleRange = Source.HasCustomIcon ? Rules.CustomIconPulseScaleRange : Rules.PulseScaleRange;
            DrawSprite(gfx, Rules.PulseSprite, center, uiScreenRect.Size * Mathx.Lerp(scaleRange, t),
                new Color(color.R, color.G, color.B, color.A * Mathx.Lerp(Rules.PulseAlphaRange, t)) * colorScale);
        }

        if (_pingStart is Time pingStart)
        {
            float t = (float)(now - pingStart) / Rules.PingDuration;
            if (t >= 1f)
            {
                _pingStart = null;
            }
            else if (Rules.PingSprite != null)
            {
                DrawSprite(gfx, Rules.PingSprite, center, uiScreenRect.Size * Mathx.Lerp(Rules.PingScaleRange, t),
                    new Color(color.R, color.G, color.B, color.A * Mathx.Lerp(Rules.PingAlphaRange, t)) * colorScale);
            }
        }

        if (Source.HasCustomIcon)
        {
            Source.DrawCustomIcon(gfx, pixelRect, uiScreenRect, colorScale, InputState);
        }
        if (Source.HasDefaultIcon)
        {
            Source.GetIcons(out ISprite normal, out ISprite highlighted, out ISprite pressed);
            ISprite icon = StateIndex switch
            {
                1 => highlighted,
                2 => pressed,
                _ => normal,
            };
            if (icon != null)
            {
                var vertex = new Vector2P2C4(uiScreenRect.TopLeftCorner, uiScreenRect.BottomRightCorner, color * colorScale);
                vertex.Rotate(Source.IconRotation, center);
                icon.Draw(gfx, default, vertex);
            }
        }

        if (IsOffScreen && Rules.ArrowSprite != null)
        {
            // The arrow sits beyond the icon on the side facing the object.
            Vector2 arrowSize = Rules.ArrowSprite.Size;
            Vector2 arrowCenter = center + _arrowDirection.ToVector2() * (uiScreenRect.Width / 2f + Rules.ArrowDistFromEdge);
            var vertex = new Vector2P2C4(arrowCenter - arrowSize / 2f, arrowCenter + arrowSize / 2f, Source.ArrowColor * colorScale);
            vertex.Rotate(_arrowDirection, arrowCenter);
            Rules.ArrowSprite.Draw(gfx, default, vertex);
        }
    }

    private static void DrawSprite(GraphicsManager gfx, ISprite sprite, Vector2 center, Vector2 size, Color color)
    {
        gfx.SetToMaterial(sprite);
        gfx.Draw(new Quad(Rect.CenteredOn(ref center, ref size), color));
    }
}
