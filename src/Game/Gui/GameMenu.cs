/*
 * Builds the in-game pause menu and sends each button click either to a GameRoot action or to
 * another dialog pushed through Director. The constructor lays out a centred box with a left
 * column (new, save, load), a separator, a right column (codex, settings, feedback) and a docked
 * bottom strip (resume, quit). Whether the left buttons are enabled is read from the GameRoot
 * once, at construction. Handlers that leave or replace the game first confirm with a two- or
 * three-button dialog, then pop this menu and, where needed, the game state. Between PushedDelayed
 * and PoppedDelayed the menu listens to FeedbackDialog's screenshot events.
 */
using System;
using Garvetix.Codex;
using Garvetix.Gui;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Input;
using Garvetix.Localization;
using static Halfling.App;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;

namespace Garvetix.Game.Gui;

internal class GameMenu : DialogBase
{
    /// <summary>
    /// The game this menu controls: its flags decide which buttons are enabled, and it is the state
    /// popped when leaving for the main menu.
    /// </summary>
    private readonly GameRoot _game;

    public GameMenu(GameRoot game)
    {
        if (game == null) throw new ArgumentNullException("game");
        _game = game;

        // The label is registered as a drop target and also set as this dialog's ToolTipDisplay.
        ToolTipLabel toolTipLabel = new ToolTipLabel();
        AddDropTarget(toolTipLabel);
        ToolTipDisplay = toolTipLabel;

        // This full-screen, frameless box exists only so that menuBox can be anchored to the
        // screen centre inside it.
        LayoutBox widgetAnchoringBox = new LayoutBox();
        widgetAnchoringBox.AnchorRect = AnchorPresets.Fill;
        widgetAnchoringBox.NineSlice.Flags = NineSliceFlags.None;
        AddChild(widgetAnchoringBox);

        LayoutBox menuBox = new LayoutBox();
        menuBox.AnchorRect = AnchorPresets.Center;
        // With auto-size on both axes and anchor (0.5, 0.5), the box fits its content and grows
        // equally around its centre point.
        menuBox.AutoSize.AutoWidthMode = AutoSizeMode.Both;
        menuBox.AutoSize.AutoHeightMode = AutoSizeMode.Both;
        menuBox.AutoSize.Anchor = new Halfling.Geometry.Vector2(0.5f, 0.5f);
        menuBox.DockedChildren.BorderPadding = new Borders(10);
        menuBox.Children.WidgetPadding = new Halfling.Geometry.Vector2(10, 10);
        // Left to right, menuBox lays out leftBox, the separator and rightBox in the order they
        // are added below.
        menuBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
        widgetAnchoringBox.AddChild(menuBox);

        LayoutBox leftBox = new LayoutBox();
        leftBox.NineSlice.Flags = NineSliceFlags.None;
        leftBox.Width = 180;
        leftBox.AutoSize.AutoHeightMode = AutoSizeMode.Both;
        leftBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
        leftBox.Children.WidgetPadding = new Halfling.Geometry.Vector2(10, 10);
        menuBox.AddChild(leftBox);

        Button newGameButton = new Button();
        // SelfInputActive is set once, so changes to the GameRoot flags after the menu is built
        // are not reflected.
        newGameButton.SelfInputActive = game.AllowNewGame;
        newGameButton.Height = 50;
        newGameButton.TextProvider = Strings.KeyString("GameMenu/NewGame");
        newGameButton.ToolTips.TextProvider = Strings.KeyString("GameMenu/NewGameTip");
        newGameButton.Clicked += OnNewGameClicked;
        leftBox.AddChild(newGameButton);

        Button saveGameButton = new Button();
        // Saving needs the mode to allow it and either AlwaysUpdate or no save block. For example,
        // AllowSaveGame true, AlwaysUpdate false and IsGameSavingBlocked true gives a disabled
        // button that shows CantSaveGameTip.
        saveGameButton.SelfInputActive = game.Mode.AllowSaveGame && (game.NetManager.AlwaysUpdate || !game.IsGameSavingBlocked);
        saveGameButton.Height = 50;
        saveGameButton.TextProvider = Strings.KeyString("GameMenu/SaveGame");
        saveGameButton.ToolTips.TextProvider = Strings.KeyString("GameMenu/SaveGameTip");
        saveGameButton.ToolTips.InputDisabledTextProvider = Strings.KeyString("GameMenu/CantSaveGameTip");
        saveGameButton.Clicked += OnSaveAsClicked;
        leftBox.AddChild(saveGameButton);

        Button loadGameButton = new Button();
        loadGameButton.SelfInputActive = game.AllowLoadGame;
        loadGameButton.Height = 50;
        loadGameButton.TextProvider = Strings.KeyString("GameMenu/LoadGame");
        loadGameButton.ToolTips.TextProvider = Strings.KeyString("GameMenu/LoadGameTip");
        loadGameButton.Clicked += OnLoadClicked;
        leftBox.AddChild(loadGameButton);

        MenuSeparator separator = new MenuSeparator();
        separator.Width = 2;
        menuBox.AddChild(separator);

        LayoutBox rightBox = new LayoutBox(); //sets up all the non-game-saving buttons as a seperate box on the right
        rightBox.NineSlice.Flags = NineSliceFlags.None;
        rightBox.Width = 180;
        rightBox.AutoSize.AutoHeightMode = AutoSizeMode.Both;
        rightBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
        rightBox.Children.WidgetPadding = new Halfling.Geometry.Vector2(10, 10);
        menuBox.AddChild(rightBox);

        Button codexButton = new Button();
        codexButton.Height = 50;
        codexButton.TextProvider = Strings.KeyString("GameMenu/Codex");
        codexButton.ToolTips.TextProvider = Strings.KeyString("GameMenu/CodexTip");
        codexButton.Clicked += OnCodexClicked;
        rightBox.AddChild(codexButton);

        Button settingsButton = new Button();
        settingsButton.Height = 50;
        settingsButton.TextProvider = Strings.KeyString("GameMenu/Settings");
        settingsButton.ToolTips.TextProvider = Strings.KeyString("GameMenu/SettingsTip");
        settingsButton.Clicked += OnSettingsClicked;
        rightBox.AddChild(settingsButton);

        Button feedbackButton = new Button();
        feedbackButton.Height = 50;
        feedbackButton.TextProvider = Strings.KeyString("GameMenu/Feedback");
        feedbackButton.ToolTips.TextProvider = Strings.KeyString("GameMenu/FeedbackTip");
        feedbackButton.Clicked += OnFeedbackClicked;
        rightBox.AddChild(feedbackButton);

        //sets up the back and quit buttons at the bottom, outside of the two main boxes
        LayoutBox bottomBox = new LayoutBox();
        bottomBox.NineSlice.Flags = NineSliceFlags.None;
        // 50 is the button height and 35 matches the one nonzero border padding set two lines
        // below.
        bottomBox.Height = 50 + 35;
        bottomBox.DockMode = DockMode.Bottom;
        bottomBox.Children.BorderPadding = new Borders(0, 35, 0, 0);
        // Because it is added as a docked child with DockMode.Bottom, this strip sits beneath both
        // columns and does not take part in the left-to-right stretch.
        menuBox.DockedChildren.Add(bottomBox);

        Button resumeButton = new Button(WidgetRules.Instance.OkayButton);
        // Both bottom buttons anchor horizontally at the centre. Resume spans -155 to -5 and quit
        // spans 5 to 155, giving two 150-wide buttons with a 10-unit gap around the centre.
        resumeButton.AnchorRect = new Halfling.Geometry.Rect(0.5f, 0, 0, 1);
        resumeButton.Rect = Halfling.Geometry.Rect.FromEdges(-155, 0, -5, 0);
        resumeButton.TextProvider = Strings.KeyString("GameMenu/Resume");
        // The general Cancel input also triggers resume, closing the menu.
        resumeButton.Hotkey = Inputs.General.Cancel;
        resumeButton.ToolTips.TextProvider = Strings.KeyString("GameMenu/ResumeTip");
        resumeButton.Clicked += OnResumeClicked;
        bottomBox.AddChild(resumeButton);

        Button quitButton = new Button();
        quitButton.AnchorRect = new Halfling.Geometry.Rect(0.5f, 0, 0, 1);
        quitButton.Rect = Halfling.Geometry.Rect.FromEdges(5, 0, 155, 0);
        quitButton.TextProvider = Strings.KeyString("GameMenu/Quit");
        quitButton.ToolTips.TextProvider = Strings.KeyString("GameMenu/QuitTip");
        quitButton.Clicked += OnQuitClicked;
        bottomBox.AddChild(quitButton);

       
        WidgetRules.AddDialogTweens(this, null);
        WidgetRules.AddBlur(menuBox);
    }

