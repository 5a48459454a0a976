using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Logging;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Modes.Creative.Gui;

/// <summary>
/// Developer window that measures how fast the game runs: Run unpauses the simulation and records
/// the time of every frame for the configured duration, then shows (and logs) the frame rate
/// reached on average and in the slowest 1% of frames, the slowest frame, and the simulation
/// ticks a second. The settings are kept with the game (CreativeGameModeManager
/// .BenchmarkHelperConfig).
/// </summary>
internal class BenchmarkHelper : QuickWindowBox
{
    private readonly GameRoot _game;
    private readonly List<float> _frameTimes = new();
    private bool _isRunning;
    private Time _elapsed;
    private long _startTick;
    private string? _results;

    /// <summary>
    /// The game's settings, made on first use.
    /// </summary>
    public ConfigState Config =>
        ((CreativeGameModeManager)_game.Mode).BenchmarkHelperConfig ??= new ConfigState();

    public BenchmarkHelper(GameRoot game)
        : base((QuickGuiCallback)null)
    {
        _game = game ?? throw new ArgumentNullException(nameof(game));
        TitleTextProvider = Localization.Strings.KeyString("CreativeMode/BenchmarkHelper/Title");
        QuickWidgetManager.Callback += OnEditorGui;
        BeforeFrameInput += (_, _) => RecordFrame();
    }

    private void OnEditorGui(QuickGui gui)
    {
        gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

        gui.Label($"Duration: {(float)Config.Duration:0} s");
        using (gui.LayoutRegion(LayoutAlgorithms.TileTopLeftHorizontalWrap))
        {
            if (gui.Button("-5 s", _isRunning ? QuickWidgetModifiers.InputDisabled : null))
                Config.Duration = (Time)Math.Max((float)Config.Duration - 5f, 5f);
            if (gui.Button("+5 s", _isRunning ? QuickWidgetModifiers.InputDisabled : null))
                Config.Duration = (Time)((float)Config.Duration + 5f);
            if (gui.Button(_isRunning ? "Stop" : "Run"))
            {
                if (_isRunning)
                    Finish();
                else
                    Start();
            }
        }

        if (_isRunning)
            gui.Label($"Running: {(float)_elapsed:0.0} / {(float)Config.Duration:0} s");
        if (_results != null)
            gui.Label(_results, QuickWidgetModifiers.TextAlignLeft);
    }

    private void Start()
    {
        _frameTimes.Clear();
        _elapsed = Time.Zero;
        _startTick = _game.Sim.Tick;
        _results = null;
        _isRunning = true;
        _game.NetManager.EnqueueInput(new MPSetPausedInput(false));
    }

    private void RecordFrame()
    {
        if (!_isRunning)
            return;

        _frameTimes.Add((float)App.Clock.DeltaTime);
        _elapsed += App.Clock.DeltaTime;
        if (_elapsed >= Config.Duration)
            Finish();
    }

    private void Finish()
    {
        _isRunning = false;
        if (_frameTimes.Count == 0 || _elapsed <= Time.Zero)
        {
            _results = null;
            return;
        }

        float seconds = (float)_elapsed;
        float averageFps = _frameTimes.Count / seconds;
        // The slowest 1% of frames (at least one), as a frame rate.
        int lowCount = Math.Max(1, _frameTimes.Count / 100);
        float lowFps = lowCount / _frameTimes.OrderByDescending(t => t).Take(lowCount).Sum();
        float slowestFrameMs = _frameTimes.Max() * 1000f;
        float ticksPerSecond = (_game.Sim.Tick - _startTick) / seconds;

        _results = $"Frames: {_frameTimes.Count} in {seconds:0.0} s\n" +
                   $"Average FPS: {averageFps:0.0}\n" +
                   $"1% low FPS: {lowFps:0.0}\n" +
                   $"Slowest frame: {slowestFrameMs:0.0} ms\n" +
                   $"Sim ticks per second: {ticksPerSecond:0.0}";
        Logger.Log("Benchmark results:\n" + _results);
    }

    /// <summary>
    /// Benchmark settings, saved with the game.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    public class ConfigState
    {
        [Serialize(Optional = true)]
        public Time Duration = (Time)30f;
    }
}
