/*
 * Keeps a sorted, live list of the *.ship.png files in one folder and exposes it as a data source
 * for GUI binding. Static Params presets describe each library's folder, name and permissions, and
 * the static constructor adds the classic library to the list only when its folder exists. The
 * constructor loads and sorts the files on disk, then starts a FileSystemWatcher. The watcher's
 * callbacks defer each change to the main thread, which updates the list there and raises
 * adding/added or removing/removed events around each edit. Renames and rewrites of ship files
 * become a removal followed by an addition.
 */
using System.Collections.Immutable;
using Garvetix.Localization;

namespace Garvetix.Ships;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.IO;

internal class ShipLibrary : IDisposable, IDataSource<ShipFile>
{
	public record VirtualSubFolder(AbsolutePath Path, string Name, string? WorkshopID);

	public class Params
	{
		public ITextProvider Name { get; }
		public ITextProvider? Tooltip { get; }
		public AbsolutePath? Folder { get; }
		public IDataSource<VirtualSubFolder>? VirtualSubFolders { get; }
		public bool ShowInLibrary { get; }
		public bool AllowModifications { get; }
		public WorkshopUpload AllowWorkshopUpload { get; }
		public bool UsesCloud { get; }

		public string? WorkshopID { get; init; }

		public Params(ITextProvider name, ITextProvider? tooltip, FilePath? folder, bool showInLibrary,
			bool allowModifications, WorkshopUpload allowWorkshopUpload, bool usesCloud,
			IDataSource<VirtualSubFolder>? virtualSubFolders = null)
		{
			if (name == null) { throw new ArgumentNullException(nameof(name)); }

			Name = name;
			Tooltip = tooltip;
			Folder = folder?.AbsolutePath;
			ShowInLibrary = showInLibrary;
			AllowModifications = allowModifications;
			AllowWorkshopUpload = allowWorkshopUpload;
			UsesCloud = usesCloud;
			VirtualSubFolders = virtualSubFolders;
		}

		/// <summary>
		/// The copy keeps the parent's visibility, modification and cloud flags but drops the
		/// tooltip and virtual subfolders. Its name defaults to the folder's filename. Allow and
		/// SubfoldersOnly both become Allow, so a subfolder of SavedShips can be uploaded; Disallow
		/// stays Disallow.
		/// </summary>
		public Params ForSubFolder(AbsolutePath folder, string? overrideName = null, string? workshopID = null)
		{
			return new(
				new SimpleTextProvider(overrideName ?? folder.Filename),
				null,
				folder,
				ShowInLibrary,
				AllowModifications,
				AllowWorkshopUpload == WorkshopUpload.Allow ||
				AllowWorkshopUpload == WorkshopUpload.SubfoldersOnly
					? WorkshopUpload.Allow
					: WorkshopUpload.Disallow,
				UsesCloud) { WorkshopID = workshopID };
		}
    }

    /// <summary>
    /// Uploads are allowed only from subfolders of this library, through ForSubFolder.
    /// </summary>
    public static readonly Params SavedShips
    = new(Strings.KeyString("ShipLibraries/Saved"), Strings.KeyString("ShipLibraries/SavedTip"),
		Paths.SavedShipsFolder, true, true, WorkshopUpload.SubfoldersOnly, true);

	public static readonly Params ClassicShips
        = new(Strings.KeyString("ShipLibraries/Classic"), Strings.KeyString("ShipLibraries/ClassicTip"),
		Paths.ClassicShipsFolder, true, false, WorkshopUpload.Disallow, false);

	public static readonly Params LostShips
		= new(Strings.KeyString("ShipLibraries/Lost"), Strings.KeyString("ShipLibraries/LostTip"),
			Paths.LostShipsFolder, true, true, WorkshopUpload.Disallow, false);

