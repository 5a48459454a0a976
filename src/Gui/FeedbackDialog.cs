/*
 * Builds a modal feedback form where the player writes a message, may give an email, and picks
 * attachments, then posts it all as one multipart HTTP request. The constructor lays out the
 * window and wires the submit, cancel and text-change handlers. OnTextChanged keeps submit
 * disabled while the message is empty. OnSubmitClicked gathers the chosen attachments, pushes a
 * sending dialog through App.Director, posts the form, and then swaps the dialogs for a result or
 * error message. The email field is written to Settings whenever the dialog is popped.
 */
using System;
using System.Linq;
using System.Text;
using Garvetix.Localization;
using Garvetix.Game;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Geometry;
using Garvetix.Input;
using Halfling.Gui.Components.ToolTips;
using System.Net.Http;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using System.Net;
using Halfling.Logging;
using Garvetix.Mods;
using Halfling.ObjectBits;
using static Halfling.Gui.WidgetController;
using static Halfling.Gui.Dialogs.TwoButtonDialog;
using Halfling;

namespace Garvetix.Gui
{
    /// <summary>
    /// Dialog state run by App.Director; cancelling and a successful send both close it by popping
    /// this state.
    /// </summary>
    class FeedbackDialog : DialogBase
    {
        const int DEFAULT_WIDTH = 600;
        const int DEFAULT_HEIGHT = 600;

        /// <summary>
        /// Static, so the last typed message outlives this dialog instance; it is rewritten on
        /// every text change.
        /// </summary>
        static string s_rememberedText = null;

        readonly WindowBox _window;
        readonly TextEditField _textBox;
        readonly TextEditField _emailBox;
        readonly ToggleButton _screenshotToggle, _savedGameToggle, _errorLogToggle;
        readonly Button _submitBtn;
        /// <summary>
        /// JPEG bytes from the last successful TakeScreenshot; while null, a selected screenshot
        /// toggle attaches nothing.
        /// </summary>
        byte[] _screenshotBytes = null;

        /// <summary>
        /// Static events, so subscribers hear captures from any FeedbackDialog instance.
        /// </summary>
        public static event EventHandler<EventArgs> TakingScreenshot; 
        public static event EventHandler<EventArgs> TookScreenshot; 

