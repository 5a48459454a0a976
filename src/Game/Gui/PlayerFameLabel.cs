/*
 * Shows the career player's fame plus DisplayDelta on a label. The shown number counts toward the
 * latest value instead of jumping. Each frame before drawing, OnBeforeFrameDraw interpolates from
 * the last shown value to the latest one, and it restarts the count whenever the target changes.
 * It also keeps a looping tick-up or tick-down sound running while the shown value lags the
 * target, and stops the loop once they match. The label fades out while the mouse is over the
 * miniview.
 */
using System;
using Garvetix.Localization;
using Garvetix.Modes.Career;
using Halfling;
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Timing;

namespace Garvetix.Game.Gui;

internal class PlayerFameLabel : global::Halfling.Gui.Label
{
    public CareerGameModeManager GameMode { get; }

    public int DisplayDelta { get; set; }

    /// <summary>
    /// _prevFame and _prevFameTime mark where and when the current count started, _newFame is its
    /// target, and _lerpDuration is how long it lasts.
    /// </summary>
    private Time _prevFameTime = Time.MinValue;
    private const float LERP_DURATION = 0.5f;
    private const float ALPHA_SPEED = 4f;
    private int? _prevFame;
    private int? _newFame;
    private Time _lerpDuration;

    /// <summary>
    /// Each field holds the sound currently playing, or null, so the per-frame calls never start a
    /// second copy.
    /// </summary>
    private SoundInstance? _tickUpSound;
    private SoundInstance? _tickDownSound;

    public PlayerFameLabel(CareerGameModeManager gameMode)
    {
        GameMode = gameMode ?? throw new ArgumentNullException(nameof(gameMode));
        TextRenderer.XmlFormatting = true;
        ToolTips.TextProvider = (Halfling.Gui.Components.Text.ITextProvider)Strings.KeyString("Hud/FameTip");

        BeforeFrameDraw += OnBeforeFrameDraw;
    }

    private void OnBeforeFrameDraw(object? sender, EventArgs e)
    {
        double lerp = Mathx.InverseLerp((float)_prevFameTime, (float)(_prevFameTime + _lerpDuration), (float)App.Clock.Time);
        int currentFame = GameMode.PlayerFame + DisplayDelta;
        // On the first frame both nullable fields are seeded with the current fame, so the label
        // starts at the real value with no count.
        int fame = (int)Mathx.Lerp(_prevFame ?? (_prevFame = currentFame)!.Value, _newFame ?? (_newFame = currentFame)!.Value, lerp);
        if (currentFame != _newFame)
        {
            // Restarting from the value shown this frame lets a change that arrives mid-count
            // continue smoothly instead of snapping back.
            _prevFame = fame;
            _prevFameTime = App.Clock.Time;
            int fameDelta = currentFame - _newFame.Value;
            // The duration is the smaller of 0.5 s and (|delta| − 0.5) times the first sound's
            // length. Example: a delta of +1 with a 0.2 s sound gives 0.5 × 0.2 = 0.1 s, while +10
            // caps at 0.5 s. A missing sound list falls back to Time.MaxValue, which leaves 0.5 s.
            _lerpDuration = (Time)Mathx.Min(LERP_DURATION, fameDelta > 0 ? (fameDelta - LERP_DURATION) * (float?)GameApp.Rules.Game.GameGui.FameTickUpSound.Sounds?[0].Duration ?? (float)Time.MaxValue : (-fameDelta - LERP_DURATION) * (float?)GameApp.Rules.Game.GameGui.FameTickDownSound.Sounds?[0].Duration ?? (float)Time.MaxValue);
            _newFame = currentFame;
        }
        Text = fame.ToXmlFameString();
        // The sound follows the direction in which the shown value still has to move, and it stops
        // once the shown value reaches the target.
        if (currentFame > fame)
        {
            PlayTickUpSound();
        }
        else if (currentFame < fame)
        {
            PlayTickDownSound();
        }
        else
        {
            StopTickSounds();
        }
        if (GameMode.Game.Gui.Miniview.IsMouseOver)
        {
            // Alpha moves by 4 per second and is clamped to 0 to 1, so a full fade in either
            // direction takes a quarter second.
            RenderSettings.ColorScale = new Halfling.Graphics.Color(1f, 1f, 1f, Mathx.Max(RenderSettings.ColorScale.A - (float)App.Clock.DeltaTime * ALPHA_SPEED, 0f));
        }
        else
        {
            RenderSettings.ColorScale = new Halfling.Graphics.Color(1f, 1f, 1f, Mathx.Min(RenderSettings.ColorScale.A + (float)App.Clock.DeltaTime * ALPHA_SPEED, 1f));
        }
    }

    /// <summary>
    /// Called every frame while counting up. It ends the down loop so that sound finishes its
    /// current play. The field is cleared only after the sound stops, which lets a later count
    /// start a new loop.
    /// </summary>
    private async void PlayTickUpSound()
    {
        if (_tickDownSound != null)
            _tickDownSound.Loop = false;
        if (_tickUpSound == null)
        {
            _tickUpSound = App.Audio.Play(GameApp.Rules.Game.GameGui.FameTickUpSound, GameMode.Game.Gui.InterfaceAudioGroup, loop: true);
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
            _tickDownSound = App.Audio.Play(GameApp.Rules.Game.GameGui.FameTickDownSound, AudioGroups.Interface, loop: true);
            if (_tickDownSound != null)
                await _tickDownSound.UntilStopped();
            _tickDownSound = null;
        }
    }

    /// <summary>
    /// Turning looping off lets each sound finish its current play rather than cutting it.
    /// </summary>
    private void StopTickSounds()
    {
        if (_tickDownSound != null)
            _tickDownSound.Loop = false;
        if (_tickUpSound != null)
            _tickUpSound.Loop = false;
    }
}
