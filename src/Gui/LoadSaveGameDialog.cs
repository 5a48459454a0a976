/*
 * Builds a modal dialog that lists the saved games of one folder, lets the player pick or type a
 * name, and returns the chosen file path to the caller. Show constructs the dialog, pushes it as a
 * director state and awaits it; the confirm and cancel handlers set Response and pop the state,
 * after which Show reads Filename. Each folder switch replaces the SavedGameLibrary and a
 * one-worker task queue, and the list is bound to the library so that each file becomes an item.
 * Each item's header text and thumbnail load on that queue and are applied back on the main
 * thread. The name field and the list selection keep each other in step.
 */
using Garvetix.Game;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.IO;
using Halfling.Logging;
using Halfling.Performance;
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Garvetix.Gui;

internal partial class LoadSaveGameDialog : DialogBase, IDisposable
{
    /// <summary>
    /// Starting size in pixels. The constructor also makes it the resize minimum, so the window can
    /// grow but never shrink below 600 by 547.
    /// </summary>
    private const int DEFAULT_WIDTH = 600;
    private const int DEFAULT_HEIGHT = 547;
    /// <summary>
    /// Set by the handlers: Canceled from the close or cancel buttons, Confirmed only after the mod
    /// and overwrite checks pass, and None until either happens.
    /// </summary>
    public enum DialogResponse
    {
        None,
        Confirmed,
        Canceled
    }

    private readonly LoadSaveGameDialogMode _mode;
    /// <summary>
    /// Optional test on a save's game mode string. When it is set, items start input-inactive and
    /// become selectable only once their header has been read and the mode passes.
    /// </summary>
    private readonly Predicate<string> _gameModeFilter;
    private readonly WindowBox _window;
    private readonly ListBox<ImageListItem> _savedGameList;
    private readonly TextEditField _savedGameName;
    /// <summary>
    /// Library of the folder on show. It is replaced, after the old one is disposed, on each folder
    /// switch, and it is read by Filename, by delete and by open folder.
    /// </summary>
    private SavedGameLibrary _library;
    /// <summary>
    /// Path chosen through the file picker. Once set, Filename returns it instead of the folder and
    /// typed name.
    /// </summary>
    private string _overrideFilename;
    /// <summary>
    /// Single-worker queue for thumbnail loads. It is disposed with disposing: false and recreated
    /// per folder, so each folder's loads run on their own queue.
    /// </summary>
    private ThreadedTaskQueue _taskQueue;
    private readonly bool _allowModSync;

    public event EventHandler<EventArgs> Canceled;

    public event EventHandler<EventArgs> Confirmed;

    public DialogResponse Response { get; private set; }

