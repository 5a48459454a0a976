/*
 * Shows the ship files of one library folder as tool buttons in a window. Each button's cost,
 * crew, author, description and 128x128 icon are loaded on a one-thread task queue before the
 * button is inserted at its sorted place. Selecting a folder creates the library, metrics cache
 * and queue, and deselecting it removes every button and releases all three. The library's add and
 * remove events keep the buttons, _shipWidgets and _shipStats in step. The sort list and filter
 * field reorder or hide buttons, and selecting a button either arms ship placement or loads the
 * ship into the build toolbox's paste mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes.Creative.SelectionStates;
using Garvetix.Ships;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Graphics;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.IO;
using Halfling.Performance;
using Halfling.Pooling;
using Microsoft.VisualBasic.FileIO;

namespace Garvetix.Modes.Creative.Gui;

internal class ShipsToolbox : WindowBox, IDisposable
{
	private readonly GameRoot _game;
	private readonly DropList<ShipFolderItem> _folders;
	/// <summary>
	/// Maps each ship to its button. After its load finishes, OnShipAdded looks the ship up here,
	/// so a button whose ship was removed or added again meanwhile is dropped.
	/// </summary>
	private readonly Dictionary<ShipFile, ImageListItem> _shipWidgets;
	/// <summary>
	/// Cost and crew per ship, read by the cost and crew comparisons. A ship is added here just
	/// before its button is inserted, so only fully loaded buttons are ever compared.
	/// </summary>
	private readonly Dictionary<ShipFile, (int Cost, int Crew)> _shipStats;
	private readonly DropList _sortMode;
	private readonly DataBinder<SelectableButton, ShipSortMode> _sortModeBinder;
	private readonly TextEditField _filter;
	private readonly Label _emptyLbl;
	/// <summary>
	/// These three are created in OnFolderSelected and cleared in OnFolderDeselected. They stay
	/// null while the selected folder item has no folder path.
	/// </summary>
	private ShipLibrary? _curLibrary;
	private ShipMetricsCache? _curCache;
	private ThreadedTaskQueue? _taskQueue;

	/// <summary>
	/// The saved ships of one library folder, picked from a drop list, as tool buttons that place
	/// the ship; the list can be sorted and filtered by name or author. The first folder is
	/// selected when the toolbox is first shown.
	/// </summary>
	public ShipsToolbox(GameRoot game)
	{
		_game = game ?? throw new ArgumentNullException(nameof(game));
		_shipWidgets = new Dictionary<ShipFile, ImageListItem>();
		_shipStats = new Dictionary<ShipFile, (int Cost, int Crew)>();

		TitleTextProvider = Strings.KeyString("ShipLibrary/TitleLibrary");
		Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap;
		Children.BorderPadding = new Borders(10);
		Children.WidgetPadding = new Vector2(5);

		var menu = new MenuCategory(WidgetRules.Instance.HamburgerMenuDown)
		{
			DockMode = DockMode.Right,
		};
		menu.AddItem(Strings.KeyString("ShipLibrary/OpenFolder"), null, OnOpenFolderClicked);
		menu.AddItem(Strings.KeyString("ShipLibrary/TitleLibrary"), null, OnOrganizeClicked);
		TitleBox.DockedChildren.Add(menu);

		var topBox = new LayoutBox
		{
			NineSlice = { Flags = NineSliceFlags.Bottom },
			DockMode = DockMode.Top,
			Height = 80,
			Children = { LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom, BorderPadding = new Borders(5), WidgetPadding = new Vector2(5) }
		};
		DockedChildren.Add(topBox);

		_folders = new DropList<ShipFolderItem>();
		foreach (var library in ShipLibrary.Libraries)
		{
			if (library.ShowInLibrary)
				_folders.AddChild(new ShipFolderItem(library, true));
		}
		_folders.ListBox.SelectionManager.WidgetSelected += OnFolderSelected;
		_folders.ListBox.SelectionManager.WidgetDeselected += OnFolderDeselected;
		topBox.AddChild(_folders);

		var sortAndFilter = new LayoutBox
		{
			NineSlice = { Flags = NineSliceFlags.None },
			Height = 30,
			DockedChildren = { WidgetPadding = new Vector2(5) }
		};
		topBox.AddChild(sortAndFilter);

		_sortMode = new DropList
		{
			DockMode = DockMode.Left,
			Width = 120,
			ToolTips = { TextProvider = Strings.KeyString("ShipLibrary/SortModeTip") }
		};
		// There is one list entry per ShipSortMode value. Name is selected up front, so
		// GetSortFunction always finds a selected widget.
		_sortModeBinder = _sortMode.ListBox.Children.BindToData((ShipSortMode[])Enum.GetValues(typeof(ShipSortMode)), CreateSortModeWidget);
		_sortMode.SelectedWidget = _sortModeBinder.GetWidgetForData(ShipSortMode.Name);
		_sortMode.ListBox.SelectionManager.WidgetSelected += OnSortModeSelected;
		sortAndFilter.DockedChildren.Add(_sortMode);

		_filter = new TextEditField
		{
			DockMode = DockMode.Fill,
			ToolTips = { TextProvider = Strings.KeyString("ShipLibrary/FilterTip") }
		};
		_filter.TextChanged += OnFilterTextChanged;
		sortAndFilter.DockedChildren.Add(_filter);

		_emptyLbl = new Label
		{
			DockMode = DockMode.Top,
			SelfActive = false,
			TextRenderer = { HAlignment = Halfling.Graphics.Text.HAlignment.Center }
		};
		DockedChildren.Add(_emptyLbl);

		Activated += OnActivated;
	}

	public void Dispose()
	{
		// Disposes each folder item, then releases the icon texture of every shown button, then
		// the queue and library, and finally writes the metrics cache to its file.
		foreach (var folder in _folders.ListBox.Children)
		{
			folder.Dispose();
		}
		foreach (var ili in Children)
		{
			// The cast holds because the window's children are only the ship buttons inserted by
			// OnShipAdded.
			var shipItem = (ImageListItem)ili;
			shipItem.ImageSprite.Texture?.Dispose();
		}
		_taskQueue?.Dispose(false);
		_curLibrary?.Dispose();
		_curCache?.SaveCacheFile();
	}

	private void OnActivated(object? sender, EventArgs e)
	{
		if (_folders.SelectedWidget == null)
			_folders.ListBox.Children[0].IsSelected = true;
	}

	private void OnFolderSelected(object? widget, WidgetEventArgs e)
	{
		var lp = _folders.SelectedWidget.LibraryParams;

		// A folder item without a path leaves the toolbox with no library, cache or queue.
		if (lp.Folder is null)
			return;

		_curLibrary = new ShipLibrary(lp);
		_curLibrary.ShipAdded += OnShipAdded;
		_curLibrary.ShipRemoved += OnShipRemoved;

		_curCache = new ShipMetricsCache(lp.Folder);
		// With a single worker, metrics and icons load one ship at a time in the order the ships
		// were added.
		_taskQueue = new ThreadedTaskQueue(1, ThreadPriority.Normal);

		if (_curLibrary.Count > 0)
		{
			_emptyLbl.SelfActive = false;
			
			foreach (var ss in _curLibrary)
			{
				// Ships already in the folder take the same path as ships added later through the
				// ShipAdded event.
				OnShipAdded(ss);
			}
		}
		else
		{
			_emptyLbl.SelfActive = true;
			// The message tells an empty folder apart from one that holds only subfolders.
			if (Directory.GetDirectories(lp.Folder).Length == 0)
				_emptyLbl.TextProvider = Strings.KeyString("ShipLibrary/FolderEmpty");
			else
				_emptyLbl.TextProvider = Strings.KeyString("ShipLibrary/FolderEmptyHasSubfolders");
		}
	}

	/// <summary>
	/// Author per ship, keyed weakly so an entry goes away with its ShipFile. The filter handler
	/// reads it back with GetOrCreateValue.
	/// </summary>
	private static readonly ConditionalWeakTable<ShipFile, string> s_authors = new();

	private async void OnShipAdded(ShipFile ss)
	{
		_emptyLbl.SelfActive = false;

		var ili = new ImageListItem(WidgetRules.Instance.ToolButton);
		// The button is registered before the await, so OnShipRemoved can find it even while the
		// ship is still loading.
		_shipWidgets.Add(ss, ili);

		int cost = 0, crew = 0;
		string? author = null, description = null;
		Texture? icon = null;

		// Runs on the queue's worker and fills the captured locals that are read after the await.
		void LoadStatsAndIcon(ThreadedTaskQueue ttq)
		{
			_curCache.GetShipMetrics(ss.FilePath.Filename, out _, out cost, out _, out crew, out author!, out description!);
			icon = LoadIcon(ttq, ss.FilePath);
		}

		// Scans for the first button that sorts after the new one, so ties land after existing
		// buttons. For example, under CostLow with costs 10, 20, 30, a new ship costing 20
		// compares >0, 0, then <0, which gives index 2. The comparison reads UserData and
		// _shipStats, so both must be set first.
		int FindInsertIndex()
		{
			var cmp = GetSortFunction();
			for (int i = 0; i < Children.Count; i++)
				if (cmp(ili, Children[i]) < 0)
					return i;
			return Children.Count;
		}

		try
		{
			await _taskQueue
				.Run(LoadStatsAndIcon, 0);
		}
		// widget / library might have been deleted while we loaded the file
		catch
		{
			// On any failure, including the TaskCanceledException thrown by LoadIcon, the button
			// is never built or inserted.
			return;
		}

		// Stops if the ship was removed, or replaced by a newer add, while it loaded.
		if (!_shipWidgets.TryGetValue(ss, out var widget) || ili != widget)
			return;

		// A missing author becomes "", so the table and the filter never see null.
		author ??= "";
		s_authors.AddOrUpdate(ss, author);

		ili.UserData = ss;
		// The button starts hidden if it does not match the filter text already entered.
		ili.SelfActive = ShipMatchesFilter(ss.ShipName!, author);

		ili.StateNormalNineSlice.Flags = NineSliceFlags.Edges;
		ili.StateHighlightedNineSlice.Flags = NineSliceFlags.Edges;
		ili.StatePressedNineSlice.Flags = NineSliceFlags.Edges;
		ili.StateDisabledNineSlice.Flags = NineSliceFlags.Edges;
		ili.SelectedNineSlice.Flags = NineSliceFlags.Edges;

		ili.Size = new IntVector2(66, 66);
		ili.ImageRectController.InnerRectMode = InnerRectMode.Custom;
		ili.ImageSprite.CopySpriteFrom(icon);

		// Joining the game's state selection manager makes this button one of the mutually
		// selectable tools.
		ili.SelectionController.SelectionManager = _game.Gui!.StateSelectionManager;
		ili.SelectionController.DeselectWhenDeactivated = true;
		ili.SelectionController.EnableDeselect = true;
		
		ili.ClickController.ClickMode = ClickMode.Release;

		// The tooltip is XML-formatted, so the ship name, description and author are escaped
		// before they are inserted.
		using (var tmp = TempStringBuilder.Alloc(out var tooltip))
		{
			tooltip.Append($"<b>{StringTools.EscapeForXml(ss.ShipName)}</b>");
			tooltip.Append($"\n{Extensions.ToXmlCostString(cost)}, {Strings.FormatText("CreativeMode/SavedShips/CrewCountFmt", crew)}");
			
			if (!string.IsNullOrWhiteSpace(description))
			{
				tooltip.Append("\n\n" + Strings.FormatText("ShipLibrary/DescriptionFmt", StringTools.EscapeForXml(description)));
			}
			
			if (!string.IsNullOrWhiteSpace(author))
			{
				tooltip.Append("\n\n" + Strings.FormatText("ShipLibrary/AuthorFmt", StringTools.EscapeForXml(author!)));
			}
			
			ili.ToolTips.Text = tooltip.ToString();
		}

		// The delete and rename context menu exists only for libraries that allow changes.
		if (_curLibrary.Parameters.AllowModifications)
			ili.ConfigureAltClick(Inputs.General.UIAltClick, (_, _) =>
			{
				ili.IsSelected = true;

				var ctxMenu = new ContextMenu();
				ctxMenu.AddItem(Strings.KeyString("ShipLibrary/DeleteShip"), null, async (_, _) =>
				{
					if (Inputs.General.SuppressConfirmation
						|| await TwoButtonDialog.Show(Strings.FormatText("ShipLibrary/ConfirmDeleteShipFmt", StringTools.EscapeForXml(ss.ShipName!)))
						== TwoButtonDialog.DialogResponse.ButtonOne)
					{
						// The file goes to the recycle bin. If that fails, the error is shown and
						// the button stays visible.
						try { FileSystem.DeleteFile(ss.FilePath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin); }
						catch (Exception ex)
						{
							OneButtonDialog.Show(StringTools.EscapeForXml(ex.Message));
							return;
						}
						ili.SelfActive = false;
					}
				});
				ctxMenu.AddItem(Strings.KeyString("ShipLibrary/RenameShip"), null, async (_, _) =>
				{
					var newName = await TwoButtonTextEntryDialog.Show(Strings.GetText("ShipLibrary/RenameShipMsg"), ss.ShipName, null, null,
						str => FilePath.IsValidFileName(str + ".ship.png"));

					if (newName != null)
					{
						var newFilePath = Path.Combine(ss.FilePath.Directory!, newName) + ".ship.png";

						// Renames the file in the same directory; this handler does not change the
						// button itself.
						try { File.Move(ss.FilePath, newFilePath); }
						catch (Exception ex)
						{
							OneButtonDialog.Show(StringTools.EscapeForXml(ex.Message));
						}
					}
				});
				ctxMenu.ShowNearCursor(Root!);
			}, WidgetRules.Instance.RightClickCursor);

		var shipPlacer = new PlaceSavedShipState(_game, ss, null);
		// The placement state is registered only while the button is in the window, and it is
		// removed when the button is unparented.
		ili.Parented += (_, _) => _game.Gui!.SelectionStates.Add(ili, shipPlacer);
		ili.Unparented += (_, _) => _game.Gui!.SelectionStates.Remove(ili);

		ili.Selected += (_, _) =>
		{
			// While the build toolbox is open, selecting the button is undone and the ship file is
			// loaded into paste mode instead.
			if (_game.Gui!.ShipGui!.BuildToolbox.IsActive)
			{
				ili.IsSelected = false;
				_game.Gui.ShipGui.BuildToolbox.LoadFileIntoPasteMode(ss.FilePath);
			}
		};

		// The stats must be stored before FindInsertIndex runs, because its cost and crew
		// comparisons index _shipStats.
		_shipStats.Add(ss, (cost, crew));
		Children.Insert(FindInsertIndex(), ili);
		ili.ImageSprite.CopySpriteFrom(icon);
	}

	private void OnShipRemoved(ShipFile ss)
	{
		// The indexer throws if the ship has no button registered.
		var ili = _shipWidgets[ss];
		_shipWidgets.Remove(ss);
		
		// in case it's removed from ListBox
		if (ili.Parent != null) 
			Children.Remove(ili);
		_shipStats.Remove(ss);
		
		// The icon texture is released here because the button is not reused.
		ili.ImageSprite.Texture?.Dispose();
	}

	/// <summary>
	/// Checks for abort before loading, before resizing and before uploading, so a queue being
	/// disposed stops the work early.
	/// </summary>
	private static Texture LoadIcon(ThreadedTaskQueue ttq, string filepath)
	{
		if (ttq.IsAborting)
			throw new TaskCanceledException();

		using (TextureData tx = TextureData.LoadFrom(filepath))
		{
			if (ttq.IsAborting)
				throw new TaskCanceledException();
				
			tx.Resize(128, 128, ResizeMode.Bilinear);

			if (ttq.IsAborting)
				throw new TaskCanceledException();

			return App.Graphics.Textures.Create(tx);
		}
	}

	/// <summary>
	/// Builds a comparison for the mode now selected. Each lambda reads the ShipFile stored in the
	/// button's UserData.
	/// </summary>
	private Comparison<Widget> GetSortFunction()
	{
		switch (_sortModeBinder.GetDataForWidget(_sortMode.SelectedWidget!))
		{
			case ShipSortMode.Name:
				return (ili1, ili2) =>
				{
					var ss1 = (ShipFile)ili1.UserData!;
					var ss2 = (ShipFile)ili2.UserData!;
					return StringComparer.CurrentCulture.Compare(ss1.ShipName, ss2.ShipName);
				};
			case ShipSortMode.CostLow:
				return (ili1, ili2) =>
				{
					var ss1 = (ShipFile)ili1.UserData!;
					var ss2 = (ShipFile)ili2.UserData!;
					int cost1 = _shipStats[ss1].Cost;
					int cost2 = _shipStats[ss2].Cost;
					return cost1.CompareTo(cost2);
				};
			case ShipSortMode.CostHigh:
				return (ili1, ili2) =>
				{
					var ss1 = (ShipFile)ili1.UserData!;
					var ss2 = (ShipFile)ili2.UserData!;
					int cost1 = _shipStats[ss1].Cost;
					int cost2 = _shipStats[ss2].Cost;
					return cost2.CompareTo(cost1);
				};
			case ShipSortMode.CrewLeast:
				return (ili1, ili2) =>
				{
					var ss1 = (ShipFile)ili1.UserData!;
					var ss2 = (ShipFile)ili2.UserData!;
					int crew1 = _shipStats[ss1].Crew;
					int crew2 = _shipStats[ss2].Crew;
					return crew1.CompareTo(crew2);
				};
			case ShipSortMode.CrewMost:
				return (ili1, ili2) =>
				{
					var ss1 = (ShipFile)ili1.UserData!;
					var ss2 = (ShipFile)ili2.UserData!;
					int crew1 = _shipStats[ss1].Crew;
					int crew2 = _shipStats[ss2].Crew;
					return crew2.CompareTo(crew1);
				};
			case ShipSortMode.Newest:
				return (ili1, ili2) =>
				{
					var ss1 = (ShipFile)ili1.UserData!;
					var ss2 = (ShipFile)ili2.UserData!;
					// The operands are swapped so the most recently written file comes first, and
					// equal times fall back to ascending name. File times are read from disk on
					// every comparison.
					var lastWrite = File.GetLastWriteTime(ss2.FilePath).CompareTo(File.GetLastWriteTime(ss1.FilePath));
					if (lastWrite != 0) return lastWrite;
					return StringComparer.CurrentCulture.Compare(ss1.ShipName, ss2.ShipName);
				};
			case ShipSortMode.Oldest:
				return (ili1, ili2) =>
				{
					var ss1 = (ShipFile)ili1.UserData!;
					var ss2 = (ShipFile)ili2.UserData!;
					var lastWrite = File.GetLastWriteTime(ss1.FilePath).CompareTo(File.GetLastWriteTime(ss2.FilePath));
					if (lastWrite != 0) return lastWrite;
					// Oldest is the exact reverse of Newest, including a descending name on equal
					// times.
					return StringComparer.CurrentCulture.Compare(ss2.ShipName, ss1.ShipName);
				};
			default:
				throw new ArgumentOutOfRangeException();
		}
	}

	private void OnFolderDeselected(object? widget, WidgetEventArgs e)
	{
		// Each ship's button is removed before the handlers are unhooked and the library is
		// disposed.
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
	}

	private void OnOpenFolderClicked(object? sender, EventArgs e)
	{
		var folderPath = _folders.SelectedWidget?.LibraryParams.Folder;
		if (folderPath != null)
		{
			// Opens the selected folder through the shell, and any error is shown in a dialog.
			try { Halfling.Util.ShellExecute(folderPath); }
			catch (Exception ex) 
			{ 
				OneButtonDialog.Show(ex.Message);
			}
		}
	}

	private static void OnOrganizeClicked(object? sender, EventArgs e)
	{
		ShipLibraryDialog.Show(ShipDialogMode.Organize);
	}

	protected override void OnCloseClicked(object? sender, EventArgs args)
	{
		base.OnCloseClicked(sender, args);

		// Deselecting every button means no ship placement stays armed after the window closes.
		foreach (ImageListItem ili in Children)
		{
			ili.IsSelected = false;
		}
	}

	private void OnFilterTextChanged(object? sender, ValueChangedEventArgs<string> e)
	{
		foreach (ImageListItem ili in Children)
		{
			var ss = (ShipFile)ili.UserData!;
			// Only shows or hides each button; the order is left unchanged.
			ili.SelfActive = ShipMatchesFilter(ss.ShipName, s_authors.GetOrCreateValue(ss));
		}
	}

	/// <summary>
	/// An empty filter matches every ship. Otherwise the text must appear in the name or the
	/// author, compared case-insensitively under the current culture.
	/// </summary>
	private bool ShipMatchesFilter(string? shipName, string author)
		=> _filter.Text == "" 
		|| shipName!.IndexOf(_filter.Text, StringComparison.CurrentCultureIgnoreCase) >= 0
		|| author.IndexOf(_filter.Text, StringComparison.CurrentCultureIgnoreCase) >= 0;

	private void OnSortModeSelected(object? sender, WidgetEventArgs e)
	{
		// Re-sorts the existing buttons in place; new ships are then inserted with the same
		// comparison.
		Children.Sort(GetSortFunction());
	}

	private static SelectableButton CreateSortModeWidget(ShipSortMode ssm)
	{
		var item = new ListItem();
		// Both keys come from the enum name, for example "ShipLibrary/SortMode/CostLow" and
		// "ShipLibrary/SortMode/CostLowTip".
		item.TextProvider = Strings.KeyString("ShipLibrary/SortMode/" + ssm.ToString());
		item.ToolTips.TextProvider = Strings.KeyString("ShipLibrary/SortMode/" + ssm.ToString() + "Tip");
		item.StateNormalTextRenderer.XmlFormatting = true;
		item.StateHighlightedTextRenderer.XmlFormatting = true;
		item.StatePressedTextRenderer.XmlFormatting = true;
		item.StateDisabledTextRenderer.XmlFormatting = true;
		item.SelectedTextRenderer.XmlFormatting = true;
		return item;
	}
}
