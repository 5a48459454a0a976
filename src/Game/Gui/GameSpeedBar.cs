/*
 * Shows a top-centre bar with a pause toggle, slower and faster buttons and a label for the
 * current clock scale. Clicks and hotkeys reach TogglePaused, DecreaseSpeed or IncreaseSpeed,
 * which do not change the simulation themselves but enqueue multiplayer inputs on the game's net
 * manager. Before each draw while active, OnUpdatingUIState reads the displayed pause state and
 * clock scale back into the buttons and label, so the widgets follow the displayed values rather
 * than the click.
 */
using Garvetix.Localization;
using Garvetix.Gui;
using Garvetix.Simulation;
using Garvetix.Game.Multiplayer;
using Halfling;
using Halfling.Gui;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Game.Gui
{
    class GameSpeedBar : LayoutBox
    {
        public GameRoot Game { get; }
        public SimRoot Sim => Game.Sim;
        /// <summary>
        /// Speed steps from the rules; the binary searches below need them sorted ascending in
        /// GameSpeed's comparison order, and the first and last are treated as the slowest and
        /// fastest.
        /// </summary>
        public GameSpeed[] Speeds => Sim.Rules.GameSpeeds;

        private readonly ToggledImageButton _pauseBtn;
        private readonly ImageButton _decreaseSpeedBtn;
        private readonly Label _speedLbl;
        private readonly ImageButton _increaseSpeedBtn;

        public GameSpeedBar(GameRoot game, GameGui gameGui)
        {
            Game = game ?? throw new System.ArgumentNullException(nameof(game));
            _ = gameGui ?? throw new System.ArgumentNullException(nameof(gameGui));

            ToolTipDisplay = gameGui.ToolTipLabelBelow;

            AnchorRect = AnchorPresets.TopCenter;
            Y = 10;
            // Height is set before the buttons are built because each button copies it as its
            // width, making them 28 by 28 squares.
            Height = 28;
            AutoSize.AutoWidthMode = AutoSizeMode.NormalAndGrow;
            AutoSize.Anchor = new Vector2(0.5f, 0f);

            NineSlice.Flags = NineSliceFlags.All;
            NineSlice.ProvidedRectPadding -= new Borders(34, 1, 1, 1);
            NineSlice.Bleed -= new Borders(33, 0, 0, 0);

            Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
            Children.WidgetPadding = new Vector2(5);
            Children.ClipChildren = false;
            RenderSettings.PerformanceMode = RenderPerformanceMode.Cached;

            // Selection is disabled on the pause toggle so its selected look is set only from the
            // displayed pause state each frame.
            _pauseBtn = new ToggledImageButton(gameGui.Rules.PauseSprite)
            {
                Width = Height,
                ToolTips = { TextProvider = Strings.KeyString("Hud/PauseTip") },
                SelectionController =
                {
                    EnableSelect = false,
                    EnableDeselect = false,
                },
                Hotkey = Input.Inputs.Game.PauseToggle,
            };
            _pauseBtn.Clicked += OnPauseClicked;
            AddChild(_pauseBtn);

            _decreaseSpeedBtn = new ImageButton(gameGui.Rules.DecreaseSpeedSprite);
            _decreaseSpeedBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
            _decreaseSpeedBtn.Width = Height;
            _decreaseSpeedBtn.ToolTips.TextProvider = Strings.KeyString("Hud/DecreaseSpeedTip");
            _decreaseSpeedBtn.Hotkey = Input.Inputs.Game.DecreaseSpeed;
            _decreaseSpeedBtn.Clicked += OnDecreaseSpeedClicked;
            
            AddChild(_decreaseSpeedBtn);

            _speedLbl = new Label
            {
                Width = 42,
                Text = "1x",
            };
            AddChild(_speedLbl);

            _increaseSpeedBtn = new ImageButton(gameGui.Rules.IncreaseSpeedSprite);
            _increaseSpeedBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
            _increaseSpeedBtn.Width = Height;
            _increaseSpeedBtn.ToolTips.TextProvider = Strings.KeyString("Hud/IncreaseSpeedTip");
            _increaseSpeedBtn.Hotkey = Input.Inputs.Game.IncreaseSpeed;
            _increaseSpeedBtn.Clicked += OnIncreaseSpeedClicked;

            AddChild(_increaseSpeedBtn);

            Components.Add(WidgetFader.ShowWhenMapHidden(game, true, true, new Vector2(0, -50)));

            this.BeforeDrawWhileActive(OnUpdatingUIState);
        }

        public void TogglePaused()
        {
            // Requests the opposite of the displayed pause state; the button's look follows
            // Displayed, not this call.
            Game.NetManager.EnqueueInput(new MPSetPausedInput(!Sim.IsPaused.Displayed));
        }

        public void IncreaseSpeed()
        {
            int curSpeed = Array.BinarySearch(Speeds, new GameSpeed(Sim.ClockScale.Displayed));
            // A miss returns the complement of the first larger entry, so ~curSpeed - 1 is the
            // largest step below the current scale: with steps 0.5, 1, 2, 4 and a scale of 1.5 the
            // search gives ~2, curSpeed becomes 1 and step 2 is requested; below every step
            // curSpeed becomes -1 and step 0 is chosen.
            if (curSpeed < 0)
                curSpeed = ~curSpeed - 1;
            if (curSpeed < Speeds.Length - 1)
                Game.NetManager.EnqueueInput(new MPSetClockScaleInput(Speeds[curSpeed + 1].Speed));
        }

        public void DecreaseSpeed()
        {
            int curSpeed = Array.BinarySearch(Speeds, new GameSpeed(Sim.ClockScale.Displayed));
            // Here a miss keeps the first larger index, so curSpeed - 1 is the largest step below:
            // a scale of 1.5 gives index 2 and requests 1, while a scale under every step gives 0
            // and nothing is sent.
            if (curSpeed < 0)
                curSpeed = ~curSpeed;

            if (curSpeed > 0)
                Game.NetManager.EnqueueInput(new MPSetClockScaleInput(Speeds[curSpeed - 1].Speed));
        }


        void OnPauseClicked(object sender, EventArgs e)
        {
            TogglePaused();
        }

        void OnDecreaseSpeedClicked(object sender, EventArgs e)
        {
            DecreaseSpeed();
        }

        void OnIncreaseSpeedClicked(object sender, EventArgs e)
        {
            IncreaseSpeed();
        }

        void OnUpdatingUIState(object sender, EventArgs e)
        {
            _pauseBtn.IsSelected = Sim.IsPaused.Displayed;

            // Each button turns inactive and gets the disabled shader once the scale reaches that
            // end of the range; otherwise the shader is cleared.
            _decreaseSpeedBtn.SelfInputActive = Sim.ClockScale.Displayed > Speeds[0].Speed;
            _decreaseSpeedBtn.ImageSprite.Shader = _decreaseSpeedBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;
            _increaseSpeedBtn.SelfInputActive = Sim.ClockScale.Displayed < Speeds[Speeds.Length - 1].Speed;
            _increaseSpeedBtn.ImageSprite.Shader = _increaseSpeedBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;


            // In developer mode, pressing the slower hotkey while already at or below the slowest
            // step sets a fixed scale of 0.01 outside the step list.
            if (GameApp.IsDeveloperMode && !_decreaseSpeedBtn.SelfInputActive && _decreaseSpeedBtn.Hotkey.WasPressed)
            {
                Game.NetManager.EnqueueInput(new MPSetClockScaleInput(0.01f));
            }

            // Equality is exact, so only a scale matching a step shows that step's localized name;
            // any other, such as 1.5, clears the provider and shows the number with two decimals,
            // 1.50.
            if (Speeds.TryFind(sc => sc.Speed.Equals(Sim.ClockScale.Displayed), out var speed))
            {
                _speedLbl.TextProvider = speed.NameKey;
            }
            else
            {
                _speedLbl.TextProvider = null;
                _speedLbl.Text = Sim.ClockScale.Displayed.ToString(".00");
            }
        }
    }
}