    /// <summary>
    /// FeedbackDialog's events are used through the type name. Each subscription made here must be
    /// removed in PoppedDelayed, or a closed menu would stay referenced and keep changing the root
    /// colour.
    /// </summary>
    protected override void PushedDelayed()
    {
        base.PushedDelayed();
        FeedbackDialog.TakingScreenshot += OnTakingScreenshot;
        FeedbackDialog.TookScreenshot += OnTookScreenshot;
    }

    protected override void PoppedDelayed()
    {
        base.PoppedDelayed();
        FeedbackDialog.TakingScreenshot -= OnTakingScreenshot;
        FeedbackDialog.TookScreenshot -= OnTookScreenshot;
    }

    private void OnTakingScreenshot(object sender, EventArgs e)
    {
        // Transparent white applied to the whole root widget keeps the UI out of the feedback
        // screenshot.
        RootWidget.RenderSettings.ColorScale = Halfling.Graphics.Color.TransparentWhite;
    }

    private void OnTookScreenshot(object sender, EventArgs e)
    {
        // Restores the root to its normal colour once the screenshot is taken.
        RootWidget.RenderSettings.ColorScale = Halfling.Graphics.Color.White;
    }

    private async void OnNewGameClicked(object sender, EventArgs e)
    {
        // When SuppressConfirmation is set, the prompt is skipped. Otherwise only Option1 goes on;
        // any other answer returns and leaves the menu open.
        if (!Inputs.General.SuppressConfirmation)
        {
            // The prompt is the new-game question followed by the GameRoot's last-save text,
            // formatted through ConfirmEndFmt.
            string confirmText = Strings.GetText("GameMenu/ConfirmNewGame") + Strings.FormatText("GameMenu/ConfirmEndFmt", _game.GetLastSaveText());
            if (await TwoButtonDialog.Show(confirmText, Strings.GetText("GameMenu/NewGame")) != TwoButtonDialog.DialogResponse.Option1)
                return;
        }

        var newGameDialog = new NewGameDialog(true);
        // Both pops run only when the new-game dialog actually starts a game. Cancelling that
        // dialog leaves the menu and the game in place.
        newGameDialog.StartingNewGame += delegate
        {
            // This additional PopState closes the in-game menu.
            Director.PopState(this);
            Director.PopState(_game);
        };
        Director.PushState(newGameDialog);
    }

