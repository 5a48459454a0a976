/*
 * Runs a mod manager window that lists installed mods with a checkbox each, shows details of the
 * selected mod, and on Okay saves the checked set to Settings.EnabledMods and offers a restart.
 * Each ModItem row holds a reference back to the dialog: it reads the dialog's
 * _skipCompatibilityCheck flag, which is set around enables made in code, and asks the dialog to
 * refresh its Activate/Deactivate buttons. PopulateModsList rebuilds the rows from
 * ModInfo.LoadMods and keeps unsaved checkbox states by folder. It runs on Pushed, after an
 * install or uninstall, and from Steam Workshop callbacks that the constructor registers and
 * Popped removes. SynchronizeMods enables and disables rows by mod ID, subscribes to Workshop
 * items that are missing, and remembers their IDs so the next rebuild can enable them once they
 * appear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DialogResult = System.Windows.Forms.DialogResult;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using System.Xml;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Mods;
using Garvetix.Multiplayer;
using Garvetix.Steamworks;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.IO;
using Halfling.Logging;
using Steamworks;
using AutoSizeMode = Halfling.Gui.AutoSizeMode;
using Button = Halfling.Gui.Button;
using Label = Halfling.Gui.Label;

namespace Garvetix.Gui
{
	/// <summary>
	/// The row checkboxes hold the only copy of each mod's enabled state until Okay writes them to
	/// Settings.EnabledMods, so Cancel or the close button drops every change.
	/// </summary>
	internal class ModsDialog : DialogBase
	{
		// -----------------
		// - Inner Classes -
		// -----------------
		private class ModItem : LayoutBox, ISelectableWidget
		{
			// ----------
			// - Fields -
			// ----------
			private readonly ModsDialog _dialog;
			/// <summary>
			/// The text part of a row; its selection controller is moved onto this row in the
			/// constructor.
			/// </summary>
			private readonly ListItem _item;
			/// <summary>
			/// The checkbox at the row's left edge; IsModEnabled reads and writes its IsSelected,
			/// so this is the row's enabled state.
			/// </summary>
			private readonly ToggleButton _toggle;

			// -----------------
			// - Construction -
			// -----------------
			public ModItem(ModsDialog dialog, ModInfo modInfo, bool? overrideEnabled)
			{
				if (dialog == null)
				{
					throw new ArgumentNullException("dialog");
				}

				if (modInfo == null)
				{
					throw new ArgumentNullException("modInfo");
				}

				_dialog = dialog;
				ModInfo = modInfo;

				NineSlice.Flags = Halfling.Gui.NineSliceFlags.None;
				Height = 32;

				// The item fills the row but starts 32 pixels in, leaving room for the 32-wide
				// toggle that is placed at the left edge below.
				_item = new ListItem();
				_item.PercentileRect = new Rect(0, 0, 100, 100);
				// XmlFormatting is turned on for every visual state, so the localized on/off text
				// containing the mod name is read as markup in whichever state the row is drawn.
				_item.SelectedTextRenderer.XmlFormatting = true;
				_item.StateNormalTextRenderer.XmlFormatting = true;
				_item.StateHighlightedTextRenderer.XmlFormatting = true;
				_item.StatePressedTextRenderer.XmlFormatting = true;
				_item.StateDisabledTextRenderer.XmlFormatting = true;
				_item.Left = 32;
				// Double-clicking the text flips the checkbox through IsModEnabled, in the same
				// way the Activate and Deactivate buttons do.
				_item.DoubleClicked += (a, b) => IsModEnabled = !IsModEnabled;
				AddChild(_item);

				// Remove the existing selection controller (ListItem's parent is ListEntry, which has its own parent ListBox)
				// and use a new one here that's not tied to the ListBox.
				_item.Components.Remove(_item.SelectionController);
				Components.Add(_item.SelectionController);

				_toggle = new ToggleButton(ToggleButton.Style.Check);
				_toggle.PercentileRect = new Rect(0, 0, 0, 100);
				_toggle.Width = 32;
				// A non-null overrideEnabled wins, so a rebuilt row keeps its unsaved checkbox
				// state; null falls back to whether the saved settings contain this mod's folder.
				_toggle.IsSelected = overrideEnabled ?? Settings.EnabledMods.Contains(modInfo.Folder);
				AddChild(_toggle);

				// The text and the initial IsSelected are set before the handlers are attached, so
				// building a row shows no compatibility prompt and does not call
				// RefreshToggleButtons.
				_item.TextProvider = GetText(_toggle.IsSelected);
				// Selected is used only for the prompt on enabling, while SelectionChanged runs on
				// both enabling and disabling to keep the text and dialog buttons current.
				_toggle.Selected += OnEnabled;
				_toggle.SelectionChanged += OnEnabledOrDisabled;
			}

			// ----------------
			// - ISelectable  -
			// ----------------
			ISelectionManager ISelectableWidget.SelectionManager
			{
				// Forwards the list's selection manager to the moved controller, so selecting in
				// the ListBox still drives this row's highlight and the dialog's WidgetSelected
				// events.
				set { _item.SelectionController.SelectionManager = value; }
			}

			// ---------------
			// - Public API -
			// ---------------
			public ModInfo ModInfo { get; }
			/// <summary>
			/// This is write-only; the right-click handler uses it to select a row before its
			/// context menu opens.
			/// </summary>
			public bool IsSelected { set { _item.IsSelected = value; } }
			public bool IsModEnabled { get { return _toggle.IsSelected; } set { _toggle.IsSelected = value; } }

			// -----------
			// - Helpers -
			// -----------
			private ITextProvider GetText(bool enabled)
			{
				// Picks the "on" or "off" format string and fills it with the mod name.
				return enabled ? Strings.KeyStringFmt("Mods/ModOnFmt", ModInfo.Name) : Strings.KeyStringFmt("Mods/ModOffFmt", ModInfo.Name);
			}

			/// <summary>
			/// The checkbox is already on when this runs. The flag is read before the await, so an
			/// enable made in code while the flag is set never prompts. Choosing Action2 unchecks
			/// the box, and that fires OnEnabledOrDisabled again.
			/// </summary>
			private async void OnEnabled(object sender, EventArgs e)
			{
				// If this mod isn't compatible with the current game version, give the user a chance to undo enabling it
				if (!_dialog._skipCompatibilityCheck && !ModInfo.IsCompatibleWithGameVersion())
				{
					var response = await TwoButtonDialog.Show(Strings.GetText("Mods/IncompatibleWarning"));
					if (response == TwoButtonDialog.DialogResponse.Action2)
					{
						_toggle.IsSelected = false;
					}
				}
			}

			/// <summary>
			/// Runs on every checkbox change, whether it comes from a click, a double-click, the
			/// Activate/Deactivate buttons or code.
			/// </summary>
			private void OnEnabledOrDisabled(object sender, EventArgs e)
			{
				_item.TextProvider = GetText(_toggle.IsSelected);

				_dialog.RefreshToggleButtons();
			}
		}

		// ---------------
		// - Constants   -
		// ---------------
		private const int DEFAULT_WIDTH = 700;
		/// <summary>
		/// The default size is also the minimum window size; the list column is half of the width
		/// (350) and the list is DEFAULT_HEIGHT - 260 = 240 pixels tall.
		/// </summary>
		private const int DEFAULT_HEIGHT = 500;

		// ----------
		// - Fields -
		// ----------
		private readonly WindowBox _window;
		private readonly ListBox<ModItem> _mods;
		private readonly ScrollBox _descBox;
		private readonly Button _activateBtn;
		private readonly Button _deactivateBtn;
		private readonly Label _downloadLbl;
		/// <summary>
		/// Workshop IDs that SynchronizeMods subscribed to. PopulateModsList removes an ID and
		/// checks its row when a mod with that SteamID appears, and an ID whose mod never appears
		/// stays in the set.
		/// </summary>
		private readonly HashSet<string> _autoEnableWorkshopMods;
		/// <summary>
		/// While true, a mod enabled in code does not show the incompatibility prompt; it is set
		/// and cleared around each such enable.
		/// </summary>
		private bool _skipCompatibilityCheck;

		// -----------------
		// - Construction -
		// -----------------
		/// <summary>
		/// A window with the list of installed mods on the left and the selected mod's description on
		/// the right; under the list, the buttons that switch the selected mod on or off, install a mod
		/// from a zip and open the mod folders; at the bottom, Okay and Cancel.
		/// </summary>
		public ModsDialog()
		{
			_autoEnableWorkshopMods = new HashSet<string>();

			var toolTip = new ToolTipLabel();
			AddDropTarget(toolTip);
			ToolTipDisplay = toolTip;

			_window = new WindowBox
			{
				Size = new IntVector2(DEFAULT_WIDTH, DEFAULT_HEIGHT),
				BoundsProvider = RootWidget,
				TitleTextProvider = Strings.KeyString("Mods/Title"),
				AutoClose = false
			};
			// Using the starting size as the minimum lets the user enlarge the window but never
			// shrink it below 700x500.
			_window.ResizeController.MinSize = _window.Size;
			// Closing the window counts as Cancel.
			_window.CloseButton.Clicked += OnCanceled;
			AddChild(_window);

			// A bottom strip 60 pixels tall, docked to the window, holds Okay, Cancel and the
			// download counter.
			SimpleBox buttonBox = new();
			buttonBox.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
			buttonBox.DockMode = DockMode.Bottom;
			buttonBox.Height = 60;
			buttonBox.NineSlice.Flags = NineSliceFlags.Top;
			buttonBox.Children.BorderPadding = new Borders(10);
			_window.DockedChildren.Add(buttonBox);

			// Okay takes the first quarter and Cancel the second; Right = -5 and Left = 5 leave a
			// 10-pixel gap between them.
			Button okayBtn = new(WidgetRules.Instance.OkayButton)
			{
				PercentileRect = new Rect(0, 0, 25, 100),
				Right = -5,
				TextProvider = Strings.KeyString("Misc/Okay"),
				Hotkey = Inputs.General.Confirm
			};
			okayBtn.Clicked += OnOkayClicked;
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

			// The download counter fills the right half of the strip and stays hidden until
			// PopulateModsList finds Workshop downloads in progress.
			_downloadLbl = new Label
			{
				PercentileRect = new Rect(50, 0, 50, 100),
				Left = 5,
				SelfActive = false
			};
			buttonBox.AddChild(_downloadLbl);

			// The left column stacks the mod list and then the five buttons from top to bottom.
			var listBox = new LayoutBox
			{
				NineSlice = { Flags = NineSliceFlags.Right },
				DockMode = DockMode.Left,
				Width = DEFAULT_WIDTH / 2,
				Children = { BorderPadding = new Borders(10), WidgetPadding = new Vector2(5), LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom }
			};
			_window.DockedChildren.Add(listBox);

			_mods = new ListBox<ModItem>
			{
				Height = DEFAULT_HEIGHT - 260
			};
			_mods.SelectionManager.WidgetSelected += OnModSelected;
			_mods.SelectionManager.WidgetDeselected += OnModDeselected;
			listBox.AddChild(_mods);

			// A local helper that creates a 30-pixel-tall button, wires its handler and appends it
			// to the left column in call order.
			Button AddButton(string key, EventHandler<EventArgs> onClicked)
			{
				var button = new Button { Height = 30, TextProvider = Strings.KeyString(key) };
				button.Clicked += onClicked;
				listBox.AddChild(button);
				return button;
			}

			// Activate and Deactivate are kept in fields because RefreshToggleButtons shows, hides
			// and enables them by selection.
			_activateBtn = AddButton("Mods/Activate", OnActivateClicked);
			_deactivateBtn = AddButton("Mods/Deactivate", OnDeactivateClicked);
			AddButton("Mods/InstallMod", OnInstallModClicked);
			AddButton("Mods/ShowBuiltInFolder", OnShowBuiltInFolderClicked);
			AddButton("Mods/ShowUserFolder", OnShowUserFolderClicked);

			// The description area fills whatever space the docked strip and the left column
			// leave.
			_descBox = new ScrollBox
			{
				NineSlice = { Flags = NineSliceFlags.None },
				AnchorRect = AnchorPresets.Fill,
				Children = { BorderPadding = new Borders(10), WidgetPadding = new Vector2(5), LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom }
			};
			_window.AddChild(_descBox);

			WidgetRules.AddDialogTweens(this, _window);
			WidgetRules.AddBlur(_window);

			// Popped unregisters these; the list is rebuilt as Workshop items come and go.
			if (Steam.IsInitialized)
			{
				Steam.RegisterCallback<RemoteStoragePublishedFileSubscribed_t>(OnWorkshopItemSubscribed);
				Steam.RegisterCallback<RemoteStoragePublishedFileUnsubscribed_t>(OnWorkshopItemUnsubscribed);
				Steam.RegisterCallback<ItemInstalled_t>(OnWorkshopItemInstalled);
			}
		}

		// -----------
		// - Methods -
		// -----------
		public async void SynchronizeMods(IEnumerable<ModData> enableTheirMods, IEnumerable<ModData> disableOurMods = null)
		{
			// Get enabled and disabled mod counts
			Dictionary<string, ModData> toEnable = new Dictionary<string, ModData>();
			// TryAdd keeps the first entry for a repeated ID, so duplicates in the incoming list
			// count once.
			foreach (ModData m in enableTheirMods)
			{
				toEnable.TryAdd(m.ID, m);
			}

			// The enabling loop sets the flag so that matching mods are switched on without an
			// incompatibility prompt; the flag is cleared again before the first await.
			_skipCompatibilityCheck = true;
			int enabledCount = 0;
			// Every matched ID is removed, so toEnable ends up holding only the mods not installed
			// here. For example, with A, B and C requested and only A and B installed,
			// enabledCount is 2 and C is left. Mods that were already checked are counted as well.
			foreach (ModItem mod in _mods.Children)
			{
				if (toEnable.Remove(mod.ModInfo.ID))
				{
					mod.IsModEnabled = true;
					++enabledCount;
				}
			}

			_skipCompatibilityCheck = false;

			// Disabling needs no flag, because the prompt only runs when a mod is switched on.
			int disabledCount = 0;
			if (disableOurMods is not null)
			{
				HashSet<string> mods = new HashSet<string>(disableOurMods.Select(static md => md.ID));
				foreach (ModItem mod in _mods.Children)
				{
					if (mods.Remove(mod.ModInfo.ID))
					{
						mod.IsModEnabled = false;
						++disabledCount;
					}
				}
			}

			// Go through to-enable list and kick of workshop downloads for missing mods
			int downloadingCount = 0;
			if (Steam.IsInitialized)
			{
				// The loop runs over a copy of the values because matching entries are removed
				// from toEnable inside it.
				foreach (ModData mod in new List<ModData>(toEnable.Values))
				{
					string workshopID = mod.SteamID;
					ulong workshopIDLong;
					// Entries without a SteamID, or with one that does not parse as a ulong, stay
					// in toEnable and are counted as failed.
					if (workshopID is not null && ulong.TryParse(workshopID, out workshopIDLong))
					{
						// Subscriptions are awaited one at a time. A null result or a result other
						// than OK leaves the mod in toEnable.
						RemoteStorageSubscribePublishedFileResult_t? result = await Steam.GetAsyncResult<RemoteStorageSubscribePublishedFileResult_t>(SteamUGC.SubscribeItem(new PublishedFileId_t(workshopIDLong)));
						if (result is not null)
						{
							RemoteStorageSubscribePublishedFileResult_t r = result.GetValueOrDefault();
							if (r.m_eResult == EResult.k_EResultOK)
							{
								// A subscribed mod leaves the failed count, and its ID is
								// remembered so the rebuild that follows its install enables it.
								toEnable.Remove(mod.ID);
								_autoEnableWorkshopMods.Add(workshopID);
								++downloadingCount;
							}
						}
					}
				}
			}

			// Build up confirmation message from results
			StringBuilder results = new StringBuilder();
			// Separates the parts of the message with a blank line; the first part gets no
			// separator.
			void AppendResult(string str)
			{
				if (results.Length > 0)
				{
					results.Append("\n\n");
				}

				results.Append(str);
			}

			// Example: 2 enabled, 1 downloading and 0 failed give a message of two paragraphs, and
			// all counts at zero give the NoChanges text.
			if (enabledCount > 0)
			{
				AppendResult(Strings.FormatText("Mods/ModsEnabledFmt", enabledCount));
			}

			if (disabledCount > 0)
			{
				AppendResult(Strings.FormatText("Mods/ModsDisabledFmt", disabledCount));
			}

			if (downloadingCount > 0)
			{
				AppendResult(Strings.FormatText("Mods/ModsDownloadingFmt", downloadingCount));
			}

			if (toEnable.Count > 0)
			{
				AppendResult(Strings.FormatText("Mods/ModsFailedFmt", toEnable.Count));
			}

			if (results.Length == 0)
			{
				results.Append(Strings.GetText("Mods/NoChanges"));
			}

			// Give the user some notice we're done, in case the connection hangs while downloading mods
			OneButtonDialog.Show(results.ToString());
		}

		// -------------------------
		// - DialogBase Overrides -
		// -------------------------
		protected override void Pushed()
		{
			base.Pushed();

			// Filled once the dialog is on the stack, so a mod's load error is shown over it.
			PopulateModsList();
			// After a rebuild nothing is selected, so this hides Activate and Deactivate.
			RefreshToggleButtons();
		}

		protected override void Popped()
		{
			base.Popped();

			// This matches the registration in the constructor, so closed dialogs stop rebuilding
			// their lists on Workshop events.
			if (Steam.IsInitialized)
			{
				Steam.UnregisterCallback<RemoteStoragePublishedFileSubscribed_t>(OnWorkshopItemSubscribed);
				Steam.UnregisterCallback<RemoteStoragePublishedFileUnsubscribed_t>(OnWorkshopItemUnsubscribed);
				Steam.UnregisterCallback<ItemInstalled_t>(OnWorkshopItemInstalled);
			}
		}

		public override void Input()
		{
			// XmlFormatting is on for the row texts and the description label, so mod-supplied
			// text is read as markup. This catch turns an exception whose InnerException is an
			// XmlException into a cleared description and an error dialog instead of letting it
			// escape.
			try
			{
				base.Input();
			}
			catch(Exception ex)
			{
				// Catch and handle XmlExceptions, to prevent a crash.
				if(ex.InnerException is XmlException)
				{
					// Unselect the bad mod dialog.
					_mods.SelectedWidget = null;
					// Clear the XML contents.
					_descBox.Children.Clear();

					// If we're still in the ModDialog, then the error occurred during Mod Selection.
					if (App.Director.PeekState() == this)
					{
						// XML Parsing exceptions wrap the actual exception in the InnerException.
						ExceptionDialog.Show(ex);
					}
				}
				else
				{
					// Any other exception is passed on unchanged.
					throw;
				}
			}
		}

		public override void Draw()
		{
			// This applies the same recovery as Input to exceptions thrown while drawing.
			try
			{
				base.Draw();
			}
			catch(Exception ex)
			{
				// Catch and handle XmlExceptions, to prevent a crash.
				if(ex.InnerException is XmlException)
				{
					// Unselect the bad mod dialog.
					_mods.SelectedWidget = null;
					// Clear the XML contents.
					_descBox.Children.Clear();

					// If we're still in the ModDialog, then the error occurred during Mod Selection.
					if (App.Director.PeekState() == this)
					{
						// XML Parsing exceptions wrap the actual exception in the InnerException.
						ExceptionDialog.Show(ex);
					}
				}
				else
				{
					// Anything not wrapping an XmlException is rethrown as it is.
					throw;
				}
			}
		}

		// -----------
		// - Helpers -
		// -----------
		private void PopulateModsList()
		{
			// Read old mods state so we keep any enable/disable checkboxes, in case a mod was added
			// or some other thing we're repopulating the list for.
			Dictionary<AbsolutePath, bool> oldMods = new Dictionary<AbsolutePath, bool>();
			// Checkbox states are remembered by folder, because the rebuild creates new ModItem
			// objects and the selection is lost.
			foreach (ModItem mod in _mods.Children)
			{
				oldMods.Add(mod.ModInfo.Folder, mod.IsModEnabled);
			}

			// The description is cleared together with the rows, because no row stays selected
			// after the rebuild.
			_mods.Children.Clear();
			_descBox.Children.Clear();

			List<ValueTuple<string, string>> errors = new List<(string, string)>();
			foreach (ModInfo modInfo in ModInfo.LoadMods(false, false, out bool missingDependencies, errors))
			{
				// If this mod was previously in the list, keep its enable/disable checkbox setting.
				bool? previousEnabled = null;
				// Only folders that were in the old list pass an override; new mods take their
				// state from the saved settings.
				if (oldMods.TryGetValue(modInfo.Folder, out bool wasEnabled))
				{
					previousEnabled = wasEnabled;
				}

				ModItem mi = new ModItem(this, modInfo, previousEnabled);
				_mods.AddChild(mi);

				// Auto-enable mod if we previously thought we needed to download it from the Workshop
				if (mi.ModInfo.SteamID is string id && _autoEnableWorkshopMods.Remove(id))
				{
					_skipCompatibilityCheck = true;
					mi.IsModEnabled = true;
					_skipCompatibilityCheck = false;
				}

				// Right-click to bring up the context menu
				mi.ConfigureAltClick(Inputs.General.UIAltClick, (a, b) =>
				{
					// Selecting the row first makes the description show the mod that the menu
					// acts on.
					mi.IsSelected = true;

					ContextMenu menu = new ContextMenu();
					menu.AddItem(Strings.KeyString("Mods/ShowFolder"), null, (a, b) =>
					{
						try
						{
							Halfling.Util.ShellExecute(modInfo.Folder);
						}
						catch(Exception ex)
						{
							OneButtonDialog.Show(ex.Message);
						}
					});

					// Uninstall, package and upload are offered only for mods installed by the
					// user.
					if (mi.ModInfo.InstallSource == ModInstallSource.User)
					{
						menu.AddItem(Strings.KeyString("Mods/UninstallMod"), null, async (a, b) =>
						{
							TwoButtonDialog.DialogResponse r = await TwoButtonDialog.Show(Strings.GetText("Mods/UninstallConfirm"));
							if (r == TwoButtonDialog.DialogResponse.Action1)
							{
								try
								{
									// A busy dialog without buttons covers the delete, which runs
									// on a worker thread; finally pops it whether the delete
									// succeeds or throws.
									ZeroButtonDialog zbd = new ZeroButtonDialog(Strings.GetText("Mods/UninstallingMod"));
									App.Director.PushState(zbd);

									// If Delete throws, the catch returns before the settings
									// change and the list refresh.
									try
									{
										await Task.Run(()=>
										{
											Directory.Delete(modInfo.Folder, true);
										});
									}
									finally
									{
										App.Director.PopState(zbd);
									}
								}
								catch (Exception ex)
								{
									ExceptionDialog.Show(ex);
									return;
								}

								// The folder is dropped from the saved settings right away, and
								// then the list is rebuilt without the deleted mod.
								Settings.EnabledMods.Remove(modInfo.Folder);
								PopulateModsList();
								OneButtonDialog.Show(Strings.GetText("Mods/UninstallComplete"));
							}
						});

						menu.AddItem(Strings.KeyString("Mods/CreatePackage"), null, (a, b) =>
						{
							SaveFileDialog dialog = new SaveFileDialog();
							dialog.InitialDirectory = App.Platform.GetSpecialFolder(SpecialFolder.Desktop);
							dialog.FileName = modInfo.Folder.Filename + ".zip";
							dialog.RestoreDirectory = true;
							dialog.Filter = "Mod Zip Files (*.zip)|*.zip";

							if (dialog.ShowDialog() == DialogResult.OK)
							{
								try
								{
									// An existing file is deleted first, because
									// ZipFile.CreateFromDirectory throws when the target already
									// exists.
									if (File.Exists(dialog.FileName))
									{
										File.Delete(dialog.FileName);
									}
									// With includeBaseDirectory set to false the mod's files sit
									// at the root of the zip. Installing extracts into a folder
									// named after the zip, and the zip is named after the folder,
									// so a package installs back under the same folder name.
									ZipFile.CreateFromDirectory(modInfo.Folder, dialog.FileName, CompressionLevel.Optimal, false);
								}
								catch (Exception ex)
								{
									ExceptionDialog.Show(ex);
									return;
								}
								OneButtonDialog.Show(Strings.GetText("Mods/CreatePackageSuccessful"));
							}
						});

						if (Steam.IsInitialized)
						{
							menu.AddItem(Strings.KeyString("Mods/WorkshopUpload"), null, (a, b)=>
							{
								App.Director.PushState(new WorkshopUploaderDialog(mi.ModInfo));
							});
						}
					}

					if (Steam.IsInitialized && mi.ModInfo.InstallSource == ModInstallSource.Workshop)
					{
						menu.AddItem(Strings.KeyString("Mods/ViewInWorkshop"), null, (a, b)=>
						{
							// The folder name of a Workshop mod is used as its file ID in the
							// community page URL.
							string fileIDString = mi.ModInfo.Folder.Filename;
							Steam.OpenURL("steam://url/CommunityFilePage/" + fileIDString, out _);
						});

						menu.AddItem(Strings.KeyString("Mods/Unsubscribe"), null, (a, b)=>
						{
							string workshopID = mi.ModInfo.SteamID;
							if (workshopID is not null && ulong.TryParse(workshopID, out ulong workshopIDLong))
							{
								// Only the unsubscribe request is sent here; the list is rebuilt
								// when Steam reports the unsubscribe through the registered
								// callback.
								SteamUGC.UnsubscribeItem(new PublishedFileId_t(workshopIDLong));
							}
						});
					}

					menu.ShowNearCursor(this);
				}, WidgetRules.Instance.RightClickCursor, false);
			}

			// This does not wait for the error dialogs, so the counter below updates while they
			// are still showing.
			ShowErrors(errors);

			if (Steam.IsInitialized)
			{
				// When Steam is not initialized the label keeps whatever state it already had.
				int downloads = Steam.CountInProgressDownloads();
				if (downloads > 0)
				{
					_downloadLbl.TextProvider = Strings.KeyStringFmt("Mods/WorkshopItemsDownloadingFmt", downloads);
					_downloadLbl.SelfActive = true;
				}
				else
				{
					_downloadLbl.SelfActive = false;
				}
			}

		}

		/// <summary>
		/// Each error is logged, and its dialog is awaited before the next one opens, so several
		/// failures appear one after another instead of all at once.
		/// </summary>
		private static async void ShowErrors(IEnumerable<(string, string)> errors)
		{
			foreach ((string name, string error) in errors)
			{
				string message = Strings.FormatText("Mods/ModLoadError", name, error);
				Logger.Log(message);
				await ExceptionDialog.Show(message);
			}
		}

		private void OnModSelected(object sender, WidgetEventArgs e)
		{
			// This relies on the list already having set the selected row when WidgetSelected
			// fires.
			ModInfo modInfo = _mods.SelectedWidget.ModInfo;

			// Update the description box
			_descBox.Children.Clear();

			// If any step fails, such as the logo texture load or an unknown install source, the
			// half-built description is cleared and the message is shown.
			try
			{
				Label lbl = new Label();
				lbl.Text = modInfo.Name;
				lbl.TextRenderer.FontSize = 24;
				lbl.TextRenderer.HAlignment = HAlignment.Left;
				lbl.TextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Clamp;
				lbl.AutoSize.AutoHeightMode = AutoSizeMode.Children;
				_descBox.AddChild(lbl);

				Label installSource = new Label();
				installSource.Text = modInfo.InstallSource switch
				{
					ModInstallSource.User => Strings.GetText("Mods/UserMod"),
					ModInstallSource.BuiltIn => Strings.GetText("Mods/BuiltInMod"),
					ModInstallSource.Workshop => Strings.FormatText("Mods/WorkshopModIDFmt", modInfo.SteamID),
					_ => throw new ArgumentOutOfRangeException()
				};
				// Half alpha shows the secondary details dimmer than the name.
				installSource.RenderSettings.ColorScale = new Halfling.Graphics.Color(1f, 1, 1, 0.5f);
				installSource.TextRenderer.HAlignment = HAlignment.Left;
				installSource.TextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Clamp;
				installSource.AutoSize.AutoHeightMode = AutoSizeMode.Children;
				_descBox.AddChild(installSource);

				Label idLabel = new Label();
				idLabel.Text = $"ID: {modInfo.ID}";
				idLabel.RenderSettings.ColorScale = new Halfling.Graphics.Color(1f, 1, 1, 0.5f);
				idLabel.TextRenderer.HAlignment = HAlignment.Left;
				idLabel.TextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Clamp;
				idLabel.AutoSize.AutoHeightMode = AutoSizeMode.Children;
				_descBox.AddChild(idLabel);

				if (modInfo.Version != null)
				{
					Label versionLabel = new Label();
					versionLabel.TextProvider = Strings.KeyStringFmt("Mods/VersionFmt", modInfo.Version);
					versionLabel.RenderSettings.ColorScale = new Halfling.Graphics.Color(1f, 1, 1, 0.5f);
					versionLabel.TextRenderer.HAlignment = HAlignment.Left;
					versionLabel.TextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Clamp;
					versionLabel.AutoSize.AutoHeightMode = AutoSizeMode.Children;
					_descBox.AddChild(versionLabel);
				}

				if (modInfo.Author != null)
				{
					Label authorLabel = new Label();
					authorLabel.TextProvider = Strings.KeyStringFmt("Mods/AuthorFmt", modInfo.Author);
					authorLabel.RenderSettings.ColorScale = new Halfling.Graphics.Color(1f, 1, 1, 0.5f);
					authorLabel.TextRenderer.HAlignment = HAlignment.Left;
					authorLabel.TextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Clamp;
					authorLabel.AutoSize.AutoHeightMode = AutoSizeMode.Children;
					_descBox.AddChild(authorLabel);
				}

				if (modInfo.Logo != null)
				{
					// Loading with the texture cache turned off means a logo that was replaced on
					// disk is read again when the mod is next selected.
					Image logoImg = new Image(App.Graphics.Textures.Load(modInfo.Logo, textureCache: false));
					logoImg.Sprite.ScaleMode = SpriteScaleMode.CEGUIStyle;
					logoImg.AutoSize.AutoHeightMode = AutoSizeMode.Children;

					_descBox.AddChild(logoImg);
				}

				if (modInfo.Description != null)
				{
					Label description = new Label();
					description.Text = modInfo.Description;
					description.TextRenderer.HAlignment = HAlignment.Left;
					description.TextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Clamp;
					// The description is read as markup; a parse failure wrapped as an
					// XmlException is handled by the catches in Input and Draw.
					description.TextRenderer.XmlFormatting = true;
					description.AutoSize.AutoHeightMode = AutoSizeMode.Children;
					_descBox.AddChild(description);
				}
			}
			catch (Exception ex)
			{
				_descBox.Children.Clear();
				Logger.Log(ex.ToString());
				OneButtonDialog.Show(ex.Message);
			}

			// Runs even after a failure, because the row is still selected.
			RefreshToggleButtons();
		}

		private void OnModDeselected(object sender, WidgetEventArgs e)
		{
			RefreshToggleButtons();
		}

		private async void OnOkayClicked(object sender, EventArgs e)
		{
			// The dialog is popped first, so the restart prompt shows without it underneath.
			App.Director.PopState(this);

			HashSet<AbsolutePath> newEnabledMods = new HashSet<AbsolutePath>();
			foreach (ModItem mod in _mods.Children)
			{
				if (mod.IsModEnabled)
				{
					newEnabledMods.Add(mod.ModInfo.Folder);
				}
			}

			// SetEquals ignores order and duplicates, so checking and then unchecking a mod counts
			// as no change and shows no prompt.
			if (!Settings.EnabledMods.SetEquals(newEnabledMods))
			{
				Settings.EnabledMods = newEnabledMods;
				TwoButtonDialog.DialogResponse result = await TwoButtonDialog.Show(Strings.GetText("Mods/RestartInfo"),
				action1: Strings.GetText("Mods/RestartNow"),
				action2: Strings.GetText("Mods/RestartLater"));
				if (result == TwoButtonDialog.DialogResponse.Action1)
				{
					// Restarts only on RestartNow; RestartLater keeps the saved set for the next
					// launch.
					GameApp.RestartApp("--no-mods");
				}
			}
		}

		private void OnCanceled(object sender, EventArgs e)
		{
			App.Director.PopState(this);
		}

		private async void OnInstallModClicked(object sender, EventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog();
			// The picker starts in roaming app data, falls back to the desktop, and then falls
			// back to the current directory.
			if (App.Platform.TryGetSpecialFolder(SpecialFolder.RoamingAppData, out AbsolutePath appData))
			{
				dialog.InitialDirectory = appData;
			}
			else if (App.Platform.TryGetSpecialFolder(SpecialFolder.Desktop, out AbsolutePath desktop))
			{
				dialog.InitialDirectory = desktop;
			}
			else
			{
				dialog.InitialDirectory = Directory.GetCurrentDirectory();
			}
			dialog.RestoreDirectory = true;
			dialog.Filter = "Mod Zip Files (*.zip)|*.zip";

			if (dialog.ShowDialog() == DialogResult.OK)
			{
				AbsolutePath sourceFile = new AbsolutePath(dialog.FileName);
				// The zip's name without its extension becomes the folder name: for example,
				// "Foo.zip" installs into UserModsFolder/Foo.
				AbsolutePath destFolder = Paths.UserModsFolder / sourceFile.FilenameWithoutExtension;
				try
				{
					if (Directory.Exists(destFolder))
					{
						TwoButtonDialog.DialogResponse response = await TwoButtonDialog.Show(Strings.GetText("Mods/OverwriteConfirm"));
						// Action1 replaces the old folder; any other answer leaves it and stops
						// before extracting.
						if (response == TwoButtonDialog.DialogResponse.Action1)
						{
							Directory.Delete(destFolder, true);
						}
						else
						{
							return;
						}
					}

					ZeroButtonDialog zbd = new ZeroButtonDialog(Strings.GetText("Mods/InstallingMod"));
					App.Director.PushState(zbd);

					try
					{
						// Extraction runs on a worker thread behind the busy dialog, and finally
						// pops the busy dialog even when extraction throws, which then reaches the
						// outer catch.
						await Task.Run(()=>
						{
							ZipFile.ExtractToDirectory(sourceFile, destFolder);
						});
					}
					finally
					{
						App.Director.PopState(zbd);
					}

					List<(string, string)> errors = new List<(string, string)>();
					// A folder that does not load as a mod is deleted again, so a failed install
					// leaves nothing behind.
					if (ModInfo.TryLoadMod(destFolder, ModInstallSource.User, null, out ModInfo modInfo, errors))
					{
						OneButtonDialog.Show(Strings.GetText("Mods/ModInstalled"));
						PopulateModsList();
					}
					else
					{
						// When the load reports no errors, a single "no rules file" entry under an
						// unknown name makes sure the user still sees a message.
						if (errors.Count == 0)
						{
							errors.Add((Strings.GetText("Misc/Unknown"), Strings.GetText("Mods/NoModRulesFile")));
						}

						Directory.Delete(destFolder, true);
						ShowErrors(errors);
					}
				}
				catch (Exception ex)
				{
					ExceptionDialog.Show(ex);
				}
			}
		}

		private static void OnShowBuiltInFolderClicked(object sender, EventArgs e)
		{
			try
			{
				// Open the mod folder
				Halfling.Util.ShellExecute(Paths.BuiltInModsFolder);
			}
			catch(Exception ex)
			{
				OneButtonDialog.Show(ex.Message);
			}
		}

		private static void OnShowUserFolderClicked(object sender, EventArgs e)
		{
			try
			{
				// Open the mod folder
				Halfling.Util.ShellExecute(Paths.UserModsFolder);
			}
			catch(Exception ex)
			{
				OneButtonDialog.Show(ex.Message);
			}
		}

		private void OnActivateClicked(object sender, EventArgs e)
		{
			// This button only takes input while a row is selected and that mod is off, so
			// SelectedWidget is set here.
			_mods.SelectedWidget.IsModEnabled = true;
			RefreshToggleButtons();
		}

		private void OnDeactivateClicked(object sender, EventArgs e)
		{
			// Mirrors Activate: input is possible only while the selected mod is on.
			_mods.SelectedWidget.IsModEnabled = false;
			RefreshToggleButtons();
		}

		/// <summary>
		/// Each of the three Workshop callbacks rebuilds the whole list, which also picks up
		/// auto-enables and the current download count.
		/// </summary>
		private void OnWorkshopItemSubscribed(RemoteStoragePublishedFileSubscribed_t e)
		{
			PopulateModsList();
		}

		private void OnWorkshopItemUnsubscribed(RemoteStoragePublishedFileUnsubscribed_t e)
		{
			PopulateModsList();
		}

		private void OnWorkshopItemInstalled(ItemInstalled_t e)
		{
			PopulateModsList();
		}

		private void RefreshToggleButtons()
		{
			// With a row selected both buttons are shown, but only the one that would change the
			// mod's state takes input; with none selected both are hidden.
			if (_mods.SelectedWidget is not null)
			{
				_activateBtn.SelfActive = true;
				_activateBtn.SelfInputActive = !_mods.SelectedWidget.IsModEnabled;
				_deactivateBtn.SelfActive = true;
				_deactivateBtn.SelfInputActive = _mods.SelectedWidget.IsModEnabled;
			}
			else
			{
				_activateBtn.SelfActive = false;
				_deactivateBtn.SelfActive = false;
			}
		}
	}
}