    /// <summary>
    /// A window listing the saved games of one folder, with the name field under it and the
    /// buttons at the bottom. Loading can pick from the saved, auto and quick save folders, or a
    /// file from disk; saving goes to the saved games folder under the typed name.
    /// </summary>
    private LoadSaveGameDialog(LoadSaveGameDialogMode mode, bool allowModSync, string defaultGameName, Predicate<string> gameModeFilter)
    {
        _mode = mode;
        _allowModSync = allowModSync;
        _gameModeFilter = gameModeFilter;

        var toolTip = new ToolTipLabel();
        AddDropTarget(toolTip);
        ToolTipDisplay = toolTip;

        _window = new WindowBox
        {
            Size = new IntVector2(DEFAULT_WIDTH, DEFAULT_HEIGHT),
            BoundsProvider = RootWidget,
            TitleTextProvider = GetTitleText(mode),
            AutoClose = false
        };
        // The starting size becomes the minimum, so resizing can only enlarge the window.
        _window.ResizeController.MinSize = _window.Size;
        _window.CloseButton.Clicked += OnCanceled;
        AddChild(_window);

        SimpleBox buttonBox = new();
        buttonBox.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
        buttonBox.DockMode = DockMode.Bottom;
        buttonBox.Height = 60;
        buttonBox.NineSlice.Flags = NineSliceFlags.Top;
        buttonBox.Children.BorderPadding = new Borders(10);
        _window.DockedChildren.Add(buttonBox);

        // The buttons split the row by percent: OK 0-25, Cancel 25-50, Load from file 50-75 (load
        // mode only) and Open folder 75-100. The 5-pixel offsets leave a gap between neighbours,
        // and the 50-75 slot stays empty in save mode.
        Button okayBtn = new(WidgetRules.Instance.OkayButton)
        {
            PercentileRect = new Rect(0, 0, 25, 100),
            Right = -5,
            TextProvider = GetOkayBtnText(mode),
            Hotkey = Inputs.General.Confirm
        };
        okayBtn.Clicked += OnConfirmed;
        buttonBox.AddChild(okayBtn);

        Button cancelBtn = new()
        {
            PercentileRect = new Rect(25, 0, 25, 100),
            Left = 5,
            TextProvider = Strings.KeyString("Misc/Cancel"),
            Hotkey = Inputs.General.Cancel
        };
        cancelBtn.Clicked += OnCanceled;
        buttonBox.AddChild(cancelBtn);

        Button openFolderBtn = new()
        {
            PercentileRect = new Rect(75, 0, 25, 100),
            Left = 5,
            TextProvider = Strings.KeyString("LoadSaveGame/OpenFolder")
        };
        openFolderBtn.Clicked += OnOpenFolderClicked;
        buttonBox.AddChild(openFolderBtn);

        if (mode == LoadSaveGameDialogMode.Load)
        {
            Button loadFromFileBtn = new()
            {
                PercentileRect = new Rect(50, 0, 25, 100),
                Left = 5,
                TextProvider = Strings.KeyString("LoadSaveGame/LoadFromFile")
            };
            loadFromFileBtn.Clicked += OnLoadFromFileClicked;
            buttonBox.AddChild(loadFromFileBtn);

            // Loading picks the folder: the saved games, or those the game saved by itself.
            var folderBox = new LayoutBox
            {
                NineSlice = { Flags = NineSliceFlags.Bottom },
                DockMode = DockMode.Top,
                Height = 50,
                Children = { BorderPadding = new Borders(10, 10, 10, 5), WidgetPadding = new Vector2(5), LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight }
            };
            _window.DockedChildren.Add(folderBox);
            foreach (var (folder, key) in new[]
            {
                (Paths.SavedGamesFolder, "LoadSaveGame/SavedGames"),
                (Paths.AutoSavesFolder, "LoadSaveGame/AutoSaves"),
                (Paths.QuickSavesFolder, "LoadSaveGame/QuickSaves")
            })
            {
                // Each button captures its own folder from the tuple, so a click rebinds the list
                // to that folder.
                var folderBtn = new Button { TextProvider = Strings.KeyString(key) };
                folderBtn.Clicked += (_, _) => OnFolderSelected(folder);
                folderBox.AddChild(folderBtn);
            }
        }

        // In save mode the field takes typing. In load mode it is input-inactive and only mirrors
        // the selected item's name, which the list's selection handler fills in.
        _savedGameName = new TextEditField
        {
            DockMode = DockMode.Bottom,
            Height = 40,
            Text = defaultGameName ?? "",
            SelfInputActive = mode == LoadSaveGameDialogMode.Save
        };
        // Typing a name selects the game of that name, if the folder has one.
        _savedGameName.TextChanged += (_, _) => SelectGameWithName(_savedGameName.Text);
        _window.DockedChildren.Add(_savedGameName);

        _savedGameList = new ListBox<ImageListItem>
        {
            AnchorRect = AnchorPresets.Fill
        };
        // Each item's UserData is the save's name without folder or extension, so selecting an
        // item puts that name in the field. The field's TextChanged then runs SelectGameWithName,
        // which finds the same item.
        _savedGameList.SelectionManager.WidgetSelected += (_, _) => _savedGameName.Text = (string)_savedGameList.SelectedWidget.UserData;
        _window.AddChild(_savedGameList);

        WidgetRules.AddDialogTweens(this, _window);
        WidgetRules.AddBlur(_window);

        // The saved games folder is created first so the library has a folder to read even when
        // none exists yet. The list then opens on it.
        Directory.CreateDirectory(Paths.SavedGamesFolder);
        OnFolderSelected(Paths.SavedGamesFolder);
        // A given default name is selected if the bound list holds a save of that name; otherwise
        // the selection is cleared.
        if (defaultGameName != null)
        {
            SelectGameWithName(defaultGameName);
        }
    }