	public static readonly Params BuiltIn
        = new(Strings.KeyString("ShipLibraries/BuiltIn"), Strings.KeyString("ShipLibraries/BuiltInTip"),
			GameApp.Rules.BuiltInShipsFolder, true, GameApp.IsDeveloperMode, WorkshopUpload.Disallow, false);

    /// <summary>
    /// Has no Folder, so passing it to the ShipLibrary constructor throws ArgumentException; its
    /// entries come from WorkshopFleetFolders as virtual subfolders.
    /// </summary>
    public static readonly Params SteamWorkshop =
        new(Strings.KeyString("ShipLibraries/SteamWorkshop"), Strings.KeyString("ShipLibraries/SteamWorkshopTip"),
            null, true, false, WorkshopUpload.Disallow, false, new WorkshopFleetFolders());

    public static readonly List<Params> Libraries =
        new()
        {
            SavedShips,
            LostShips,
            BuiltIn,
			SteamWorkshop
		};

	/// <summary>
	/// Puts ClassicShips at index 1, right after SavedShips, and only when its folder is present on
	/// disk.
	/// </summary>
	static ShipLibrary()
	{
		if (Directory.Exists(ClassicShips.Folder!))
		{
			Libraries.Insert(1, ClassicShips);
		}
	}

	new public event Action<ShipFile>? ShipAdded;
	new public event Action<ShipFile>? ShipRemoved;

	/// <summary>
	/// Explicit interface events store handlers in private events so this class can raise them
	/// itself.
	/// </summary>
	event EventHandler<DataRangeEventArgs>? IDataSource<ShipFile>.DataRangeAdding { add => e_dataRangeAdding += value; remove => e_dataRangeAdding -= value; }
	private event EventHandler<DataRangeEventArgs>? e_dataRangeAdding;

	event EventHandler<DataRangeEventArgs>? IDataSource<ShipFile>.DataRangeAdded { add => e_dataRangeAdded += value; remove => e_dataRangeAdded -= value; }
	private event EventHandler<DataRangeEventArgs>? e_dataRangeAdded;

    /// <summary>
    /// Updating and Updated discard their subscribers and are never raised; a changed file is
    /// reported as a removal plus an addition instead.
    /// </summary>
    event EventHandler<DataRangeEventArgs>? IDataSource<ShipFile>.DataRangeUpdating { add { } remove { } }
    event EventHandler<DataRangeEventArgs>? IDataSource<ShipFile>.DataRangeUpdated { add { } remove { } }

    event EventHandler<DataRangeEventArgs>? IDataSource<ShipFile>.DataRangeRemoving { add => e_dataRangeRemoving += value; remove => e_dataRangeRemoving -= value; }
	private event EventHandler<DataRangeEventArgs>? e_dataRangeRemoving;

	event EventHandler<DataRangeEventArgs>? IDataSource<ShipFile>.DataRangeRemoved { add => e_dataRangeRemoved += value; remove => e_dataRangeRemoved -= value; }
	private event EventHandler<DataRangeEventArgs>? e_dataRangeRemoved;

	public enum WorkshopUpload
	{
		Allow,
		Disallow,
		SubfoldersOnly
    }

    public int Count => _ships.Count;

	public ShipFile this[int index] => _ships[index];

	public Params Parameters { get; }
	public AbsolutePath? Folder => Parameters.Folder;

	/// <summary>
	/// Kept in ShipFile's sort order, because the BinarySearch in OnShipAdded relies on it. After
	/// construction it is changed only inside main-thread callbacks.
	/// </summary>
	private readonly List<ShipFile> _ships = new();
	private readonly FileSystemWatcher _fsw;

