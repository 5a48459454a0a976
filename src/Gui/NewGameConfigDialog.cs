using System;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Dialogs;

namespace Garvetix.Gui;

/// <summary>
/// The setup of one single-player mode, opened from the mode menu: the mode's own config GUI, a
/// back button that returns to the menu and a start button that creates the game. Starting raises
/// StartingNewGame before the new game is pushed, so listeners can end the current game first.
/// </summary>
internal class NewGameConfigDialog : DialogBase
{
    private readonly NewGameDialog _menu;
    private readonly SPModeConfigGui _configGui;
    private readonly bool _showFakeBackground;
    private readonly Button _startButton;

    public NewGameConfigDialog(NewGameDialog menu, SPModes.ModeInfo modeInfo, bool showFakeBackground)
    {
        _menu = menu ?? throw new ArgumentNullException(nameof(menu));
        _showFakeBackground = showFakeBackground;
        // Every listed mode's config GUI derives from SPModeConfigGui and has a parameterless
        // constructor, as SPModes collects them.
        _configGui = (SPModeConfigGui)Activator.CreateInstance(modeInfo.ConfigGuiType!)!;

        LayoutBox box = new()
        {
            AnchorRect = AnchorPresets.Center,
            Left = -275f,
            Right = 275f,
            AutoSize =
            {
                AutoHeightMode = AutoSizeMode.Measure,
                Anchor = new(0.5f),
            },
            Children =
            {
                BorderPadding = new(20f),
                WidgetPadding = new(20f),
                LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
            }
        };
        AddChild(box);

        Label title = new()
        {
            TextProvider = modeInfo.Metadata.NameKey,
            TextRenderer =
            {
                FontSize = 28
            },
            AutoSize =
            {
                AutoHeightMode = AutoSizeMode.Measure
            }
        };
        box.AddChild(title);

        box.AddChild(_configGui);
        box.AddChild(new MenuSeparator());

        LayoutBox buttonBar = new()
        {
            NineSlice =
            {
                Flags = NineSliceFlags.None,
            },
            Height = 50f,
            Children =
            {
                ClipChildren = false
            }
        };
        box.AddChild(buttonBar);

        Button backButton = new()
        {
            PercentileRect = new(0f, 0f, 50f, 100f),
            Right = -5f,
            TextProvider = Strings.KeyString("Misc/Back"),
            Hotkey = Inputs.General.Cancel,
        };
        backButton.Clicked += OnBackClicked;
        buttonBar.AddChild(backButton);

        _startButton = new Button(WidgetRules.Instance.GoodButton)
        {
            PercentileRect = new(50f, 0f, 50f, 100f),
            Left = 5f,
            TextProvider = Strings.KeyString("NewGame/Start"),
        };
        _startButton.Clicked += OnStartClicked;
        buttonBar.AddChild(_startButton);

        _configGui.CanStartNewGameRefreshed += (_, _) => _startButton.SelfInputActive = _configGui.CanStartNewGame;
        _startButton.SelfInputActive = _configGui.CanStartNewGame;

        WidgetRules.AddDialogTweens(this);
        WidgetRules.AddBlur(box);
    }

    public event EventHandler<EventArgs>? StartingNewGame;

    private void OnBackClicked(object? sender, EventArgs e)
    {
        App.Director.PopState(this);
        App.Director.PushState(_menu);
    }

    /// <summary>
    /// With the fake background, the loading picture is pushed and drawn before the game is
    /// created, and popped once it is, as when a saved game loads.
    /// </summary>
    private async void OnStartClicked(object? sender, EventArgs e)
    {
        App.Director.PopState(this);
        StartingNewGame?.Invoke(this, EventArgs.Empty);

        FakeLoadingBackground? bg = null;
        if (_showFakeBackground)
        {
            bg = new FakeLoadingBackground();
            App.Director.PushState(bg);
            await bg.UntilDraw(2);
        }

        var game = _configGui.CreateGame();

        if (bg != null)
            App.Director.PopState(bg);
        App.Director.PushState(game);
        // The time spent creating the game is not counted as one long frame.
        App.Clock.ResetThisFrameElapsedTime();
    }
}
