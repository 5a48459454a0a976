using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Localization;
using Garvetix.Ships;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Modes.Creative.Gui;

/// <summary>
/// Developer window for trying out designs: it builds ships to their blueprints instantly and at
/// no cost (Ship.MatchPhysicalToBlueprints), either once with "Build now" or, while enabled, over
/// and over at the chosen interval as the blueprints change or the ships take damage. It works on
/// the selected ships or on every ship. It changes the simulation directly, so creative mode offers
/// it only when inputs don't go over the network. The settings are kept with the simulation
/// (CreativeSimModeManager.AutoBuilderConfig).
/// </summary>
internal class AutoBuilder : QuickWindowBox
{
    private readonly GameRoot _game;
    private Time _lastBuildTime;

    /// <summary>
    /// The simulation's settings, made on first use.
    /// </summary>
    public ConfigState Config =>
        ((CreativeSimModeManager)_game.Sim.Mode).AutoBuilderConfig ??= new ConfigState();

    public AutoBuilder(GameRoot game)
        : base((QuickGuiCallback)null)
    {
        _game = game ?? throw new ArgumentNullException(nameof(game));
        TitleTextProvider = Strings.KeyString("CreativeMode/AutoBuilder/Title");
        QuickWidgetManager.Callback += OnEditorGui;
        // Building goes on while the window is closed, so it runs with the game's GUI.
        _game.Gui.RootWidget.AfterFrameInput += OnAfterFrameInput;
    }

    private void OnEditorGui(QuickGui gui)
    {
        gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

        gui.ToggleButton(ToggleButton.Style.Check, Strings.GetText("CreativeMode/AutoBuilder/Enabled"), ref Config.Enabled);
        gui.ToggleButton(ToggleButton.Style.Check, Strings.GetText("CreativeMode/AutoBuilder/SelectedShipsOnly"), ref Config.SelectedShipsOnly);
        gui.ToggleButton(ToggleButton.Style.Check, Strings.GetText("CreativeMode/AutoBuilder/AdjustCrew"), ref Config.AdjustCrew);
        gui.ToggleButton(ToggleButton.Style.Check, Strings.GetText("CreativeMode/AutoBuilder/InitializeToMax"), ref Config.InitializeToMax);

        using (gui.InlineLabelLayout(Strings.GetText("CreativeMode/AutoBuilder/Interval")))
        {
            // Edits are in seconds; below a tenth of a second the builder would rebuild every frame.
            Config.Interval = (Time)Math.Max(0.1, gui.DoubleEditField((double)Config.Interval));
        }

        if (gui.Button(Strings.GetText("CreativeMode/AutoBuilder/BuildNow"), QuickWidgetModifiers.Height(40)))
            Build();
    }

    private void OnAfterFrameInput(object sender, EventArgs e)
    {
        if (!Config.Enabled || _game.Sim.IsPaused.Confirmed)
            return;
        if (App.Clock.Time - _lastBuildTime < Config.Interval)
            return;
        Build();
    }

    /// <summary>
    /// Builds the chosen ships (significant ones only: debris has no blueprints worth building).
    /// </summary>
    private void Build()
    {
        _lastBuildTime = App.Clock.Time;
        IEnumerable<Ship> ships = Config.SelectedShipsOnly
            ? _game.Sim.PlayerInput.SelectedShips
            : _game.Sim.Ships;
        foreach (var ship in ships.Where(s => s.IsSignificant).ToList())
        {
            ship.MatchPhysicalToBlueprints(Config.AdjustCrew);
            if (Config.InitializeToMax)
                ship.InitializeToMax();
        }
    }

    [ReflectiveSerialization(Explicit = true)]
    public class ConfigState
    {
        [Serialize(Optional = true)]
        public bool Enabled;

        [Serialize(Optional = true)]
        public bool SelectedShipsOnly = true;

        /// <summary>
        /// Hires or fires crew to fit the built ship.
        /// </summary>
        [Serialize(Optional = true)]
        public bool AdjustCrew = true;

        /// <summary>
        /// Also fills the built ship's resources and puts its crew at their posts.
        /// </summary>
        [Serialize(Optional = true)]
        public bool InitializeToMax;

        [Serialize(Optional = true)]
        public Time Interval = (Time)1f;
    }
}
