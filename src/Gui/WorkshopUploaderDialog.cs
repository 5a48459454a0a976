using System;
using System.Threading.Tasks;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Mods;
using Garvetix.Ships;
using Garvetix.Steamworks;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Steamworks;

namespace Garvetix.Gui
{
    /// <summary>
    /// Uploads a mod's folder or a ship folder to the Steam Workshop: the player checks the item's
    /// title and description and writes change notes, and Upload creates the Workshop item (unless
    /// the content already has one) and submits the folder as its content. On success the dialog
    /// closes and the item's page opens; otherwise the reason is shown and the upload can be tried
    /// again.
    /// </summary>
    class WorkshopUploaderDialog : DialogBase
    {
        const int DEFAULT_WIDTH = 600;
        const int DEFAULT_HEIGHT = 500;

        readonly AbsolutePath _contentFolder;
        readonly AbsolutePath? _previewFile;
        readonly PublishedFileId_t? _workshopID;

        readonly WindowBox _window;
        readonly TextEditField _titleBox;
        readonly TextEditField _descriptionBox;
        readonly TextEditField _changeNotesBox;
        readonly Label _statusLabel;
        readonly Button _uploadBtn;

        /// <summary>Uploads the mod's folder, with its logo as the preview picture.</summary>
        public WorkshopUploaderDialog(ModInfo modInfo)
            : this(modInfo.Name, modInfo.Description, modInfo.Folder, modInfo.Logo, modInfo.SteamID)
        {
        }

        /// <summary>Uploads the ships of a ship library folder.</summary>
        public WorkshopUploaderDialog(ShipLibrary.Params libraryParams)
            : this(libraryParams.Name.Text, null,
                  libraryParams.Folder ?? throw new ArgumentException("A ship folder to upload needs a folder on disk.", nameof(libraryParams)),
                  null, libraryParams.WorkshopID)
        {
        }

        WorkshopUploaderDialog(string title, string? description, AbsolutePath contentFolder, AbsolutePath? previewFile, string? workshopID)
        {
            _contentFolder = contentFolder;
            _previewFile = previewFile;
            // An id that is no number (or none) means the content is not on the Workshop yet.
            if (ulong.TryParse(workshopID, out ulong id))
                _workshopID = new PublishedFileId_t(id);

            _window = new WindowBox();
            _window.Size = new Vector2(DEFAULT_WIDTH, DEFAULT_HEIGHT);
            _window.ResizeController.MinSize = _window.Size;
            _window.BoundsProvider = RootWidget;
            _window.TitleTextProvider = Strings.KeyString("WorkshopUploader/Title");
            _window.CloseButton.Clicked += OnCanceled;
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

            _titleBox = new TextEditField();
            _titleBox.Text = title;
            var titleRow = UITools.WrapInLabeledBox(_titleBox, Strings.KeyString("WorkshopUploader/ItemTitle"), 25);
            titleRow.DockMode = DockMode.Top;
            mainContainer.DockedChildren.Add(titleRow);

            var descriptionLabel = new Label();
            descriptionLabel.TextProvider = Strings.KeyString("WorkshopUploader/Description");
            descriptionLabel.DockMode = DockMode.Top;
            descriptionLabel.Height = 32;
            mainContainer.DockedChildren.Add(descriptionLabel);

            var bottomBar = new SimpleBox();
            bottomBar.NineSlice.Flags = 0;
            bottomBar.DockMode = DockMode.Bottom;
            bottomBar.Height = 50;
            mainContainer.DockedChildren.Add(bottomBar);

            _uploadBtn = new Button(WidgetRules.Instance.OkayButton);
            _uploadBtn.PercentileRect = new Rect(0, 0, 50, 100);
            _uploadBtn.Right -= 5;
            _uploadBtn.TextProvider = Strings.KeyString("WorkshopUploader/Upload");
            _uploadBtn.Clicked += OnUploadClicked;
            bottomBar.AddChild(_uploadBtn);

            var cancelBtn = new Button();
            cancelBtn.PercentileRect = new Rect(50, 0, 50, 100);
            cancelBtn.Left += 5;
            cancelBtn.TextProvider = Strings.KeyString("Misc/Cancel");
            cancelBtn.Hotkey = Inputs.General.Cancel;
            cancelBtn.Clicked += OnCanceled;
            bottomBar.AddChild(cancelBtn);

            _statusLabel = new Label();
            _statusLabel.DockMode = DockMode.Bottom;
            _statusLabel.Height = 32;
            mainContainer.DockedChildren.Add(_statusLabel);

            _changeNotesBox = new TextEditField();
            var changeNotesRow = UITools.WrapInLabeledBox(_changeNotesBox, Strings.KeyString("WorkshopUploader/ChangeNotes"), 25);
            changeNotesRow.DockMode = DockMode.Bottom;
            mainContainer.DockedChildren.Add(changeNotesRow);

            // The description takes the room left between the rows above and below it.
            _descriptionBox = new TextEditField(TextEditField.Style.MultiLineWrapped);
            _descriptionBox.AnchorRect = AnchorPresets.Fill;
            _descriptionBox.Text = description ?? "";
            mainContainer.AddChild(_descriptionBox);
        }