    private void OnSaveAsClicked(object sender, EventArgs e)
    {
        // GameRoot handles the whole save prompt; the menu stays open.
        _game.PromptToSave();
    }

    private async void OnLoadClicked(object sender, EventArgs e)
    {
        if (!Inputs.General.SuppressConfirmation)
        {
            string confirmText = Strings.GetText("GameMenu/ConfirmLoadGame") + Strings.FormatText("GameMenu/ConfirmEndFmt", _game.GetLastSaveText());
            if (await TwoButtonDialog.Show(confirmText, Strings.GetText("GameMenu/LoadGame")) != TwoButtonDialog.DialogResponse.Option1)
                return;
        }

        // A null result means no save was chosen, so nothing changes. The second argument is true
        // only outside multiplayer.
        string result = await LoadSaveGameDialog.Show(LoadSaveGameDialogMode.Load, !_game.NetManager.IsMultiplayer);
        if (result != null)
        {
            // Only the menu is popped; the game state stays and is given the chosen save to load.
            Director.PopState(this);
            _game.NetManager.LoadGame(result);
        }
    }

    /// <summary>
    /// Static because it uses no instance state; the codex dialog is pushed on top of this menu.
    /// </summary>
    private static void OnCodexClicked(object sender, EventArgs e)
    {
        Director.PushState(new CodexDialog());
    }

    private void OnSettingsClicked(object sender, EventArgs e)
    {
        // The settings dialog receives the GameRoot.
        Director.PushState(new SettingsDialog(_game));
    }

    private static void OnFeedbackClicked(object sender, EventArgs e)
    {
        Director.PushState(new FeedbackDialog());
    }

    /// <summary>
    /// AllowAbortGame is checked before AllowQuitToDesktop, so when both are set the second option
    /// is Abort. In every branch Option1 pops the menu and the game, and any unhandled answer
    /// leaves the menu open.
    /// </summary>
    private async void OnQuitClicked(object sender, EventArgs e)
    {
        if (_game.NetManager.AllowAbortGame)
        {
            var result = await ThreeButtonDialog.Show(_game.NetManager.QuitGameText, Strings.GetText("GameMenu/QuitToMenu"), Strings.GetText("GameMenu/Abort"));
            if (result == ThreeButtonDialog.DialogResponse.Option1)
            {
                Director.PopState(this);
                Director.PopState(_game);
            }
            else if (result == ThreeButtonDialog.DialogResponse.Option2)
            {
                Director.PopState(this);
                // Abort pops only this menu, not the game state, before calling NetManager.Abort.
                _game.NetManager.Abort();
            }
        }
        else if (_game.NetManager.AllowQuitToDesktop)
        {
            var result = await ThreeButtonDialog.Show(_game.NetManager.QuitGameText, Strings.GetText("GameMenu/QuitToMenu"), Strings.GetText("GameMenu/QuitToDesktop"));
            if (result == ThreeButtonDialog.DialogResponse.Option1)
            {
                Director.PopState(this);
                Director.PopState(_game);
            }
            else if (result == ThreeButtonDialog.DialogResponse.Option2)
            {
                // No state is popped before exiting the application.
                GameApp.UserExit();
            }
        }
        else
        {
            if (await TwoButtonDialog.Show(_game.NetManager.QuitGameText, Strings.GetText("GameMenu/QuitToMenu")) == TwoButtonDialog.DialogResponse.Option1)
            {
                Director.PopState(this);
                Director.PopState(_game);
            }
        }
    }

    /// <summary>
    /// Pops only this menu, returning control to the game beneath it.
    /// </summary>
    private void OnResumeClicked(object sender, EventArgs e)
    {
        Director.PopState(this);
    }
}
