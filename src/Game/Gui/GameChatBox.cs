using System;
using Garvetix.Gui.Multiplayer;
using Garvetix.Input;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.Timing;

namespace Garvetix.Game.Gui;

/// <summary>
/// The chat box of a multiplayer game. It lies over the game view without taking input: recent
/// messages show for a while and then fade. The chat key opens its text field; sending a message,
/// or Escape through the net manager, closes it again.
/// </summary>
internal class GameChatBox : ChatBox
{
    /// <summary>
    /// How long a message stays fully visible while the box is closed, and how long it then takes
    /// to fade out.
    /// </summary>
    private const float MESSAGE_SHOW_SECONDS = 10f;
    private const float MESSAGE_FADE_SECONDS = 2f;

    public GameChatBox(IChatProvider chatProvider, ListDataSource<ChatRecord> messages, Func<int> getTeam)
        : base(chatProvider, true, true, messages, getTeam, rateLimit: true, flashWindow: true)
    {
        Width = 400f;
        Height = 200f;
        InputBlockMode = InputBlockMode.None;
        SelfInputActive = false;

        SelfInputActivated += (_, _) => OnOpenChanged(true);
        SelfInputDeactivated += (_, _) => OnOpenChanged(false);
        OnOpenChanged(false);
        // The base box sends first, having subscribed first; the box then closes.
        _sendBtn.Clicked += (_, _) => SelfInputActive = false;

        // The chat key is read before the game's own input, so it opens the box while the box
        // itself takes no input.
        BeforeFrameInput += OnBeforeFrameInput;
        this.BeforeDrawWhileActive(OnBeforeDraw);
    }

    private void OnBeforeFrameInput(object sender, EventArgs e)
    {
        if (!SelfInputActive)
        {
            if (Inputs.Game.Chat.WasPressed)
                SelfInputActive = true;
        }
        else if (Inputs.Multiplayer.SendChat.WasPressed && string.IsNullOrWhiteSpace(PendingText))
        {
            // Enter on an empty field closes the box instead of sending.
            SelfInputActive = false;
        }
    }

    private void OnOpenChanged(bool open)
    {
        _textField.ParentWidget!.SelfActive = open;
        _blurRenderer.SelfActive = open;
        _messagesBox.ScrollBarController.ShowVertical = open ? ScrollBarShowMode.WhenNeeded : ScrollBarShowMode.Never;
        if (open)
        {
            _textField.FocusController.Focus();
            ScrollToBottom();
        }
        else
        {
            _textField.FocusController.RelinquishFocus();
        }
    }

    private void OnBeforeDraw(object sender, EventArgs e)
    {
        Time now = App.Clock.Time;
        // While open every message shows; while closed each fades once it has been up long enough.
        for (int i = 0; i < Messages.Count && i < _messagesBox.Children.Count; i++)
        {
            float alpha = 1f;
            if (!SelfInputActive)
            {
                float age = (float)(now - Messages[i].Time);
                alpha = 1f - Mathx.InverseLerp(MESSAGE_SHOW_SECONDS, MESSAGE_SHOW_SECONDS + MESSAGE_FADE_SECONDS, age);
            }
            _messagesBox.Children[i].RenderSettings.ColorScale = new Color(1f, 1f, 1f, alpha);
        }
    }
}
