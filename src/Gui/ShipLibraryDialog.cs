/*
 * Shows the ship library window, where the player browses library folders and either picks or
 * names a ship file; the resulting path serves the calling mode (load, save, buy, play-test,
 * select or organize). Show builds the dialog, pushes it as a director state, and afterwards reads
 * Response and ShipFilename. Selecting a folder creates a ShipLibrary, a metrics cache and a task
 * queue. The library's add and remove events then create or drop icon tiles, whose stats and icons
 * load through the queue before each tile is inserted in sort order. The name field, the ship
 * selection and the okay button update each other through change handlers. Folder, sort mode,
 * filter and scroll are kept in static fields, so the next opening restores them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes.Creative;
using Garvetix.Ships;
using Halfling;
using Halfling.Application;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.DragAndDrop;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.ObjectBits;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Windows;
using Microsoft.VisualBasic.FileIO;
using HAlignment = Halfling.Graphics.Text.HAlignment;
using Path = System.IO.Path;
using VAlignment = Halfling.Graphics.Text.VAlignment;

namespace Garvetix.Gui
{
	partial class ShipLibraryDialog : DialogBase, IDisposable
	{
		private const int DEFAULT_WIDTH = 792;
		private const int DEFAULT_HEIGHT = 600;
		
		/// <summary>
		/// Small tiles are 130 by 130, and large ones work out to 128*2+9 = 265 on each side.
		/// OnShipAdded picks the size from Settings.ShipLibraryLargeIcons, and the View menu
		/// handlers resize every existing tile.
		/// </summary>
		private static readonly Vector2 SMALL_ICON_SIZE = new Vector2(130.0f, 130.0f);
		private static readonly Vector2 LARGE_ICON_SIZE = new Vector2(128.0f * 2.0f + 9.0f, 128.0f * 2.0f + 9.0f);

		/// <summary>
		/// Response stays None until OnCanceled or OnConfirmed sets it, and Show returns a filename
		/// only for Confirmed.
		/// </summary>
		public enum DialogResponse
		{
			None,
			Confirmed,
			Canceled,
		}

		/// <summary>
		/// These static fields outlive any one dialog. The handlers write the current folder, sort
		/// mode, filter text and scroll here, and the constructor and RestoreScroll read them back
		/// on the next opening.
		/// </summary>
		private static Halfling.IO.AbsolutePath s_defaultFolder;
		private static ShipSortMode s_defaultSortMode = ShipSortMode.Name;
		private static string s_defaultFilter = "";
		private static float s_defaultScroll;

		public event EventHandler<EventArgs> Canceled;
		public event EventHandler<EventArgs> Confirmed;

		public DialogResponse Response { get; private set; } = DialogResponse.None;

		public string ShipFilename
		{
			get
			{
				// A path picked in the system file dialog wins over the library folder and the
				// name field.
				if (_overrideFilename != null)
					return _overrideFilename;
				var folder = _folders.SelectedWidget?.LibraryParams.Folder;
				if (folder == null || string.IsNullOrEmpty(_shipName.Text))
					return null;
				
				// Example: folder Ships and name Ark give Ships/Ark.ship.png. A null result means
				// no folder with a path is selected or the name is empty.
				return (string)(folder / (_shipName.Text + ".ship.png"));
			}
		}

		private readonly ShipDialogMode _mode;

		private readonly WindowBox _window;
		private readonly LayoutBox _lowerBox;
		private readonly Button _okayBtn;
		private readonly TextEditField _shipName;

		private readonly ListBox<ShipFolderItem> _folders;
		private readonly ListBox<ImageListItem> _shipsBox;
		private readonly Label _emptyLbl;
		/// <summary>
		/// Maps each ShipFile to its tile from the moment OnShipAdded starts, before the icon has
		/// loaded. This lets a removal during loading be detected.
		/// </summary>
		private readonly Dictionary<ShipFile, ImageListItem> _shipWidgets;

		private readonly DropList _sortMode;
		private readonly DataBinder<SelectableButton, ShipSortMode> _sortModeBinder;
		private readonly TextEditField _filter;
		private readonly MenuToggleItem _smallIcons;
		private readonly MenuToggleItem _largeIcons;

		/// <summary>
		/// Budget limits: in non-save modes, confirming is enabled only for costs between _minCost
		/// and _maxCost inclusive, and tile cost labels are formatted against them.
		/// </summary>
		private readonly int _minCost;
		private readonly int _maxCost;
		private readonly bool _includeTechsCost;

		/// <summary>
		/// These three exist only while a folder with a real path is selected. OnFolderSelected
		/// creates them, and OnFolderDeselected and Dispose release them.
		/// </summary>
		private ShipLibrary _curLibrary;
		private ShipMetricsCache _curCache;
		private Halfling.Performance.ThreadedTaskQueue _taskQueue;
		/// <summary>
		/// Cost and crew per ship, filled just before a tile is inserted; the sort comparers and
		/// the okay button logic read it.
		/// </summary>
		private readonly Dictionary<ShipFile, (int Cost, int Crew)> _shipStats;
		/// <summary>
		/// Authors are kept per ShipFile for filtering; the weak table does not keep a ShipFile
		/// alive by itself.
		/// </summary>
		private static readonly ConditionalWeakTable<ShipFile, string> s_authors = new ConditionalWeakTable<ShipFile, string>();

		/// <summary>
		/// Set by the system open and save dialogs. When non-null it replaces the composed path,
		/// and it lets OnConfirmed skip the okay button check.
		/// </summary>
		private string _overrideFilename;

		// STATIC METHODS:

		public static async Task<string> Show(ShipDialogMode mode, string defaultShipName = null, int minCost = 0, int maxCost = int.MaxValue,
			bool includeTechsCost = false)
		{
			var dialog = new ShipLibraryDialog(mode, defaultShipName, minCost, maxCost, includeTechsCost);

			await App.Director.PushState(dialog);

			// The dialog is disposed once it stops rendering: at once if it is already inactive
			// when the push returns, otherwise when RenderingDeactivated fires.
			if (!dialog.RootWidget.IsRenderingActive)
			{
				// Already popped :o
				dialog.Dispose();
			}
			else
			{
				dialog.RootWidget.RenderingDeactivated += (_, _) => dialog.Dispose();
			}

			// Callers get null for a cancel, or for any close that did not go through OnConfirmed.
			return dialog.Response == DialogResponse.Confirmed ? dialog.ShipFilename : null;
		}

		// CONSTRUCTORS, DESTRUCTORS & INIT:

		/// <summary>
		/// A window with the ship libraries as a folder tree on the left and the ships of the selected
		/// folder as icons on the right, under a bar with the sort order, the filter and the icon size
		/// menu; at the bottom the ship name and the buttons of this mode. The folder, sort order,
		/// filter and scroll of the last opening are restored.
		/// </summary>
		private ShipLibraryDialog(ShipDialogMode mode, string defaultShipName, int minCost, int maxCost, bool includeTechsCost)
		{
			_mode = mode;
			_minCost = minCost;
			_maxCost = maxCost;
			_includeTechsCost = includeTechsCost;
			_shipWidgets = new Dictionary<ShipFile, ImageListItem>();
			_shipStats = new Dictionary<ShipFile, (int Cost, int Crew)>();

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
			// The window can grow but never shrink below its opening size of 792 by 600.
			_window.ResizeController.MinSize = _window.Size;
			_window.CloseButton.Clicked += OnCanceled;
			AddChild(_window);

			// The lower box holds the name and the buttons; it takes input only while a folder is
			// selected.
			_lowerBox = new LayoutBox
			{
				NineSlice = { Flags = NineSliceFlags.Top },
				DockMode = DockMode.Bottom,
				Height = 100,
				SelfInputActive = false,
				DockedChildren = { BorderPadding = new Borders(10), WidgetPadding = new Vector2(5) }
			};
			_window.DockedChildren.Add(_lowerBox);

			_shipName = new TextEditField
			{
				DockMode = DockMode.Top,
				Height = 35,
				MaxTextLength = 32,
				// Only a save names a new ship; the other modes pick one from the list.
				SelfInputActive = mode == ShipDialogMode.Save
			};
			_shipName.TextChanged += OnShipNameChanged;
			_lowerBox.DockedChildren.Add(_shipName);

			Button AddLowerButton(ITextProvider text, EventHandler<EventArgs> onClicked, Button template = null)
			{
				var button = new Button(template ?? Button.Default)
				{
					DockMode = DockMode.Left,
					Width = 150,
					TextProvider = text
				};
				button.Clicked += onClicked;
				_lowerBox.DockedChildren.Add(button);
				return button;
			}

			// The template gives the okay button its own look. The button starts without input,
			// and OnShipNameChanged enables it once the name is usable.
			_okayBtn = AddLowerButton(GetOkayBtnText(mode), OnConfirmed, WidgetRules.Instance.OkayButton);
			_okayBtn.Hotkey = Inputs.General.Confirm;
			_okayBtn.SelfInputActive = false;
			// Organizing has nothing to confirm.
			_okayBtn.SelfActive = mode != ShipDialogMode.Organize;
			// Organize shows Close instead of Cancel. Both route through OnCanceled, as does the
			// window's close button.
			var cancelBtn = AddLowerButton(Strings.KeyString(mode == ShipDialogMode.Organize ? "Misc/Close" : "Misc/Cancel"), OnCanceled);
			cancelBtn.Hotkey = Inputs.General.Cancel;
			AddLowerButton(Strings.KeyString("ShipLibrary/OpenFolder"), OnOpenFolderClicked);
			// Save adds a button for the system save dialog, Organize adds nothing, and every
			// other mode adds one for the system open dialog.
			if (mode == ShipDialogMode.Save)
				AddLowerButton(Strings.KeyString("ShipLibrary/SaveFile"), OnSaveFileClicked);
			else if (mode != ShipDialogMode.Organize)
				AddLowerButton(Strings.KeyString("ShipLibrary/OpenFile"), OnOpenFileClicked);

			var topBox = new LayoutBox
			{
				NineSlice = { Flags = NineSliceFlags.Bottom },
				DockMode = DockMode.Top,
				Height = 50,
				DockedChildren = { BorderPadding = new Borders(10, 10, 10, 5), WidgetPadding = new Vector2(5) }
			};
			_window.DockedChildren.Add(topBox);

			var viewMenu = new MenuCategory
			{
				DockMode = DockMode.Left,
				Width = 120,
				TextProvider = Strings.KeyString("ShipLibrary/View")
			};
			// The two radio items start from the persisted setting, and the click handlers toggle
			// them by hand.
			_smallIcons = viewMenu.AddToggleItem(MenuToggleItem.Style.Radio, Strings.KeyString("ShipLibrary/SmallIcons"), !Settings.ShipLibraryLargeIcons);
			_smallIcons.Clicked += OnSmallIconsClicked;
			_largeIcons = viewMenu.AddToggleItem(MenuToggleItem.Style.Radio, Strings.KeyString("ShipLibrary/LargeIcons"), Settings.ShipLibraryLargeIcons);
			_largeIcons.Clicked += OnLargeIconsClicked;
			topBox.DockedChildren.Add(viewMenu);

			_sortMode = new DropList
			{
				DockMode = DockMode.Left,
				Width = 200,
				ToolTips = { TextProvider = Strings.KeyString("ShipLibrary/SortModeTip") }
			};
			// Creates one list item per ShipSortMode value, with text keys built from the enum
			// name, e.g. ShipLibrary/SortMode/CostLow.
			_sortModeBinder = _sortMode.ListBox.Children.BindToData((ShipSortMode[])Enum.GetValues(typeof(ShipSortMode)), sortMode => new ListItem
			{
				TextProvider = Strings.KeyString("ShipLibrary/SortMode/" + sortMode),
				ToolTips = { TextProvider = Strings.KeyString("ShipLibrary/SortMode/" + sortMode + "Tip") }
			});
			// Restores the sort mode of the last opening. The selection handler is hooked up after
			// this, so the restore does not fire OnSortModeChanged.
			_sortMode.SelectedWidget = _sortModeBinder.GetWidgetForData(s_defaultSortMode);
			_sortMode.ListBox.SelectionManager.WidgetSelected += OnSortModeChanged;
			topBox.DockedChildren.Add(_sortMode);

			// Seeded with the last filter text; OnShipAdded applies it to each tile as the tile
			// arrives.
			_filter = new TextEditField
			{
				DockMode = DockMode.Fill,
				Text = s_defaultFilter,
				ToolTips = { TextProvider = Strings.KeyString("ShipLibrary/FilterTip") }
			};
			_filter.TextChanged += OnFilterTextChanged;
			topBox.DockedChildren.Add(_filter);

			_folders = new ListBox<ShipFolderItem>
			{
				DockMode = DockMode.Left,
				Width = 220,
				NineSlice = { Flags = NineSliceFlags.Right }
			};
			// Only libraries flagged ShowInLibrary become top-level folder items.
			foreach (var library in ShipLibrary.Libraries)
			{
				if (library.ShowInLibrary)
					_folders.AddChild(new ShipFolderItem(library, true));
			}
			_folders.SelectionManager.WidgetSelected += OnFolderSelected;
			_folders.SelectionManager.WidgetDeselected += OnFolderDeselected;
			_window.DockedChildren.Add(_folders);

			_shipsBox = new ListBox<ImageListItem>
			{
				AnchorRect = AnchorPresets.Fill,
				Children = { LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap, WidgetPadding = new Vector2(5) }
			};
			// Both selection and deselection copy the selected tile's name, or an empty string,
			// into the name field.
			_shipsBox.SelectionManager.WidgetSelected += OnSelectedShipChanged;
			_shipsBox.SelectionManager.WidgetDeselected += OnSelectedShipChanged;
			_shipsBox.VerticalScrollBar.ValueChanged += OnScrollChanged;
			_window.AddChild(_shipsBox);

			// Overlays the ship list and is shown when a folder has no ships or no real path.
			_emptyLbl = new Label
			{
				AnchorRect = AnchorPresets.Fill,
				SelfActive = false,
				TextRenderer = { HAlignment = HAlignment.Center, VAlignment = VAlignment.Center }
			};
			_window.AddChild(_emptyLbl);

			WidgetRules.AddDialogTweens(this, _window);
			WidgetRules.AddBlur(_window);

			// The last folder opened, else the first library.
			_folders.SelectedWidget = (s_defaultFolder != null ? GetFolderMatchingPath(s_defaultFolder, true) : null)
				?? _folders.Children.FirstOrDefault(f => f.LibraryParams.Folder != null);
			// Applied after the folder selection, so the name change handler runs against the
			// chosen library.
			if (defaultShipName != null)
				_shipName.Text = defaultShipName;
			// The scroll position is restored once, just before the first draw.
			AddOneTimePreDrawCallback(RestoreScroll);
		}

		/// <summary>
		/// Clears the selection first. It then releases the folder items and tile textures,
		/// disposes the task queue and library, and writes the metrics cache to disk.
		/// </summary>
		public void Dispose()
		{
			_shipsBox.SelectedWidget = null;

			foreach (var folderItem in _folders.Children)
				folderItem.Dispose();

			foreach (var item in _shipsBox.Children)
				item.ImageSprite.Texture?.Dispose();

			_taskQueue?.Dispose(false);
			_curLibrary?.Dispose();
			_curCache?.SaveCacheFile();
		}

		/// <summary>
		/// The window-level drag handlers are attached only while the dialog is active, and
		/// detached on deactivation.
		/// </summary>
		protected override void ActivatedDelayed()
		{
			base.ActivatedDelayed();

			App.Window.DragEnter += OnDragEnter;
			App.Window.DragDrop += OnDragDrop;
		}

		protected override void DeactivatedDelayed()
		{
			base.DeactivatedDelayed();

			App.Window.DragEnter -= OnDragEnter;
			App.Window.DragDrop -= OnDragDrop;
		}

		private static void OnDragEnter(object sender, DragEventArgs e)
		{
			// Any drag carrying text is accepted; OnDragDrop treats the text as a download URL.
			e.Accept = e.Text != null;
		}

		private async void OnDragDrop(object sender, DragEventArgs e)
		{
			// Drops are refused when no folder with a real path is selected, because the file is
			// written into _curLibrary.Folder.
			if (e.Text == null || _curLibrary?.Folder == null)
			{
				e.Accept = false;
				return;
			}

			e.Accept = true;
			try
			{
				await using var ms = new MemoryStream();

				await Halfling.Util.DownloadFileAsync(Ship.FixShipDownloadURL(e.Text), ms);
				// Rewinds so the image decoder reads from the start of the downloaded bytes.
				ms.Position = 0;

				string shipName = null;
				
				// A URL ending in .ship.png names the ship itself. Otherwise the name is read from
				// the data embedded in the downloaded image.
				if (e.Text.EndsWith(".ship.png", StringComparison.OrdinalIgnoreCase))
				{
					shipName = Ship.GetNameFromFilename(e.Text);
				}
				else
				{
					OBNode node;
					using (var texData = Halfling.Graphics.TextureData.LoadFrom(ms))
						node = Ship.LoadOBNode(texData);

					if (node.ContainsChild(nameof(Ship.Name)))
					{
						shipName = App.ObjectBitsSerializer.ReadFromPath<string>(node, nameof(Ship.Name));
					}
				}

				// An empty or unusable name makes the player choose one, starting from the URL's
				// file name without extension. Cancelling that prompt abandons the import.
				if (string.IsNullOrEmpty(shipName) || !Halfling.IO.FilePath.IsValidFileName(shipName + ".ship.png"))
				{
					shipName = await TwoButtonTextEntryDialog.Show(Strings.GetText("ShipLibrary/ImportCustomName"), Path.GetFileNameWithoutExtension(e.Text),
						filenameCheck: str => Halfling.IO.FilePath.IsValidFileName(str + ".ship.png"));
					if (shipName == null)
						return;
				}

				string path = Path.Combine((string)_curLibrary.Folder, shipName + ".ship.png");
				// An existing file is replaced only after the player confirms the overwrite.
				bool save = !File.Exists(path);
				if (!save)
				{
					save = await TwoButtonDialog.Show(Strings.GetText("ShipLibrary/ConfirmOverwrite")) ==
					       TwoButtonDialog.DialogResponse.ButtonOne;
				}

				if (save)
				{
					// Rewinds, since decoding the image above may have moved the position; the
					// whole buffer is then written as the new file.
					ms.Position = 0;
					using var br = new BinaryReader(ms);
					File.WriteAllBytes(path, br.ReadBytes((int) ms.Length));
				}
			}
			catch (Exception ex)
			{
				// Download, decode and write failures all end here and are shown with the
				// exception message.
				OneButtonDialog.Show(Strings.FormatText("ShipLibrary/ImportError", ex.Message));
			}
		}

		private void OnFolderSelected(object sender, WidgetEventArgs e)
		{
			// Any selected folder, even one without a path, enables the name field and buttons.
			_lowerBox.SelfInputActive = true;

			var parameters = _folders.SelectedWidget.LibraryParams;
			// Only folders with a real path get a library, cache and queue. Folders without one
			// just show the empty label, with a different text when they have virtual subfolders.
			if (parameters.Folder != null)
			{
				_curLibrary = new ShipLibrary(parameters);

				_curLibrary.ShipAdded += OnShipAdded;
				_curLibrary.ShipRemoved += OnShipRemoved;

				_curCache = new ShipMetricsCache(_curLibrary.Folder);

				// Remembered so the next opening of the dialog returns to this folder.
				s_defaultFolder = _curLibrary.Parameters.Folder;

				_taskQueue = new Halfling.Performance.ThreadedTaskQueue(1);

				if (_curLibrary.Count > 0)
				{
					_emptyLbl.SelfActive = false;
					// Existing ships go through the same path as ships added later, each loading
					// in the background.
					foreach (ShipFile ss in _curLibrary)
						OnShipAdded(ss);
				}
				else
				{
					_emptyLbl.SelfActive = true;
					// The empty text tells a folder that only has subfolders apart from a truly
					// empty one.
					if (Directory.GetDirectories(parameters.Folder).Length > 0)
						_emptyLbl.TextProvider = Strings.KeyString("ShipLibrary/FolderEmptyHasSubfolders");
					else
						_emptyLbl.TextProvider = Strings.KeyString("ShipLibrary/FolderEmpty");
				}
			}
			else
			{
				_emptyLbl.SelfActive = true;
				if (parameters.VirtualSubFolders is not null && parameters.VirtualSubFolders.Count > 0)
				{
					_emptyLbl.TextProvider = Strings.KeyString("ShipLibrary/FolderEmptyHasSubfolders");
					return;
				}

				_emptyLbl.TextProvider = Strings.KeyString("ShipLibrary/FolderEmpty");
			}
		}

		/// <summary>
		/// Creates a tile for a ship and loads its cost, crew, author, description and icon through
		/// the task queue. It then configures the tile and inserts it at its sorted position. The
		/// tile is registered before the await, so OnShipRemoved can find it while loading is still
		/// pending.
		/// </summary>
		private async void OnShipAdded(ShipFile ss)
		{
			_emptyLbl.SelfActive = false;

			var ili = new ImageListItem(WidgetRules.Instance.ToolButton);
			_shipWidgets.Add(ss, ili);

			int cost = 0, crew = 0;
			string author = null;
			string description = null;
			Halfling.Graphics.Texture icon = null;

			try
			{
				// The metrics come from the folder's cache, and the icon is decoded in the same
				// queued job. The locals are assigned inside the job and read after the await.
				await _taskQueue.Run(ttq =>
				{
					// Retrieve the ship metrics from the cache.
					_curCache.GetShipMetrics(ss.FilePath.Filename, out var mass, out cost, out var techsCost, out crew, out author, out description);
					
					if (_includeTechsCost) // This means we want to throw the Techs cost into the total cost.
					{
						cost += techsCost;
					}
					
					icon = LoadIcon(ttq, ss.FilePath);

				});
			}
			catch
			{
				// We were aborted
				return;
			}

			// If the ship was removed while loading, or removed and added again so that a newer
			// tile owns the entry, this stale tile is dropped.
			if (!_shipWidgets.TryGetValue(ss, out var widget) || ili != widget)
			{
				// We were removed
				return;
			}
			
			// The author is stored for OnFilterTextChanged, which re-tests tiles later without
			// reloading metrics.
			s_authors.AddOrUpdate(ss, author);
			
			// UserData must be set before insertion, since every sort comparer casts it back to
			// ShipFile.
			ili.UserData = ss;
			ili.Size = Settings.ShipLibraryLargeIcons ? LARGE_ICON_SIZE : SMALL_ICON_SIZE;
			ili.Text = ss.ShipName;
			// Tiles that fail the current filter are inserted hidden rather than left out.
			ili.SelfActive = ShipMatchesFilter(ss.ShipName, author);

			// All five text states get the same shadow font, bottom-centre alignment and linear
			// oversize mode, so each state draws the name the same way.
			ili.StateNormalTextRenderer.Font = WidgetRules.Instance.ShadowFont;
			ili.StateNormalTextRenderer.HAlignment = HAlignment.Middle;
			ili.StateNormalTextRenderer.VAlignment = VAlignment.Bottom;
			ili.StateNormalTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Linear;
			ili.StateHighlightedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
			ili.StateHighlightedTextRenderer.HAlignment = HAlignment.Middle;
			ili.StateHighlightedTextRenderer.VAlignment = VAlignment.Bottom;
			ili.StateHighlightedTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Linear;
			ili.StatePressedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
			ili.StatePressedTextRenderer.HAlignment = HAlignment.Middle;
			ili.StatePressedTextRenderer.VAlignment = VAlignment.Bottom;
			ili.StatePressedTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Linear;
			ili.StateDisabledTextRenderer.Font = WidgetRules.Instance.ShadowFont;
			ili.StateDisabledTextRenderer.HAlignment = HAlignment.Middle;
			ili.StateDisabledTextRenderer.VAlignment = VAlignment.Bottom;
			ili.StateDisabledTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Linear;
			ili.SelectedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
			ili.SelectedTextRenderer.HAlignment = HAlignment.Middle;
			ili.SelectedTextRenderer.VAlignment = VAlignment.Bottom;
			ili.SelectedTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Linear;
			ili.ImageRectController.InnerRectMode = InnerRectMode.ScaledParent;
			ili.ImageSprite.CopySpriteFrom(icon);
			// Double-clicking a tile confirms as the okay button would, subject to the same checks
			// in OnConfirmed.
			ili.DoubleClicked += OnConfirmed;

			// Tooltips
			if (!string.IsNullOrWhiteSpace(author) || !string.IsNullOrWhiteSpace(description))
			{
				using var pooledSb = TempStringBuilder.Alloc(out var sb);
				
				if (!string.IsNullOrWhiteSpace(description))
					sb.Append(Strings.FormatText("ShipLibrary/DescriptionFmt", StringTools.EscapeForXml(description)));

				if (!string.IsNullOrWhiteSpace(author))
				{
					if (sb.Length > 0)
						sb.Append("\n\n");
					sb.Append(Strings.FormatText("ShipLibrary/AuthorFmt", StringTools.EscapeForXml(author)));
				}

				ili.ToolTips.Text = sb.ToString();
			}

			// Only allow r-click menu & drag-and-dropping if the library perms permit modifications
			if (_curLibrary.Parameters.AllowModifications)
			{
				// R-click to show a list of ship operations
				ili.ConfigureAltClick(Inputs.General.UIAltClick, (_, _) => ShowListItemContextMenu(ili, ss), WidgetRules.Instance.RightClickCursor);

				// Allow dragging the item
				var dadSource = new WidgetDragAndDropSource(ss)
				{
					ColorScaleWhileDragging = new Halfling.Graphics.Color(1.0f, 1.0f, 1.0f, 0.25f),
					DragWidget = new Image(ili.ImageSprite)
					{
						Size = new Vector2(64.0f, 64.0f)
					}
				};
				ili.Components.Add(dadSource);
			}

			// A second text renderer on the tile's normal nine-slice shows cost and crew in the
			// top-left corner, with the cost formatted against the budget limits.
			var nameLabel = new WidgetTextRenderer(ili.StateNormalNineSlice);
			nameLabel.CopySettingsFrom(Label.Default.TextRenderer);
			nameLabel.Text = $"{cost.ToXmlCostString(_minCost, _maxCost)}\n" +
			                 $"{Strings.KeyStringFmt("ShipLibrary/CrewCountFmt", crew)}";
			nameLabel.Font = WidgetRules.Instance.ShadowFont;
			nameLabel.Padding = new Halfling.Gui.Borders(3.0f);
			nameLabel.XmlFormatting = true;
			nameLabel.HAlignment = HAlignment.Left;
			nameLabel.VAlignment = VAlignment.Top;
			nameLabel.FontSize = 14;
			ili.Components.Add(nameLabel);

			// Stats are recorded before insertion, because getNewItemPos compares through
			// _shipStats for cost and crew sorts.
			_shipStats.Add(ss, (cost, crew));

			// Tiles are kept sorted by inserting each one in place rather than re-sorting the
			// whole list.
			_shipsBox.Children.Insert(getNewItemPos(), ili);

			// Returns the index of the first tile that sorts after the new one, so equal keys land
			// after existing ones. Example with CostLow and costs 100, 200, 200, 300: a new 200
			// goes in at index 3.
			int getNewItemPos()
			{
				var comparer = GetSortFunction();
				for (int i = 0; i < _shipsBox.Children.Count; i++)
				{
					var cmp = comparer(ili, _shipsBox.Children[i]);
					if (cmp < 0)
						return i;
				}
				return _shipsBox.Children.Count;
			}
		}

		/// <summary>
		/// Drops a ship's tile, stats and icon texture. The tile may not be in the list yet if its
		/// load is pending, which is why the parent is checked. Removing the _shipWidgets entry is
		/// what makes a pending OnShipAdded drop its tile.
		/// </summary>
		private void OnShipRemoved(ShipFile ss)
		{
			var ili = _shipWidgets[ss];
			if (ili.IsSelected)
				_shipName.Text = "";
			_shipWidgets.Remove(ss);
			if (ili.Parent != null)
				_shipsBox.Children.Remove(ili);
			_shipStats.Remove(ss);
			ili.ImageSprite.Texture?.Dispose();
		}

		/// <summary>
		/// Runs on the task queue and checks for abort before the file decode, before the 256 by
		/// 256 resize and before the texture upload. A queue that is aborting stops the work early
		/// with a TaskCanceledException, which OnShipAdded swallows. The decoded data is disposed
		/// once the texture is made.
		/// </summary>
		private static Halfling.Graphics.Texture LoadIcon(Halfling.Performance.ThreadedTaskQueue ttq, string filepath)
		{
			if (ttq.IsAborting)
				throw new TaskCanceledException();

			using var icon = Halfling.Graphics.TextureData.LoadFrom(filepath);

			if (ttq.IsAborting)
				throw new TaskCanceledException();

			icon.Resize(256, 256, Halfling.Graphics.ResizeMode.Auto);

			if (ttq.IsAborting)
				throw new TaskCanceledException();

			return App.Graphics.Textures.Create(icon);
		}

		/// <summary>
		/// Builds the comparer for the selected sort mode, used both for in-place insertion and for
		/// full re-sorts. An unknown mode throws.
		/// </summary>
		private Comparison<ImageListItem> GetSortFunction()
		{
			switch (_sortModeBinder.GetDataForWidget(_sortMode.SelectedWidget))
			{
				case ShipSortMode.Name:
					return (ili1, ili2) =>
					{
						var ss1 = (ShipFile)ili1.UserData;
						var ss2 = (ShipFile)ili2.UserData;
						// Name order follows the current culture's rules.
						return StringComparer.CurrentCulture.Compare(ss1.ShipName, ss2.ShipName);
					};

				case ShipSortMode.CostLow:
					return (ili1, ili2) =>
					{
						var ss1 = (ShipFile)ili1.UserData;
						var ss2 = (ShipFile)ili2.UserData;
						// The indexer throws if a tile has no stats entry; every inserted tile had
						// its entry added first.
						int cost1 = _shipStats[ss1].Cost;
						int cost2 = _shipStats[ss2].Cost;
						return cost1.CompareTo(cost2);
					};

				case ShipSortMode.CostHigh:
					return (ili1, ili2) =>
					{
						var ss1 = (ShipFile)ili1.UserData;
						var ss2 = (ShipFile)ili2.UserData;
						int cost1 = _shipStats[ss1].Cost;
						int cost2 = _shipStats[ss2].Cost;
						return cost2.CompareTo(cost1);
					};

				case ShipSortMode.CrewLeast:
					return (ili1, ili2) =>
					{
						var ss1 = (ShipFile)ili1.UserData;
						var ss2 = (ShipFile)ili2.UserData;
						int crew1 = _shipStats[ss1].Crew;
						int crew2 = _shipStats[ss2].Crew;
						return crew1.CompareTo(crew2);
					};

				case ShipSortMode.CrewMost:
					return (ili1, ili2) =>
					{
						var ss1 = (ShipFile)ili1.UserData;
						var ss2 = (ShipFile)ili2.UserData;
						int crew1 = _shipStats[ss1].Crew;
						int crew2 = _shipStats[ss2].Crew;
						return crew2.CompareTo(crew1);
					};

				case ShipSortMode.Newest:
					return (ili1, ili2) =>
					{
						var ss1 = (ShipFile)ili1.UserData;
						var ss2 = (ShipFile)ili2.UserData;
						// Newest first by file write time, with ties broken by ascending name. The
						// file system is queried on every comparison.
						int cmp = File.GetLastWriteTime(ss2.FilePath).CompareTo(File.GetLastWriteTime(ss1.FilePath));
						if (cmp != 0)
							return cmp;

						return StringComparer.CurrentCulture.Compare(ss1.ShipName, ss2.ShipName);
					};

				case ShipSortMode.Oldest:
					return (ili1, ili2) =>
					{
						var ss1 = (ShipFile)ili1.UserData;
						var ss2 = (ShipFile)ili2.UserData;
						// Oldest first, with ties broken by descending name, the exact reverse of
						// Newest.
						int ticksCmp = File.GetLastWriteTime(ss1.FilePath).CompareTo(File.GetLastWriteTime(ss2.FilePath));
						if (ticksCmp != 0)
							return ticksCmp;
						return StringComparer.CurrentCulture.Compare(ss2.ShipName, ss1.ShipName);
					};

				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Tears down the current folder. Every ship's tile is removed through OnShipRemoved before
		/// the library handlers are unhooked and the library is disposed. Then the queue is
		/// disposed and the cache is written out.
		/// </summary>
		private void OnFolderDeselected(object sender, WidgetEventArgs e)
		{
			_lowerBox.SelfInputActive = false;

			if (_curLibrary != null)
			{
				foreach (var ss in _curLibrary)
				{
					OnShipRemoved(ss);
				}
				_curLibrary.ShipAdded -= OnShipAdded;
				_curLibrary.ShipRemoved -= OnShipRemoved;
				_curLibrary.Dispose();
				_curLibrary = null;
			}

			_taskQueue?.Dispose(false);
			_taskQueue = null;

			_curCache?.SaveCacheFile();
			_curCache = null;

			// In save mode the typed name is kept across folder changes, so it can be saved into
			// another folder.
			if (_mode != ShipDialogMode.Save)
				_shipName.Text = "";
		}

		private void OnSelectedShipChanged(object sender, WidgetEventArgs e)
		{
			// Lifts the 32-character limit so a selected ship with a longer name fits;
			// OnShipNameChanged puts the limit back once the text is short enough.
			_shipName.MaxTextLength = int.MaxValue;
			string newText = _shipsBox.SelectedWidget?.Text ?? "";
			// A difference only in case is left alone, so a name typed in other case stays as
			// typed.
			if (!newText.Equals(_shipName.Text, StringComparison.CurrentCultureIgnoreCase))
				_shipName.Text = newText;
		}

		private void OnShipNameChanged(object sender, Halfling.Events.ValueChangedEventArgs<string> e)
		{
			// Example: selecting a 40-character ship name leaves the limit unbounded; once the
			// text is 32 characters or fewer, the limit returns to 32.
			_shipName.MaxTextLength = _shipName.Text.Length <= 32 ? 32 : int.MaxValue;

			// The typed name selects the tile with that name, compared case-insensitively, or
			// clears the selection if none matches.
			SelectShipWithName(_shipName.Text);

			if (_mode != ShipDialogMode.Save)
			{
				// Non-save modes confirm only an existing ship whose stats have loaded, found by
				// exact string match against ShipFilename. Example with limits 0 and 5000: a cost
				// of 6000 leaves the button disabled.
				var ss = _curLibrary?.FirstOrDefault(ss2 => (string)ss2.FilePath == ShipFilename);
				if (ss != null && _shipStats.TryGetValue(ss, out var stats))
				{
					int cost = stats.Cost;
					_okayBtn.SelfInputActive = _shipName.Text.Length > 0 && cost >= _minCost && cost <= _maxCost;
					if (_mode == ShipDialogMode.Buy)
					{
						// Buy mode adds the cost as a second line on the okay button.
						_okayBtn.Text = $"{GetOkayBtnText(_mode)}\n{cost.ToXmlCostString(_minCost, _maxCost)}";
					}
					else
					{
						_okayBtn.TextProvider = GetOkayBtnText(_mode);
					}
				}
				else
				{
					_okayBtn.SelfInputActive = false;
					_okayBtn.TextProvider = GetOkayBtnText(_mode);
				}
			}
			else
			{
				// Saving needs only a non-empty name.
				_okayBtn.SelfInputActive = _shipName.Text.Length > 0;
			}
		}

		private void OnSortModeChanged(object sender, WidgetEventArgs e)
		{
			// Re-sorts the existing tiles and remembers the mode for the next opening.
			_shipsBox.Children.Sort(GetSortFunction());
			s_defaultSortMode = _sortModeBinder.GetDataForWidget(_sortMode.SelectedWidget);
		}

		private void OnScrollChanged(object sender, Halfling.Events.ValueChangedEventArgs<float> e)
		{
			// Every scroll change is remembered for the next opening.
			s_defaultScroll = _shipsBox.VerticalScrollBar.Value;
		}

		/// <summary>
		/// Finds the folder item for a path. With expandTree it opens each ancestor item on the way
		/// and searches only that item's children. Example: for A/B/C it opens A, then A/B, and
		/// returns the item for A/B/C. Returns null when the directory does not exist or no item
		/// matches.
		/// </summary>
		private ShipFolderItem GetFolderMatchingPath(Halfling.IO.AbsolutePath path, bool expandTree)
		{
			if (!Directory.Exists(path))
				return null;

			return getMatching(_folders.Children);

			ShipFolderItem getMatching(IEnumerable<ShipFolderItem> folders)
			{
				foreach (var sfi in folders)
				{
					if (sfi.LibraryParams.Folder == path)
						return sfi;

					// The first ancestor found ends the search at this level; its later siblings
					// are not tried.
					if (expandTree && sfi.LibraryParams.Folder != null &&
					    path.IsSubPathOf(sfi.LibraryParams.Folder))
					{
						sfi.ShowToggle.IsSelected = true;
						return getMatching(sfi.Children);
					}
				}

				return null;
			}
		}

		private void OnCanceled(object sender, EventArgs e)
		{
			// Response is set before the pop, so Show reads Canceled.
			Response = DialogResponse.Canceled;
			App.Director.PopState(this);
			Canceled?.Invoke(this, EventArgs.Empty);
		}

		private async void OnConfirmed(object sender, EventArgs e)
		{
			// Applies the okay button's state to double-clicks and hotkeys too. A path from the
			// system file dialog bypasses this check.
			if ((!_okayBtn.SelfInputActive || !_okayBtn.SelfActive) && _overrideFilename is null)
				return;

			// Only saving over an existing file needs an extra confirmation.
			bool confirm = _mode != ShipDialogMode.Save || !File.Exists(ShipFilename);
			
			if (!confirm)
			{
				confirm = await TwoButtonDialog.Show(Strings.GetText("ShipLibrary/ConfirmOverwrite")) ==
				          TwoButtonDialog.DialogResponse.ButtonOne;
			}

			if (confirm)
			{
				Response = DialogResponse.Confirmed;
				App.Director.PopState(this);
				Confirmed?.Invoke(this, EventArgs.Empty);
			}

			// Play-test loads the chosen ship and asks before using an illegal blueprint. It then
			// starts a fresh creative game with the ship added and selected.
			if (_mode == ShipDialogMode.PlayTest)
			{
				var ship = Ship.TryLoad(ShipFilename, true, 0, false, false, true, !Inputs.CreativeMode.SpawnNotReady, true);

				if (ship != null)
				{
					bool shipValid = ship.UpdateBlueprintValidity();
					if (!shipValid)
					{
						shipValid = await TwoButtonDialog.Show(Strings.GetText("CreativeMode/IllegalShipWarning")) ==
						            TwoButtonDialog.DialogResponse.ButtonOne;
					}

					if (shipValid)
					{
						// A new random 64-bit seed is drawn for each play-test game.
						var creativeInit = new CreativeInit(null, 0, SimGenerationFlags.None, App.Rand.UInt64());

						var gameRoot = creativeInit.CreateGame(SPManager.Create);
						gameRoot.Sim.Ships.Add(ship);
						gameRoot.Sim.PlayerInput.SelectShip(ship);
						App.Director.PushState(gameRoot);
					}
				}
			}
		}

		// HELPFUL STATIC METHODS:

		private static ITextProvider GetTitleText(ShipDialogMode mode)
		{
			// Play-test and Organize share the library title, and Select and SelectWithBudget
			// share the select title. An unknown mode throws, which stops the constructor.
			switch (mode)
			{
				case ShipDialogMode.Load:
					return Strings.KeyString("ShipLibrary/TitleLoad");
				case ShipDialogMode.Save:
					return Strings.KeyString("ShipLibrary/TitleSave");
				case ShipDialogMode.Buy:
					return Strings.KeyString("ShipLibrary/TitleBuy");
				case ShipDialogMode.PlayTest:
				case ShipDialogMode.Organize:
					return Strings.KeyString("ShipLibrary/TitleLibrary");
				case ShipDialogMode.Select:
				case ShipDialogMode.SelectWithBudget:
					return Strings.KeyString("ShipLibrary/TitleSelect");
				default:
					throw new NotSupportedException($"ShipDialogMode '{mode}' is not supported.");
			}
		}

		private static ITextProvider GetOkayBtnText(ShipDialogMode mode)
		{
			switch (mode)
			{
				case ShipDialogMode.Load:
					return Strings.KeyString("ShipLibrary/OkayLoad");
				case ShipDialogMode.Save:
					return Strings.KeyString("ShipLibrary/OkaySave");
				case ShipDialogMode.Buy:
					return Strings.KeyString("ShipLibrary/OkayBuy");
				case ShipDialogMode.PlayTest:
					return Strings.KeyString("ShipLibrary/OkayPlaytest");
				case ShipDialogMode.Organize:
					// Organize has no okay text; its okay button is hidden.
					return null;
				case ShipDialogMode.Select:
				case ShipDialogMode.SelectWithBudget:
					return Strings.KeyString("ShipLibrary/OkaySelect");
				default:
					throw new NotSupportedException($"ShipDialogMode '{mode}' is not supported.");
			}
		}

		private void SelectShipWithName(string name)
		{
			// An empty or unmatched name leaves no tile selected.
			var ili = _shipsBox.Children.FirstOrDefault(ili => ili.Text.Equals(name, StringComparison.CurrentCultureIgnoreCase));
			_shipsBox.SelectedWidget = ili;
		}

		private void OnFilterTextChanged(object sender, Halfling.Events.ValueChangedEventArgs<string> e)
		{
			// Stores the filter for the next opening, then re-tests every tile and hides those
			// that no longer match.
			s_defaultFilter = _filter.Text;

			foreach (var ili in _shipsBox.Children)
			{
				var ss = (ShipFile) ili.UserData;
				// Every listed ship had its author recorded before it was inserted; a ship without
				// an author has null here, which the filter match below treats as no match.
				ili.SelfActive = ShipMatchesFilter(ss.ShipName, s_authors.GetOrCreateValue(ss));
			}
		}

		private bool ShipMatchesFilter(string shipName, string author)
		{
			// An empty filter matches everything. Otherwise the text must occur case-insensitively
			// in the ship name or the author. Example: filter ark matches a ship named Big Ark.
			return _filter.Text == "" ||
			       shipName.IndexOf(_filter.Text, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
			       author?.IndexOf(_filter.Text, StringComparison.CurrentCultureIgnoreCase) >= 0;
		}

		private void OnSmallIconsClicked(object sender, EventArgs e)
		{
			// Persists the choice, keeps the radio pair in step by hand and resizes every tile;
			// tiles loaded later read the setting themselves.
			Settings.ShipLibraryLargeIcons = false;
			_smallIcons.IsSelected = true;
			_largeIcons.IsSelected = false;

			foreach (var ili in _shipsBox.Children)
			{
				ili.Size = SMALL_ICON_SIZE;
			}
		}

		private void OnLargeIconsClicked(object sender, EventArgs e)
		{
			// Mirror of OnSmallIconsClicked for the large size.
			Settings.ShipLibraryLargeIcons = true;
			_smallIcons.IsSelected = false;
			_largeIcons.IsSelected = true;

			foreach (var ili in _shipsBox.Children)
			{
				ili.Size = LARGE_ICON_SIZE;
			}
		}

		private void OnOpenFolderClicked(object sender, EventArgs e)
		{
			// Opens the selected folder with the system shell. Folders without a path do nothing,
			// and errors are shown in a dialog.
			var folder = _folders.SelectedWidget?.LibraryParams.Folder;
			if (folder != null)
			{
				try
				{
					Halfling.Util.ShellExecute(folder);
				}
				catch (Exception ex)
				{
					OneButtonDialog.Show(ex.Message);
				}
			}
		}

		private void ShowListItemContextMenu(ImageListItem ili, ShipFile ss)
		{
			// Selects the tile first, so the name field shows the ship the menu acts on.
			ili.IsSelected = true;

			var ctx = new ContextMenu();
			ctx.AddItem(Strings.KeyString("ShipLibrary/DeleteShip"), null, async (_, _) =>
			{
				// The suppress-confirmation input skips the delete prompt.
				bool deleteIt = Inputs.General.SuppressConfirmation;
				if (!deleteIt)
				{
					var reply = await TwoButtonDialog.Show(Strings.FormatText("ShipLibrary/ConfirmDeleteShipFmt",
						StringTools.EscapeForXml(ss.ShipName)));
					deleteIt = reply == TwoButtonDialog.DialogResponse.ButtonOne;
				}

				if (deleteIt)
				{
					try
					{
						// The file goes to the recycle bin. On failure the error is shown and the
						// tile is left as it is.
						FileSystem.DeleteFile(ss.FilePath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
					}
					catch (Exception ex)
					{
						OneButtonDialog.Show(StringTools.EscapeForXml(ex.Message));
						return;
					}

					// On success the tile is hidden and the name cleared right away.
					ili.SelfActive = false;
					_shipName.Text = "";
				}
			});

			ctx.AddItem(Strings.KeyString("ShipLibrary/RenameShip"), null, async (_, _) =>
			{
				var shipName = await TwoButtonTextEntryDialog.Show(Strings.GetText("ShipLibrary/RenameShipMsg"), ss.ShipName,
					filenameCheck: str => Halfling.IO.FilePath.IsValidFileName(str + ".ship.png"));

				if (shipName != null)
				{
					// The rename stays in the same directory. The .ship.png suffix is appended to
					// the entered name, which the prompt already checked as a valid file name.
					string newFilepath =
						Path.Combine(ss.FilePath.Directory, shipName) + ".ship.png";

					try
					{
						File.Move(ss.FilePath, newFilepath);
					}
					catch (Exception ex)
					{
						OneButtonDialog.Show(StringTools.EscapeForXml(ex.Message));
					}
				}
			});

			ctx.ShowNearCursor(this);
		}

		// DIALOG BUTTONS:

		private void OnOpenFileClicked(object sender, EventArgs e)
		{
			var dialog = new System.Windows.Forms.OpenFileDialog()
			{
				Filter = "Garvetix Saved Ship (*.ship.png)|*.ship.png|Plain Ship File (*.ship)|*.ship",
				RestoreDirectory = true
			};

			if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return;

			// The chosen path goes into _overrideFilename and is confirmed directly, bypassing the
			// library selection.
			_overrideFilename = dialog.FileName;
			OnConfirmed(null, null);
		}
		
		private void OnSaveFileClicked(object sender, EventArgs e)
		{
			var dialog = new System.Windows.Forms.SaveFileDialog()
			{
				Filter = "Garvetix Saved Ship (*.ship.png)|*.ship.png|Plain Ship File (*.ship)|*.ship",
				RestoreDirectory = true
			};

			if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return;

			// As with opening, the path bypasses the library. OnConfirmed still asks before
			// overwriting an existing file.
			_overrideFilename = dialog.FileName;
			OnConfirmed(null, null);
		}

		private void RestoreScroll(IGuiRoot root)
		{
			// Runs once before the first draw and puts back the scroll position that
			// OnScrollChanged last stored.
			_shipsBox.VerticalScrollBar.Value = s_defaultScroll;
		}
	}
}