    /// <summary>
    /// Path of the chosen file: the picked file if there is one, otherwise the current folder
    /// joined with the field text plus ".savedgame". For example, the name Base1 gives
    /// folder/Base1.savedgame.
    /// </summary>
    public string Filename => _overrideFilename ?? (string)(_library.Folder / (_savedGameName.Text + ".savedgame"));

    /// <summary>
    /// Frees each item's thumbnail texture and the task queue. Show calls it once the dialog stops
    /// rendering, and the library is disposed separately in PoppedDelayed.
    /// </summary>
    public void Dispose()
    {
        foreach (ImageListItem child in _savedGameList.Children)
        {
            child.ImageSprite.Texture?.Dispose();
        }
        _taskQueue?.Dispose(disposing: false);
    }

    /// <summary>
    /// Opens the dialog and waits until its state is done, then returns the file path on
    /// confirmation and null otherwise. If the root widget is still rendering when the await
    /// returns, disposal waits for its RenderingDeactivated event so textures are not freed while
    /// still drawn.
    /// </summary>
    public static async Task<string> Show(LoadSaveGameDialogMode mode, bool allowModSync = false, string defaultGameName = null, Predicate<string> gameModeFilter = null)
    {
        var lsgd = new LoadSaveGameDialog(mode, allowModSync, defaultGameName, gameModeFilter);
        await App.Director.PushState(lsgd);
        if (!lsgd.RootWidget.IsRenderingActive)
        {
            lsgd.Dispose();
        }
        else
        {
            lsgd.RootWidget.RenderingDeactivated += delegate
            {
                lsgd.Dispose();
            };
        }
        return (lsgd.Response == DialogResponse.Confirmed) ? lsgd.Filename : null;
    }

    /// <summary>
    /// Reads the save's header. If the header names mods that are not loaded, it shows
    /// ModsSyncDialog and returns whether the player chose to continue; it returns true when no
    /// mods are listed or all are loaded. A null path throws.
    /// </summary>
    public static async Task<bool> PromptForModsSync(string filepath, bool allowModSync = false)
    {
        if (filepath == null)
        {
            throw new ArgumentNullException("filepath");
        }
        GameRoot.SaveHeaderInfo headerInfo = GameRoot.GetHeaderInfo(filepath);
        if (headerInfo.Mods != null)
        {
            List<ModData> modsToSync = new List<ModData>(headerInfo.Mods.Where((ModData m) => !m.IsLoaded));
            if (modsToSync.Count > 0)
            {
                var dlg = new ModsSyncDialog(modsToSync, allowModSync ? ModsSyncDialog.ModsSyncMode.AllowModSync : ModsSyncDialog.ModsSyncMode.AlwaysShowDialog, true);
                await App.Director.PushState(dlg);
                return dlg.Continue;
            }
        }
        return true;
    }

