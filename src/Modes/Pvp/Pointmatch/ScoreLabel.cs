/*
 * Shows the local team's score as a label. When the score changes, the label counts from the value
 * it currently shows to the new score over a short time. Before each frame is drawn, it checks for
 * a new score, restarts the count from the shown value, and plays a tick-up or tick-down sound
 * while the shown value differs from the real score.
 */
using Garvetix.Localization;
using Halfling;
using Halfling.Audio;
using Halfling.Gui;
using Halfling.Timing;
using System;

namespace Garvetix.Modes.Pvp.Pointmatch
{
    class ScoreLabel : Label
    {
        /// <summary>
        /// Upper limit on how long a single count animation lasts.
        /// </summary>
        const float LERP_DURATION = 0.5f;

        readonly PointmatchGameModeManager _mode;
        Time _prevPointsTime = Time.MinValue;
        /// <summary>
        /// Null until the first change, so the first frames show the new score directly instead of
        /// counting toward it.
        /// </summary>
        int? _prevPoints;
        int _newPoints;
        Time _lerpDuration;
        SoundInstance _tickUpSound;
        SoundInstance _tickDownSound;

        public bool UpdatingEnabled { get; set; } = true;

        public ScoreLabel(PointmatchGameModeManager mode)
        {
            if (mode is null)
            {
                throw new ArgumentNullException(nameof(mode));
            }

            _mode = mode;
            BeforeFrameDraw += OnBeforeFrameDraw;
        }

        void OnBeforeFrameDraw(object sender, EventArgs e)
        {
            if (!UpdatingEnabled)
            {
                return;
            }

            var curTime = App.Clock.Time;
            var t = Mathx.InverseLerp(_prevPointsTime, _prevPointsTime + _lerpDuration, curTime);
            var shownPoints = (int)Mathx.Lerp(_prevPoints ?? _newPoints, _newPoints, t);
            if (_mode.SimMode.LocalTeamScore != _newPoints)
            {
                var pointsChange = _mode.SimMode.LocalTeamScore - _newPoints;
                _prevPoints = shownPoints;
                _prevPointsTime = App.Clock.Time;
                // The length is about one sound clip per point changed, minus half a clip, and
                // capped at LERP_DURATION. For example, a gain of 3 with a 0.1 clip gives 2.5 ×
                // 0.1 = 0.25. If the sound has no clips, the value is Time.MaxValue, so the cap
                // applies.
                _lerpDuration = Mathx.Min(LERP_DURATION, (
                    pointsChange <= 0 
                    ? ((-pointsChange - 0.5f) * _mode.Rules.PointsTickDownSound.Sounds?[0].Duration)
                    : ((pointsChange - 0.5f) * _mode.Rules.PointsTickUpSound.Sounds?[0].Duration)) ?? Time.MaxValue);

                _newPoints = _mode.SimMode.LocalTeamScore;
            }

            Text = shownPoints.ToString("n0");

            // Compares against the live score rather than the shown value's target, so a sound
            // keeps playing until the shown number catches up.
            if (_mode.SimMode.LocalTeamScore > shownPoints)
            {
                PlayTickUpSound();
            }
            else if (_mode.SimMode.LocalTeamScore < shownPoints)
            {
                PlayTickDownSound();
            }
            else
            {
                StopTickSounds();
            }
        }

        /// <summary>
        /// Turns off looping on any tick-down sound so that it ends after its current pass. A new
        /// tick-up sound starts only when none is active, and the field is cleared once it stops,
        /// so at most one tick-up sound plays at a time.
        /// </summary>
        async void PlayTickUpSound()
        {
            if (_tickDownSound is not null)
                _tickDownSound.Loop = false;
            if (_tickUpSound is null)
            {
                _tickUpSound = App.Audio.Play(_mode.Rules.PointsTickUpSound, _mode.Game.Gui.InterfaceAudioGroup);
                if (_tickUpSound is not null)
                {
                    await _tickUpSound.UntilStopped();
                }
                _tickUpSound = null;
            }
        }

        async void PlayTickDownSound()
        {
            if (_tickUpSound is not null)
                _tickUpSound.Loop = false;
            if (_tickDownSound is null)
            {
                _tickDownSound = App.Audio.Play(_mode.Rules.PointsTickDownSound, AudioGroups.Interface);
                if (_tickDownSound is not null)
                {
                    await _tickDownSound.UntilStopped();
                }
                _tickDownSound = null;
            }
        }

        /// <summary>
        /// Turning looping off lets each sound finish its current pass instead of cutting it off.
        /// </summary>
        void StopTickSounds()
        {
            if (_tickDownSound is not null)
                _tickDownSound.Loop = false;
            if (_tickUpSound is not null)
                _tickUpSound.Loop = false;
        }
    }
}
