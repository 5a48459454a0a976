/*
 * Keeps a newest-first list of the .savedgame files in one folder in step with the disk through a
 * FileSystemWatcher, and reports each insert and removal to plain listeners and to data-bound GUI
 * lists through IDataSource. Watcher callbacks hand their work to the main thread, and the list is
 * changed only there. Renames and rewrites are handled as a removal followed by an insertion, so
 * the entry moves to its new sorted position. A separate static upgrader steps a loaded save's
 * node tree up to data version 10 and then passes its Sim child on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Halfling;
using Halfling.Gui.Components.DataBinding;
using Halfling.IO;
using Halfling.ObjectBits;
using Garvetix.Localization;
using Halfling.Gui.Components;

namespace Garvetix.Game;

class SavedGameLibrary : IDisposable, IEnumerable<AbsolutePath>, IDataSource<AbsolutePath> {
    /// <summary>
    /// Kept sorted by s_comparer at all times, because OnSaveAdded finds insertion points by binary
    /// search.
    /// </summary>
    readonly List<AbsolutePath> _saves = new();

    readonly FileSystemWatcher _fsw;

    public int Count => _saves.Count;
    public AbsolutePath this[int index] => _saves[index];
    public AbsolutePath Folder { get; }

    public event Action<AbsolutePath>? SaveAdded;
    public event Action<AbsolutePath>? SaveRemoved;

    /// <summary>
    /// Adding and removing subscriptions go to private backing events, which are raised around each
    /// list change with the affected index and a count of one.
    /// </summary>
    event EventHandler<DataRangeEventArgs>? IDataSource<AbsolutePath>.DataRangeAdding {
        add => e_dataRangeAdding += value;
        remove => e_dataRangeAdding -= value;
    }
    private event EventHandler<DataRangeEventArgs>? e_dataRangeAdding;

    event EventHandler<DataRangeEventArgs>? IDataSource<AbsolutePath>.DataRangeAdded {
        add => e_dataRangeAdded += value;
        remove => e_dataRangeAdded -= value;
    }
    private event EventHandler<DataRangeEventArgs>? e_dataRangeAdded;

    event EventHandler<DataRangeEventArgs>? IDataSource<AbsolutePath>.DataRangeUpdating {
        // Update subscriptions are discarded, so a bound view sees a rewritten save only as a
        // removal followed by a re-insertion.
        add { }
        remove { }
    }

    event EventHandler<DataRangeEventArgs>? IDataSource<AbsolutePath>.DataRangeUpdated {
        add { }
        remove { }
    }

    event EventHandler<DataRangeEventArgs>? IDataSource<AbsolutePath>.DataRangeRemoving {
        add => e_dataRangeRemoving += value;
        remove => e_dataRangeRemoving -= value;
    }
    private event EventHandler<DataRangeEventArgs>? e_dataRangeRemoving;

    event EventHandler<DataRangeEventArgs>? IDataSource<AbsolutePath>.DataRangeRemoved {
        add => e_dataRangeRemoved += value;
        remove => e_dataRangeRemoved -= value;
    }
    private event EventHandler<DataRangeEventArgs>? e_dataRangeRemoved;


    public SavedGameLibrary(AbsolutePath folder) {
        if (folder == null) throw new ArgumentNullException(nameof(folder));

        Folder = folder;
        // Creates the folder if it is missing, so the listing below also works on a first run.
        Directory.CreateDirectory(folder);

        foreach (string saveFile in Directory.GetFiles(folder, "*.savedgame")) {
            _saves.Add(new AbsolutePath(saveFile));
        }
        // Sorted once here; later changes insert at a computed index instead of sorting again.
        _saves.Sort(s_comparer);

        _fsw = new FileSystemWatcher(folder);
        // LastWrite is included so that rewriting an existing save raises Changed and the entry
        // can be re-positioned.
        _fsw.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
        _fsw.Filter = "*.savedgame";
        _fsw.Created += OnSaveAdded;
        _fsw.Deleted += OnSaveRemoved;
        _fsw.Renamed += OnSaveRenamed;
        _fsw.Changed += OnSaveChanged;
        _fsw.EnableRaisingEvents = true;
    }

    public void Dispose() {
        _fsw.EnableRaisingEvents = false;
        _fsw.Dispose();
    }

    IEnumerator IEnumerable.GetEnumerator()
        => GetEnumerator();

    public IEnumerator<AbsolutePath> GetEnumerator()
        => _saves.GetEnumerator();

    private void OnSaveAdded(object sender, FileSystemEventArgs e) {
        App.Director.ExecuteOnMainThread(() => {
            var savePath = new AbsolutePath(e.FullPath);
            // BinarySearch returns the bitwise complement of the insertion point when the path is
            // absent, so a non-negative result means the path is already listed; that case throws.
            var index = _saves.BinarySearch(savePath, s_comparer);

            if (index >= 0) {
                throw new Exception(string.Format("Already has save '{0}' in list, index {1}.", e.Name, index));
            }

            index = ~index;
            // Adding is raised before the insert and Added after it, with SaveAdded in between,
            // and both carry the same index.
            e_dataRangeAdding?.Invoke(this, new DataRangeEventArgs(index, 1));
            _saves.Insert(index, savePath);
            SaveAdded?.Invoke(savePath);
            e_dataRangeAdded?.Invoke(this, new DataRangeEventArgs(index, 1));
        });

    }

    private void OnSaveRemoved(object sender, FileSystemEventArgs e) {
        App.Director.ExecuteOnMainThread(() => {
            var  savePath = new AbsolutePath(e.FullPath);
            // Found by equality rather than by the time-based comparer, because the comparer reads
            // timestamps from a file that may already be gone; an unlisted path is ignored.
            int index = _saves.IndexOf(savePath);

            if (index >= 0) {
                e_dataRangeRemoving?.Invoke(this, new DataRangeEventArgs(index, 1));
                _saves.RemoveAt(index);
                SaveRemoved?.Invoke(savePath);
                e_dataRangeRemoved?.Invoke(this, new DataRangeEventArgs(index, 1));
            }
        });
    }

    /// <summary>
    /// Each name is checked on its own, so a rename to another extension only removes the entry and
    /// a rename from another extension only adds one.
    /// </summary>
    private void OnSaveRenamed(object sender, RenamedEventArgs e) {
        if (e.OldName.EndsWith(".savedgame", StringComparison.OrdinalIgnoreCase))
            OnSaveRemoved(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, Path.GetDirectoryName(e.OldFullPath), e.OldName));
        if (e.Name.EndsWith(".savedgame", StringComparison.OrdinalIgnoreCase))
            OnSaveAdded(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, Path.GetDirectoryName(e.FullPath), e.Name));
    }

    private void OnSaveChanged(object sender, FileSystemEventArgs e) {
        // Acts only when the last write is later than creation; removing and then re-adding moves
        // the entry to the index that matches its new write time.
        if (File.GetLastWriteTimeUtc(e.FullPath) > File.GetCreationTimeUtc(e.FullPath)) {
            OnSaveRemoved(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, Path.GetDirectoryName(e.FullPath), e.Name));
            OnSaveAdded(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, Path.GetDirectoryName(e.FullPath), e.Name));
        }
    }

    static readonly IComparer<AbsolutePath> s_comparer = Comparer<AbsolutePath>.Create(CompareSaves);

    /// <summary>
    /// Orders by last write time, newest first, then by creation time, newest first, then by path.
    /// Example: a save last written at 10:05 sorts before one last written at 10:00.
    /// </summary>
    private static int CompareSaves(AbsolutePath path1, AbsolutePath path2) {
        var order = File.GetLastWriteTime(path2).CompareTo(File.GetLastWriteTime(path1));
        if (order != 0)
            return order;
        order = File.GetCreationTime(path2).CompareTo(File.GetCreationTime(path1));
        if (order != 0)
            return order;
        return path1.CompareTo(path2);
    }
}

static class SavedGameUpgrader {
    public static void Upgrade(OBNode node) {
        if (node == null) throw new ArgumentNullException(nameof(node));

        var dataVersion = App.ObjectBitsSerializer.ReadOptionalFromPath<int>(node, "Version");
        // Steps one version at a time until the version reaches 10; version 9 is the only one that
        // can be stepped, and any other value throws IncompatibleSavedGameVersionException.
        while (dataVersion != 10) {
            if (dataVersion == 9) {
                dataVersion = UpdateDataFromVersion9(node);
            } else {
                throw new IncompatibleSavedGameVersionException();
            }
            // Written after each step, so the node records the version it now holds.
            App.ObjectBitsSerializer.Write(node.GetOrMakeChild("Version"), dataVersion);
        }

        // Runs only after the game-level steps succeed; the simulation data has its own upgrader.
        Garvetix.Simulation.SavedSimUpgrader.Upgrade(node["Sim"]);
    }

    private static int UpdateDataFromVersion9(OBNode node) {
        return 10;
    }
}

public class IncompatibleSavedGameVersionException :  Exception {
    /// <summary>
    /// The message text is looked up through the localized strings table.
    /// </summary>
    public IncompatibleSavedGameVersionException() : base(Strings.GetText("Misc/SavedGameIncompatible")) { }
}
