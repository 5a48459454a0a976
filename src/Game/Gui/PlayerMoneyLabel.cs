/*
 * Shows the local player's money plus DisplayDelta on a label. Each frame before drawing,
 * OnBeforeFrameDraw counts the shown value toward the target over a fixed half second, and
 * restarts the count from the shown value whenever the target changes. It then prefixes any
 * anticipated gain or cost, where callers can add a one-frame amount through
 * AddOneFrameAnticipated. Next it picks the text colour, which Flash can force to the insufficient
 * colour for a set number of blinks. Finally it drives the looping tick sounds and fades the label
 * while the mouse is over the miniview.
 */
using System;
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling;
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Timing;

namespace Garvetix.Game.Gui;

internal class PlayerMoneyLabel : global::Halfling.Gui.Label
{
    public GameRoot Game { get; }

    /// <summary>
    /// When set, this formats the counted value in place of the default money string. The
    /// anticipated prefix is still added before it.
    /// </summary>
    public Func<int, string>? OverrideTextFormat { get; set; }

    public int AnticipatedFontSize { get; set; }

    public int DisplayDelta { get; set; }

    private Time _prevMoneyTime = Time.MinValue;
    private const float LERP_DURATION = 0.5f;
    private const float ALPHA_SPEED = 4f;
    private int? _prevMoney;
    private int? _newMoney;

    private SoundInstance? _tickUpSound;
    private SoundInstance? _tickDownSound;

    /// <summary>
    /// Accumulates until the next draw, which shows it once and resets it to zero, so callers must
    /// add it again on every frame it should appear.
    /// </summary>
    private int _oneFrameAnticipated;

    private Time _flashTime;
    private int _flashCount;
    private Time _flashInterval;

    public PlayerMoneyLabel(GameRoot game)
    {
        Game = game ?? throw new ArgumentNullException(nameof(game));
        TextRenderer.XmlFormatting = true;
        ToolTips.TextProvider = (Halfling.Gui.Components.Text.ITextProvider)Strings.KeyString("Hud/MoneyTip");

        BeforeFrameDraw += OnBeforeFrameDraw;
    }

    public void AddOneFrameAnticipated(int delta)
    {
        _oneFrameAnticipated += delta;
    }

    /// <summary>
    /// Restarts blinking from now, replacing any flash already in progress.
    /// </summary>
    public void Flash(int flashCount, Time flashInterval)
    {
        _flashTime = App.Clock.Time;
        _flashCount = flashCount;
        _flashInterval = flashInterval;
    }

    private void OnBeforeFrameDraw(object? sender, EventArgs e)
    {
        // The count always lasts LERP_DURATION seconds, whatever the size of the change.
        double lerp = Mathx.InverseLerp((float)_prevMoneyTime, (float)(_prevMoneyTime + (Time)LERP_DURATION), (float)App.Clock.Time);
        int currentMoney = Game.LocalPlayerMoney + DisplayDelta;
        // Null fields are seeded from the current money on the first frame, so no count plays at
        // start.
        int money = (int)Mathx.Lerp(_prevMoney ?? (_prevMoney = currentMoney)!.Value, _newMoney ?? (_newMoney = currentMoney)!.Value, lerp);
        if (currentMoney != _newMoney)
        {
            // A change during a count restarts it from the value currently shown.
            _prevMoney = money;
            _prevMoneyTime = App.Clock.Time;
            _newMoney = currentMoney;
        }
        Text = OverrideTextFormat?.Invoke(money) ?? money.ToXmlMoneyString();
        // Example: an anticipated delta of −50 plus 20 added this frame gives −30, shown as "-30"
        // in the small bad style before the amount. A positive sum gets a "+" in the refund
        // colour, and zero adds no prefix.
        int sumAnticipated = Game.LocalPlayerState.AnticipatedMoneyDelta + _oneFrameAnticipated;
        if (sumAnticipated > 0)
        {
            Text = $"{WidgetRules.Instance.MoneyRefundTextColor.FormatWithXml($"<s{AnticipatedFontSize}>+{sumAnticipated}</s{AnticipatedFontSize}> ")}{Text}";
        }
        else if (sumAnticipated < 0)
        {
            Text = $"<s{AnticipatedFontSize}><bad>{sumAnticipated}</bad></s{AnticipatedFontSize}> {Text}";
        }
        _oneFrameAnticipated = 0;
        // While blinks remain, the on phase of each interval uses the insufficient colour.
        // Otherwise the colour depends on the sign of the value being shown, not on the target.
        if (_flashCount > 0 && Mathx.Blink((float)(App.Clock.Time - _flashTime), (float)_flashInterval, (float)_flashInterval, _flashCount) > 0.5f)
        {
            TextRenderer.Color = WidgetRules.Instance.InsufficientMoneyTextColor;
        }
        else
        {
            TextRenderer.Color = money >= 0 ? WidgetRules.Instance.MoneyTextColor : WidgetRules.Instance.InsufficientMoneyTextColor;
        }
        // The looping sound follows the direction the shown value still has to move, and stops
        // once it reaches the target.
        if (currentMoney > money)
        {
            PlayTickUpSound();
        }
        else if (currentMoney < money)
        {
            PlayTickDownSound();
        }
        else
        {
            StopTickSounds();
        }
        if (Game.Gui.Miniview.IsMouseOver)
        {
            // Alpha changes by 4 per second, clamped to the range 0 to 1, so fading takes a
            // quarter second.
            RenderSettings.ColorScale = new Halfling.Graphics.Color(1f, 1f, 1f, Mathx.Max(RenderSettings.ColorScale.A - (float)App.Clock.DeltaTime * ALPHA_SPEED, 0f));
        }
        else
        {
            RenderSettings.ColorScale = new Halfling.Graphics.Color(1f, 1f, 1f, Mathx.Min(RenderSettings.ColorScale.A + (float)App.Clock.DeltaTime * ALPHA_SPEED, 1f));
        }
    }

    /// <summary>
    /// Runs every frame while counting up. The null check keeps a single loop, and the field is
    /// cleared once the sound stops so a later count can start it again.
    /// </summary>
    private async void PlayTickUpSound()
    {
        if (_tickDownSound != null)
            _tickDownSound.Loop = false;
        if (_tickUpSound == null)
        {
            _tickUpSound = App.Audio.Play(GameApp.Rules.Game.GameGui.MoneyTickUpSound, Game.Gui.InterfaceAudioGroup, loop: true);
            if (_tickUpSound != null)
                await _tickUpSound.UntilStopped();
            _tickUpSound = null;
        }
    }

    private async void PlayTickDownSound()
    {
        if (_tickUpSound != null)
            _tickUpSound.Loop = false;
        if (_tickDownSound == null)
        {
            _tickDownSound = App.Audio.Play(GameApp.Rules.Game.GameGui.MoneyTickDownSound, AudioGroups.Interface, loop: true);
            if (_tickDownSound != null)
                await _tickDownSound.UntilStopped();
            _tickDownSound = null;
        }
    }

    /// <summary>
    /// Disabling looping lets each sound end after its current play instead of stopping abruptly.
    /// </summary>
    private void StopTickSounds()
    {
        if (_tickDownSound != null)
            _tickDownSound.Loop = false;
        if (_tickUpSound != null)
            _tickUpSound.Loop = false;
    }
}