        public FeedbackDialog()
        {
            ToolTipLabel toolTipDisplay = new();
            AddDropTarget(toolTipDisplay);
            ToolTipDisplay = toolTipDisplay;

            _window = new WindowBox();
            _window.Size = new IntVector2(DEFAULT_WIDTH, DEFAULT_HEIGHT);
            // The minimum size equals the starting 600x600, so resizing can only make the window
            // larger.
            _window.ResizeController.MinSize = _window.Size;
            _window.BoundsProvider = RootWidget;
            _window.TitleTextProvider = Strings.KeyString("Feedback/Title");
            _window.CloseButton.Clicked += OnCanceled;
            // The close button is routed to OnCanceled, which pops this whole dialog state.
            _window.AutoClose = false;
            _window.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            AddChild(_window);

            var mainContainer = new LayoutBox();
            mainContainer.NineSlice.Flags = 0;
            mainContainer.AnchorRect = AnchorPresets.Fill;
            mainContainer.DockedChildren.BorderPadding = new Borders(10);
            mainContainer.DockedChildren.RemainderPadding = new Borders(0, 10, 0, 10);
            mainContainer.DockedChildren.WidgetPadding = new Vector2(0, 10);
            _window.AddChild(mainContainer);

            var topLabel = new Label();
            topLabel.TextProvider = Strings.KeyString("Feedback/Desc");
            topLabel.AutoSize.AutoHeightMode = AutoSizeMode.Enabled;
            topLabel.DockMode = DockMode.Top;
            mainContainer.DockedChildren.Add(topLabel);

            _textBox = new TextEditField(TextEditField.Style.Multiline);
            // The message box is a plain child rather than a docked one, so it fills whatever
            // space the docked labels, toggles and buttons leave.
            _textBox.AnchorRect = AnchorPresets.Fill;
            _textBox.TextChanged += OnTextChanged;
            mainContainer.AddChild(_textBox);

            var botLabel = new Label();
            botLabel.TextProvider = Strings.KeyString("Feedback/Hint");
            botLabel.TextRenderer.XmlFormatting = true;
            botLabel.AutoSize.AutoHeightMode = AutoSizeMode.Enabled;
            botLabel.DockMode = DockMode.Bottom;
            mainContainer.DockedChildren.Add(botLabel);

            var bottomBar = new SimpleBox();
            bottomBar.NineSlice.Flags = 0;
            bottomBar.DockMode = DockMode.Bottom;
            bottomBar.Height = 50;
            mainContainer.DockedChildren.Add(bottomBar);

            _submitBtn = new Button(WidgetRules.Instance.OkayButton);
            _submitBtn.PercentileRect = new Rect(0, 0, 50, 100);
            _submitBtn.Right -= 5;
            _submitBtn.TextProvider = Strings.KeyString("Feedback/Submit");
            // Submit starts disabled; OnTextChanged enables it once the message has at least one
            // character.
            _submitBtn.SelfInputActive = false;
            _submitBtn.Clicked += OnSubmitClicked;
            bottomBar.AddChild(_submitBtn);

            var cancelBtn = new Button();
            cancelBtn.PercentileRect = new Rect(50, 0, 50, 100);
            cancelBtn.Left += 5;
            cancelBtn.TextProvider = Strings.KeyString("Misc/Cancel");
            cancelBtn.Hotkey = Inputs.General.Cancel; 
            cancelBtn.Clicked += OnCanceled;
            bottomBar.AddChild(cancelBtn);

            _errorLogToggle = new ToggleButton();
            _errorLogToggle.DockMode = DockMode.Bottom;
            _errorLogToggle.Height = 28;
            _errorLogToggle.TextProvider = Strings.KeyString("Feedback/AttachErrorLog");
            _errorLogToggle.ToolTips.TextProvider = Strings.KeyString("Feedback/AttachErrorLogTip");
            mainContainer.DockedChildren.Add(_errorLogToggle);

            // The saved-game option exists only when a GameRoot state is present and saving isn't
            // blocked. Otherwise _savedGameToggle stays null, which OnSubmitClicked checks before
            // reading it.
            if (GetGameRoot() is not null && !GetGameRoot().IsGameSavingBlocked)
            {
                _savedGameToggle = new ToggleButton();
                _savedGameToggle.DockMode = DockMode.Bottom;
                _savedGameToggle.Height = 28;
                _savedGameToggle.TextProvider = Strings.KeyString("Feedback/AttachSavedGame");
                _savedGameToggle.ToolTips.TextProvider = Strings.KeyString("Feedback/AttachSavedGameTip");
                mainContainer.DockedChildren.Add(_savedGameToggle);
            }

            _screenshotToggle = new ToggleButton();
            _screenshotToggle.DockMode = DockMode.Bottom;
            _screenshotToggle.Height = 28;
            _screenshotToggle.TextProvider = Strings.KeyString("Feedback/AttachScreenshot");
            _screenshotToggle.ToolTips.TextProvider = Strings.KeyString("Feedback/AttachScreenshotTip");
            mainContainer.DockedChildren.Add(_screenshotToggle);

            var emailLabel = new Label();
            emailLabel.TextProvider = Strings.KeyString("Feedback/EmailTip");
            emailLabel.DockMode = DockMode.Bottom;
            emailLabel.AutoSize.AutoHeightMode = AutoSizeMode.Enabled;
            emailLabel.TextRenderer.FontSize = 14;
            mainContainer.DockedChildren.Add(emailLabel);

            _emailBox = new TextEditField();
            var emailContainer = UITools.WrapInLabeledBox(_emailBox, Strings.KeyString("Feedback/Email"), 50, 28);
            emailContainer.DockMode = DockMode.Bottom;
            mainContainer.DockedChildren.Add(emailContainer);

            // The message box takes focus so the player can type at once.
            _textBox.FocusController.RequestFocus();

            WidgetRules.AddDialogTweens(this, _window);
            WidgetRules.AddBlur(_window);
        }

        /// <summary>
        /// Stores the email whether the dialog closed by cancel or after a successful send.
        /// </summary>
        protected override void Popped()
        {
            base.Popped();
            Settings.FeedbackEmail = _emailBox.Text;
        }

        /// <summary>
        /// As an async void method, no exception can reach a caller, so all failures are caught and
        /// logged here. TakingScreenshot fires before the end-of-frame grab and TookScreenshot only
        /// after the bytes are stored. On failure TookScreenshot is not raised and _screenshotBytes
        /// keeps its old value.
        /// </summary>
        private async void TakeScreenshot()
        {
            try
            {
                TakingScreenshot?.Invoke(this, new EventArgs());
                using (var screenshotTexture = await App.Graphics.GetEndOfFrameScreenShot())
                {
                    // The texture is encoded as JPEG into memory, and ToArray copies the bytes out
                    // so they outlive the stream.
                    await using MemoryStream ms = new();
                    screenshotTexture.SaveTo(ms, ImageFileFormat.Jpg);
                    _screenshotBytes = ms.ToArray();
                    TookScreenshot?.Invoke(this, new EventArgs());
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Error taking feedback screenshot: " + e);
            }
        }

        private void OnTextChanged(object? sender, Halfling.Events.ValueChangedEventArgs<string> e)
        {
            // The check is on Length, so a message of only spaces still enables submit.
            _submitBtn.SelfInputActive = _textBox.Text.Length > 0;
            s_rememberedText = _textBox.Text;
        }

        /// <summary>
        /// Runs the whole send in order: confirm a missing email, collect attachments, build the
        /// note, show a sending dialog, post, then replace dialogs by outcome.
        /// </summary>
        private async void OnSubmitClicked(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_emailBox.Text))
            {
                // A blank or whitespace email makes the player confirm; Cancel aborts before
                // anything is saved or sent.
                var response = await Halfling.Gui.Dialogs.TwoButtonDialog.Show(Strings.GetText("Feedback/ConfirmNoEmail"), Strings.GetText("Feedback/SendAnyway"));
                if (response == DialogResponse.Cancel) { return; }
            }