        void OnCanceled(object? sender, EventArgs e)
        {
            Close();
        }

        async void OnUploadClicked(object? sender, EventArgs e)
        {
            _uploadBtn.SelfInputActive = false;
            _statusLabel.TextProvider = Strings.KeyString("WorkshopUploader/Uploading");

            var (result, id) = await Upload();
            if (result == EResult.k_EResultOK)
            {
                Close();
                Steam.OpenURL("steam://url/CommunityFilePage/" + id, out _);
            }
            else
            {
                _statusLabel.TextProvider = null;
                _statusLabel.Text = Strings.FormatText("WorkshopUploader/FailedFmt", result);
                _uploadBtn.SelfInputActive = true;
            }
        }

        /// <summary>
        /// Creates the Workshop item when the content has none, then submits the title,
        /// description, content folder and preview as one update. A call Steam refuses (as it does
        /// without the Steam client) or an I/O failure counts as no connection.
        /// </summary>
        async Task<(EResult Result, PublishedFileId_t ID)> Upload()
        {
            PublishedFileId_t id;
            if (_workshopID is { } existingID)
            {
                id = existingID;
            }
            else
            {
                var createCall = SteamUGC.CreateItem(Steam.AppID, EWorkshopFileType.k_EWorkshopFileTypeCommunity);
                if (createCall == SteamAPICall_t.Invalid)
                    return (EResult.k_EResultNoConnection, default);
                var created = await createCall.GetAsyncResult<CreateItemResult_t>();
                if (created is not { } createdResult)
                    return (EResult.k_EResultNoConnection, default);
                if (createdResult.m_eResult != EResult.k_EResultOK)
                    return (createdResult.m_eResult, default);
                id = createdResult.m_nPublishedFileId;
            }

            var handle = SteamUGC.StartItemUpdate(Steam.AppID, id);
            if (handle == UGCUpdateHandle_t.Invalid)
                return (EResult.k_EResultNoConnection, id);
            SteamUGC.SetItemTitle(handle, _titleBox.Text);
            SteamUGC.SetItemDescription(handle, _descriptionBox.Text);
            SteamUGC.SetItemContent(handle, _contentFolder);
            if (_previewFile != null)
                SteamUGC.SetItemPreview(handle, _previewFile);

            var submitCall = SteamUGC.SubmitItemUpdate(handle, _changeNotesBox.Text);
            if (submitCall == SteamAPICall_t.Invalid)
                return (EResult.k_EResultNoConnection, id);
            var submitted = await submitCall.GetAsyncResult<SubmitItemUpdateResult_t>();
            return (submitted?.m_eResult ?? EResult.k_EResultNoConnection, id);
        }
    }
}