    /// <summary>
    /// Switches the list to a folder. The old queue, library and item textures are released before
    /// the list is rebound, so the new folder starts with a fresh queue. When overrideName is
    /// given, it replaces the displayed name of every item.
    /// </summary>
    private void OnFolderSelected(AbsolutePath folder, string overrideName = null)
    {
        _taskQueue?.Dispose(disposing: false);
        _taskQueue = new ThreadedTaskQueue(1);
        _library?.Dispose();
        _library = new SavedGameLibrary(folder);
        foreach (ImageListItem child in _savedGameList.Children)
        {
            child.ImageSprite.Texture?.Dispose();
        }
        // In load mode the field is cleared, since a name from the old folder may not match a file
        // here. In save mode the typed name is kept.
        if (_mode == LoadSaveGameDialogMode.Load)
        {
            _savedGameName.Text = "";
        }
        // One context menu is shared by all items of the folder and acts on whichever item is
        // selected. The alt-click handler selects the item before showing the menu.
        ContextMenu contextMenu = new ContextMenu();
        contextMenu.AddItem(Strings.KeyString("LoadSaveGame/Delete"), null, async delegate
        {
            string text = (string)_savedGameList.SelectedWidget.UserData;
            // SuppressConfirmation skips the yes/no prompt. The name is XML-escaped because the
            // prompt text uses markup.
            if (Inputs.General.SuppressConfirmation || await TwoButtonDialog.Show(Strings.FormatText("LoadSaveGame/ConfirmDeleteFmt", StringTools.EscapeForXml(text)), null, null) == TwoButtonDialog.DialogResponse.Yes)
            {
                try
                {
                    // Deletes the file of the selected item, the one named in the confirmation.
                    // The file goes to the recycle bin, so a deletion can be undone outside the game.
                    FileSystem.DeleteFile((string)(_library.Folder / (text + ".savedgame")), UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                }
                catch (Exception e)
                {
                    // A failed delete shows the error and leaves the name field as it was.
                    OneButtonDialog.Show(StringTools.EscapeForXml(e.Message));
                    return;
                }
                // Clearing the field also clears the list selection through SelectGameWithName.
                _savedGameName.Text = "";
            }
        });
        // BindToData builds one item per file of the library through CreateSaveListItem.
        _savedGameList.Children.BindToData(_library, (AbsolutePath filename) => CreateSaveListItem(filename, contextMenu, overrideName));
    }

    /// <summary>
    /// Creates an item showing only its name on a black 160×90 thumbnail, then queues the header
    /// read. The full text, the thumbnail and, under a mode filter, selectability arrive later on
    /// the main thread.
    /// </summary>
    private ImageListItem CreateSaveListItem(AbsolutePath filename, ContextMenu contextMenu, string overrideName)
    {
        ImageListItem li = new ImageListItem();
        li.UserData = GameRoot.GetNameFromFilename(filename);
        // With a mode filter the item cannot be chosen until its header has been read and checked.
        li.SelfInputActive = _gameModeFilter == null;
        li.Height = 96f;
        li.StateNormalTextRenderer.XmlFormatting = true;
        li.StateNormalTextRenderer.Padding = new Borders(10f);
        li.StateHighlightedTextRenderer.XmlFormatting = true;
        li.StateHighlightedTextRenderer.Padding = new Borders(10f);
        li.StatePressedTextRenderer.XmlFormatting = true;
        li.StatePressedTextRenderer.Padding = new Borders(10f);
        li.StateDisabledTextRenderer.XmlFormatting = true;
        li.StateDisabledTextRenderer.Padding = new Borders(10f);
        li.SelectedTextRenderer.XmlFormatting = true;
        li.SelectedTextRenderer.Padding = new Borders(10f);
        li.ImageRectController.InnerRectMode = InnerRectMode.AspectRect;
        li.ImageRectController.InnerRectSize = new Vector2(160f, 90f);
        li.ImageRectController.BorderPadding = new Borders(3f, 3f, 0f, 3f);
        li.ImageSprite.ScaleMode = SpriteScaleMode.AspectFill;
        WidgetSingleSprite sprite = new WidgetSingleSprite(li.ImageSprite.RectProvider);
        sprite.CopySettingsFrom(li.ImageSprite);
        // This black sprite is inserted before the image sprite in the component list, so it shows
        // as a backdrop while no thumbnail is loaded.
        sprite.CopySpriteFrom(new Sprite(null, Color.Black, li.ImageRectController.InnerRectSize, Rect.Zero));
        li.Components.Insert(li.Components.IndexOf(li.ImageSprite), sprite);
        // The name is escaped once here and reused by every Update call, because the item text is
        // XML-formatted.
        string name = StringTools.EscapeForXml(overrideName ?? GameRoot.GetNameFromFilename(filename));
        // First pass without a header: the date and mode are blanks, so the item shows only its
        // name until the load finishes.
        Update();
        li.DoubleClicked += OnConfirmed;
        li.ConfigureAltClick(Inputs.General.UIAltClick, delegate
        {
            li.IsSelected = true;
            contextMenu.ShowNearCursor(this);
        }, WidgetRules.Instance.RightClickCursor);
        // The item is returned at once while the load runs on the task queue.
        LoadThumbnailAndSetInputActive();
        return li;
        // Cancellation, whether thrown directly or wrapped as an inner exception, is swallowed
        // here. Other exceptions are not caught by this method.
        async void LoadThumbnailAndSetInputActive()
        {
            try
            {
                await _taskQueue.Run(LoadSaveGameThumbnail);
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception ex) when (ex.InnerException is TaskCanceledException)
            {
            }
        }

        // Runs on the queue's worker thread. It checks IsAborting after each slow step (header
        // read, image decode, texture creation) and throws TaskCanceledException, so an aborted
        // load stops before touching the widget.
        void LoadSaveGameThumbnail(ThreadedTaskQueue ttq)
        {
            GameRoot.SaveHeaderInfo saveHeaderInfo = GameRoot.GetHeaderInfo(filename);
            string date = File.GetLastWriteTime(filename).ToString("g");
            if (ttq.IsAborting)
            {
                throw new TaskCanceledException();
            }
            Texture tex = null;
            if (saveHeaderInfo.ThumbnailData != null)
            {
                try
                {
                    using MemoryStream ms = new MemoryStream(saveHeaderInfo.ThumbnailData);
                    using var data = TextureData.LoadFrom(ms);
                    if (ttq.IsAborting)
                    {
                        throw new TaskCanceledException();
                    }
                    // The original pixel size is kept and passed to texture creation, since
                    // MakePowerOf2 may change the data's size on hardware that needs power-of-two
                    // textures.
                    IntVector2 prevSize = data.PixelSize;
                    if (App.Graphics.Capabilities.RequiresPowerOf2Textures)
                    {
                        data.MakePowerOf2();
                    }
                    tex = App.Graphics.Textures.Create(data, TextureSampleMode.Linear, TextureUVMode.Clamp, TextureUVMode.Clamp, PerformanceMode.NoPreference, prevSize);
                }
                catch (Exception e)
                {
                    Logger.Log("Error loading saved game thumbnail: " + e);
                }
            }
            if (ttq.IsAborting)
            {
                throw new TaskCanceledException();
            }
            // Widget changes are posted to the main thread, and the mode filter is applied to the
            // header's mode there.
            App.Director.ExecuteOnMainThread(delegate
            {
                li.SelfInputActive = _gameModeFilter == null || _gameModeFilter(saveHeaderInfo.Mode);
                Update(date, saveHeaderInfo);
                if (tex != null)
                {
                    li.ImageSprite.CopySpriteFrom(tex);
                }
            });
        }

        // Builds the item's XML text: the name at size 20 and a small spacer, then at size 14 the
        // mode name, the optional tier, credits, fame and mods flag, and the date on its own line.
        // The default arguments give blanks for the first pass.
        void Update(string date = " ", GameRoot.SaveHeaderInfo gameSaveData = null)
        {
            string modeName = " ";
            if (gameSaveData != null && gameSaveData.Mode != null)
            {
                // The mode's display name comes from the key mode + "Config/Name"; a missing key
                // shows the Unknown text instead.
                if (!Strings.TryGetText(gameSaveData.Mode + "Config/Name", out modeName))
                {
                    modeName = Strings.GetText("Misc/Unknown");
                }
            }
            string itemText;
            if (gameSaveData != null)
            {
                itemText = $"<s20>{name}</s20><s6>\n\n</s6><s14><good>{modeName}</good>";
                if (gameSaveData.Tier.HasValue)
                {
                    itemText = itemText + "  " + gameSaveData.Tier.Value.ToXmlTierString();
                }
                if (gameSaveData.Credits.HasValue)
                {
                    itemText = itemText + "  " + gameSaveData.Credits.Value.ToXmlCostString();
                }
                if (gameSaveData.Fame.HasValue)
                {
                    itemText = itemText + "  " + gameSaveData.Fame.Value.ToXmlFameStringWithColor();
                }
                if (gameSaveData.Mods?.Count > 0)
                {
                    itemText = itemText + "  <bad>" + Strings.GetText("LoadSaveGame/UsesMods") + "</bad>";
                }
            }
            else
            {
                itemText = $"<s20>{name}</s20><s6>\n\n</s6><s14><good>{modeName}</good>";
            }
            // An alpha of 127 out of 255 shows the date at about half opacity.
            itemText = itemText + "\n<color r='255' g='255' b='255' a='127'>" + date + "</color></s14>";
            li.Text = itemText;
        }
    }

    /// <summary>
    /// The library is released once the state has been popped. Dispose handles the textures and the
    /// queue.
    /// </summary>
    protected override void PoppedDelayed()
    {
        base.PoppedDelayed();
        _library?.Dispose();
    }

    /// <summary>
    /// The response is set before popping so that Show, which is awaiting PushState, reads
    /// Canceled.
    /// </summary>
    private void OnCanceled(object sender, EventArgs e)
    {
        Response = DialogResponse.Canceled;
        App.Director.PopState(this);
        this.Canceled?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reached from the OK button, the Confirm hotkey, an item double-click and the file picker. In
    /// load mode it first checks for missing mods and stops if the player declines; in save mode it
    /// asks before overwriting an existing file. The response is set and the state popped only when
    /// these checks pass.
    /// </summary>
    private async void OnConfirmed(object sender, EventArgs e)
    {
        if (_mode == LoadSaveGameDialogMode.Load && !await PromptForModsSync(Filename, _allowModSync))
        {
            return;
        }
        // Load mode, or a save to a file that does not yet exist, counts as confirmed without
        // asking.
        bool confirmed = _mode != LoadSaveGameDialogMode.Save || !File.Exists(Filename);
        if (!confirmed)
        {
            confirmed = (await TwoButtonDialog.Show(Strings.GetText("LoadSaveGame/ConfirmOverwrite")) == TwoButtonDialog.DialogResponse.Yes);
        }
        if (confirmed)
        {
            Response = DialogResponse.Confirmed;
            App.Director.PopState(this);
            this.Confirmed?.Invoke(this, EventArgs.Empty);
        }
    }

    private static ITextProvider GetTitleText(LoadSaveGameDialogMode mode)
    {
        return mode switch
        {
            LoadSaveGameDialogMode.Load => Strings.KeyString("LoadSaveGame/TitleLoad"),
            LoadSaveGameDialogMode.Save => Strings.KeyString("LoadSaveGame/TitleSave"),
            _ => throw new NotSupportedException($"LoadSaveGameDialogMode '{mode}' is not supported."),
        };
    }

    private static ITextProvider GetOkayBtnText(LoadSaveGameDialogMode mode)
    {
        return mode switch
        {
            LoadSaveGameDialogMode.Load => Strings.KeyString("LoadSaveGame/OkayLoad"),
            LoadSaveGameDialogMode.Save => Strings.KeyString("LoadSaveGame/OkaySave"),
            _ => throw new NotSupportedException($"LoadSaveGameDialogMode '{mode}' is not supported."),
        };
    }

    /// <summary>
    /// Compares each item's name with the given name, ignoring case under the current culture. The
    /// first match is selected, and if there is none the selection is cleared.
    /// </summary>
    private void SelectGameWithName(string name)
    {
        foreach (ImageListItem child in _savedGameList.Children)
        {
            string text = (string)child.UserData;
            if (text.Equals(name, StringComparison.CurrentCultureIgnoreCase))
            {
                _savedGameList.SelectedWidget = child;
                return;
            }
        }
        _savedGameList.SelectedWidget = null;
    }

    /// <summary>
    /// Windows Forms file picker limited to .savedgame files. A chosen path becomes Filename and is
    /// confirmed at once, passing through the same mod check as a listed save.
    /// </summary>
    private void OnLoadFromFileClicked(object sender, EventArgs e)
    {
        var ofd = new System.Windows.Forms.OpenFileDialog();
        ofd.Filter = "Garvetix Saved Game (*.savedgame)|*.savedgame";
        ofd.RestoreDirectory = true;
        if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            _overrideFilename = ofd.FileName;
            this.OnConfirmed(null, null);
        }
    }

    /// <summary>
    /// Opens the current folder in the system shell and shows any failure as a message.
    /// </summary>
    private void OnOpenFolderClicked(object sender, EventArgs e)
    {
        try
        {
            Util.ShellExecute(_library.Folder);
        }
        catch (Exception ex)
        {
            OneButtonDialog.Show(ex.Message);
        }
    }
}