            byte[] screenshotBytes = null;
            // Uses whatever TakeScreenshot last stored; if nothing was captured, the toggle adds
            // no file.
            if (_screenshotToggle.IsSelected) { screenshotBytes = _screenshotBytes; }
            byte[] saveFileBytes = null;
            if (_savedGameToggle != null && _savedGameToggle.IsSelected)
            {
                try
                {
                    var gameRoot = GetGameRoot();
                    await using MemoryStream ms = new();
                    // Serializes the current game into memory. On failure the exception message is
                    // shown and the send aborts; no sending dialog has been pushed yet, so there
                    // is nothing to pop.
                    gameRoot.SaveTo(ms, out _);
                    saveFileBytes = ms.ToArray();
                }
                catch (Exception ex)
                {
                    OneButtonDialog.Show(ex.Message);
                    return;
                }
            }

            // The body is a fixed header line, a blank line, and the player's text, with a
            // reply-to line added below when an email is given.
            StringBuilder note = new StringBuilder("USER SUBMITTED FEEDBACK (0.25.2)");
            note.AppendLine();
            note.AppendLine();
            note.AppendLine(_textBox.Text);

            var zbd = new ZeroButtonDialog(Strings.GetText("Feedback/Sending"));
            // The sending dialog sits above this one until the request ends, and every later
            // branch pops it.
            App.Director.PushState(zbd);

            string url = "https://gamefeedback.example/feedback_report.php";
            if (!string.IsNullOrWhiteSpace(_emailBox.Text))
            {
                note.AppendLine();
                note.AppendLine("REPLY TO: " + _emailBox.Text);
                url += "?replyto=" + WebUtility.UrlEncode(_emailBox.Text);
            }

            try
            {
                using HttpClient client = new();
                using MultipartFormDataContent formData = new();

                formData.Add(new StringContent(note.ToString()), "message");
                if (screenshotBytes is not null)
                {
                    // The screenshot part uses screenshot.jpg as both field name and file name.
                    formData.Add(new ByteArrayContent(screenshotBytes), "screenshot.jpg", "screenshot.jpg");
                }
                if (saveFileBytes is not null)
                {
                    formData.Add(new ByteArrayContent(saveFileBytes), "game.savedgame", "game.savedgame");
                }

                if (_errorLogToggle.IsSelected)
                {
                    // The in-memory log history is attached under the name log.txt.
                    formData.Add(new StringContent(Logger.History.ToString()), "log.txt", "log.txt");

                    // also add last 2 logs (in case this was a crash and log.txt is the new log, missing the cause of the crash)
                    var logFiles = Directory.GetFiles(Paths.LogsFolder, "*.txt");
                    // Sorts newest first by last write time, so index 0 is the newest file and the
                    // loop below starts past it.
                    Array.Sort(logFiles, (lf1, lf2) => File.GetLastWriteTime(lf2).CompareTo(File.GetLastWriteTime(lf1)));
                    // logI takes only the values 1 and 2, so at most two older files are added.
                    // With five files, indexes 1 and 2 are sent; with one file or none, nothing is
                    // added.
                    for (int logI = 1; logI < logFiles.Length && logI <= 2; ++logI)
                    {
                        // A file that can't be read is skipped without failing the submission.
                        try
                        {
                            var logFile = logFiles[logI];
                            var logText = File.ReadAllText(logFile);
                            var logFilename = Path.GetFileName(logFile);
                            formData.Add(new StringContent(logText), logFilename, logFilename);
                        }
                        catch { }
                    }
                }

                // Any exception from posting or reading the reply falls to the catch below, which
                // shows the generic error.
                var response = await client.PostAsync(url, formData);
                if (response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync();

                    // Only a reply containing "success", in any letter case, clears the message
                    // box. In both cases the server's raw reply is shown to the player.
                    if (responseBody.Contains("success", StringComparison.InvariantCultureIgnoreCase))
                    {
                        _textBox.Text = "";
                    }

                    // Order matters: the sending dialog is popped first, then this dialog, then
                    // the reply is pushed as a one-button dialog.
                    App.Director.PopState(zbd);
                    App.Director.PopState(this);
                    App.Director.PushState(new OneButtonDialog(responseBody));
                }
                else
                {
                    // On a non-success status this dialog stays open with the typed text kept, so
                    // the player can try again.
                    App.Director.PopState(zbd);
                    App.Director.PushState(new OneButtonDialog(Strings.GetText("Feedback/Error")));
                }
            }
            catch
            {
                // An exception ends the same way as a failed status: the sending dialog goes, this
                // dialog stays, and the generic error is shown.
                App.Director.PopState(zbd);
                App.Director.PushState(new OneButtonDialog(Strings.GetText("Feedback/Error")));
            }
        }

        private void OnCanceled(object? sender, EventArgs e)
        {
            App.Director.PopState(this);
        }

        /// <summary>
        /// Returns the first GameRoot among the director's states, or null when there is none.
        /// </summary>
        private static GameRoot? GetGameRoot() => App.Director.States.OfType<GameRoot>().FirstOrDefault();
    }
}