	public ShipLibrary(Params parameters)
	{
		if (parameters == null) { throw new ArgumentNullException(nameof(parameters)); }
		if (parameters.Folder == null) { throw new ArgumentException("parameters.Folder cannot be null", nameof(parameters)); }

		Parameters = parameters;

		// Makes sure the folder exists so that GetFiles and the watcher below do not fail on a
		// missing folder.
		Directory.CreateDirectory(Folder!);

		foreach (string filePath in Directory.GetFiles(Folder!, "*.ship.png"))
		{
			_ships.Add(new(filePath));
		}
		_ships.Sort();

		_fsw = new(Folder!);
		// LastWrite is included so that Changed fires when an existing ship file is rewritten.
		_fsw.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
		_fsw.Filter = "*.ship.png";
		_fsw.Created += OnShipAdded;
		_fsw.Deleted += OnShipRemoved;
		_fsw.Renamed += OnShipRenamed;
		_fsw.Changed += OnShipChanged;
		_fsw.EnableRaisingEvents = true;
	}

	public void Dispose()
	{
		// Events are turned off before disposal so no further callbacks are queued.
		_fsw.EnableRaisingEvents = false;
		_fsw.Dispose();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	public IEnumerator<ShipFile> GetEnumerator()
	{
		return _ships.GetEnumerator();
	}

	private void OnShipAdded(object sender, FileSystemEventArgs e)
	{
		// Watcher events arrive on a worker thread. The list and listeners are touched only on the
		// main thread.
		App.Director.ExecuteOnMainThread(() =>
		{
			// The file may be gone again by the time this runs.
			if (!File.Exists(e.FullPath)) { return; }

			ShipFile file = new AbsolutePath(e.FullPath);
			// A miss returns the complement of the insertion point. For example, if the file sorts
			// between items 0 and 1, the result is ~1 = -2, and ~(-2) gives index 1.
			int index = _ships.BinarySearch(file);
			if (index >= 0) { return; } // Already exists

			index = ~index;

			// Adding fires before the insert and Added after it, with the same index and count 1,
			// so bound views see both states.
			e_dataRangeAdding?.Invoke(this, new DataRangeEventArgs(index, 1));
			_ships.Insert(index, file);
			ShipAdded?.Invoke(file);
			e_dataRangeAdded?.Invoke(this, new DataRangeEventArgs(index, 1));
		});
	}

	private void OnShipRemoved(object sender, FileSystemEventArgs e)
	{
		App.Director.ExecuteOnMainThread(() =>
		{
			AbsolutePath filePath = new(e.FullPath);
			// Matches by path with a linear scan rather than BinarySearch.
			int index = _ships.FindIndex(ss => ss.FilePath == filePath);
			if (index < 0) { return; }

			// Removing fires while the item is still at index, before it is taken out.
			e_dataRangeRemoving?.Invoke(this, new DataRangeEventArgs(index, 1));
			ShipFile removed = _ships[index];
			_ships.RemoveAt(index);
			ShipRemoved?.Invoke(removed);
			e_dataRangeRemoved?.Invoke(this, new DataRangeEventArgs(index, 1));
		});
	}

	private void OnShipRenamed(object sender, RenamedEventArgs e)
	{
		// Each side is checked separately. Renaming a ship to another extension only removes it,
		// and renaming a file into *.ship.png only adds it.
		if (e.OldName.EndsWith(".ship.png", StringComparison.OrdinalIgnoreCase))
		{
			OnShipRemoved(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, Path.GetDirectoryName(e.OldFullPath), e.OldName));
		}
		if (e.Name.EndsWith(".ship.png", StringComparison.OrdinalIgnoreCase))
		{
			OnShipAdded(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, Path.GetDirectoryName(e.FullPath), e.Name));
		}
	}

    private void OnShipChanged(object sender, FileSystemEventArgs e)
	{
		// Only a write later than the file's creation counts. The ship is then removed and
		// re-added, so listeners drop the old entry and receive a fresh ShipFile at its sorted
		// position.
		if (File.GetLastWriteTimeUtc(e.FullPath) > File.GetCreationTimeUtc(e.FullPath))
		{
            OnShipRemoved(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, Path.GetDirectoryName(e.FullPath), e.Name));
			OnShipAdded(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, Path.GetDirectoryName(e.FullPath), e.Name));
		}
	}
}
