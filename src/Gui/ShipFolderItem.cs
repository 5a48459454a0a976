/*
 * Shows one ship library folder, real or virtual, as a tree node whose children are built only on
 * demand: expanding the toggle creates one child node per real subdirectory and per virtual
 * subfolder, and collapsing disposes and drops them. While the node lives, a FileSystemWatcher on
 * directory names and the virtual subfolder list's range events keep the toggle's availability,
 * the node's own activity and, when expanded, the child list up to date. Every one of those
 * handlers hands its GUI work to the main thread. Folders that allow changes accept dropped ship
 * files and folders, and offer create, rename and delete through a right-click menu; those changes
 * reach the tree only through the watcher events. Dispose must be called to stop the watcher and
 * unhook the list events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Localization;
using Garvetix.Steamworks;
using Halfling;
using static Halfling.App;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.DragAndDrop;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.Windows;
using Garvetix.Ships;
using Garvetix.Input;

namespace Garvetix.Gui
{
	/// <summary>
	/// Children are the same type, so the tree recurses down subfolders; every child is created
	/// with isRoot false.
	/// </summary>
	class ShipFolderItem : TreeItem<ShipFolderItem>, IDisposable
	{
		/// <summary>
		/// True only for the top node of a library; a root gets no drag source and no rename or
		/// delete entries.
		/// </summary>
		readonly bool _isRoot;
		/// <summary>
		/// Null when the library has no real folder; otherwise it reports directory name changes
		/// directly inside that folder, not deeper ones.
		/// </summary>
		readonly FileSystemWatcher? _fsw;

		public ShipLibrary.Params LibraryParams { get; }

		public ShipFolderItem(ShipLibrary.Params libraryParams, bool isRoot)
		{
			LibraryParams = libraryParams;

			TextProvider = libraryParams.Name;
			ToolTips.TextProvider = libraryParams.Tooltip;
			_isRoot = isRoot;
			// As a ShipLibrary does, a library's folder is made before it is listed and watched,
			// so a new user's empty library (no lost ships yet) still shows.
			if (libraryParams.Folder != null)
				Directory.CreateDirectory(libraryParams.Folder);

			ManualShowToggle = true;
			// The expand toggle is clickable only when there is something to list: at least one
			// real subdirectory or one virtual subfolder. Each change handler recomputes the same
			// expression.
			ShowToggle.SelfInputActive = (libraryParams.Folder != null && Directory.GetDirectories(libraryParams.Folder).Length > 0) ||
				libraryParams.VirtualSubFolders?.Count > 0;
			ShowToggle.Selected += OnExpanded;
			ShowToggle.Deselected += OnCollapsed;

			// A node with neither a real folder nor virtual subfolders is made inactive.
			SelfActive = libraryParams.Folder != null ||
				libraryParams.VirtualSubFolders?.Count > 0;

			if (LibraryParams.Folder != null)
			{
				// The folder was created above, so the watcher's constructor is not given a
				// missing path, which would throw.
				_fsw = new(LibraryParams.Folder);
				_fsw.NotifyFilter = NotifyFilters.DirectoryName;
				_fsw.Created += OnSubFolderCreated;
				_fsw.Deleted += OnSubFolderDeleted;
				_fsw.Renamed += OnSubFolderRenamed;
				_fsw.EnableRaisingEvents = true;
			}

			if (LibraryParams.VirtualSubFolders is not null)
			{
				// These handlers are removed in Dispose; until then the list holds a reference to
				// this node.
				LibraryParams.VirtualSubFolders.DataRangeAdded += OnVirtualSubFoldersCreated;
				LibraryParams.VirtualSubFolders.DataRangeRemoving += OnVirtualSubFoldersDeleting;
				LibraryParams.VirtualSubFolders.DataRangeRemoved += OnVirtualSubFoldersDeleted;
			}

			if (libraryParams.AllowModifications)
			{
				// Drops are gated by CanReceiveDragAndDrop and carried out by
				// OnReceivedDragAndDrop.
				var dropTarget = new WidgetDragAndDropTarget(null)
				{
					DropCondition = CanReceiveDragAndDrop,
					DropSound = WidgetRules.Instance.DragAndDropCompleteSoundEffect,
				};
				dropTarget.ReceivedDrop += OnReceivedDragAndDrop;
				Item.Components.Add(dropTarget);

				var dragHelperNS = new WidgetNineSlice(Item);
				dragHelperNS.CopySettingsFrom(WidgetRules.Instance.DragCandidateNineSlice);
				Item.Components.Insert(0, dragHelperNS);
				// The two overlays go in at index 0 and 1, in front of the other components, and
				// each is switched on by drag state: this one while the item is the drag source,
				// the next when a drop is ready here.
				Item.ComponentToggles[dragHelperNS] = new DragAndDropStateToggle(dropTarget, DragAndDropState.Source);

				var hoverHelperNS = new WidgetNineSlice(Item);
				hoverHelperNS.CopySettingsFrom(WidgetRules.Instance.DragHoverNineSlice);
				Item.Components.Insert(1, hoverHelperNS);
				Item.ComponentToggles[hoverHelperNS] = new DragAndDropStateToggle(dropTarget, DragAndDropState.TargetDropReady);

				if (!isRoot)
				{
					// The dragged data is this node's Params, which another node's
					// CanReceiveDragAndDrop matches as ShipLibrary.Params.
					var dragSource = new WidgetDragAndDropSource(libraryParams);
					dragSource.DragWidget = new Halfling.Gui.Label()
					{
						Location = new Vector2(24, 24),
						TextProvider = libraryParams.Name,
						TextRenderer =
						{
							HAlignment = Halfling.Graphics.Text.HAlignment.Center,
							VAlignment = Halfling.Graphics.Text.VAlignment.Middle,
							BackgroundColor = new(0, 0, 0, 0.5f),
							OversizeMode = Halfling.Graphics.Text.OversizeMode.EnlargeBoth,
						},
					};
					dragSource.ColorScaleWhileDragging = new(1, 1, 1, 0.25f);
					Item.Components.Add(dragSource);
				}
			}

			Item.ConfigureAltClick(
				Inputs.General.UIAltClick,
				OnRightClicked,
				WidgetRules.Instance.RightClickCursor);
		}

		/// <summary>
		/// Raising is switched off before disposal so no further events queue main-thread work. The
		/// list handlers are unhooked, then the toggle is deselected, leaving the node collapsed.
		/// </summary>
		public void Dispose()
		{
			if (_fsw is not null)
			{
				_fsw.EnableRaisingEvents = false;
				_fsw.Dispose();
			}
			if (LibraryParams.VirtualSubFolders is not null)
			{
				LibraryParams.VirtualSubFolders.DataRangeAdded -= OnVirtualSubFoldersCreated;
				LibraryParams.VirtualSubFolders.DataRangeRemoving -= OnVirtualSubFoldersDeleting;
				LibraryParams.VirtualSubFolders.DataRangeRemoved -= OnVirtualSubFoldersDeleted;
			}
			ShowToggle.IsSelected = false;
		}

		/// <summary>
		/// Builds every child from scratch: real subdirectories first, in the order GetDirectories
		/// returns, then virtual subfolders in list order. OnCollapsed clears them, so repeated
		/// expands don't duplicate nodes.
		/// </summary>
		void OnExpanded(object? sender, EventArgs e)
		{
			if (LibraryParams.Folder != null)
			{
				foreach (string folder in Directory.GetDirectories(LibraryParams.Folder))
				{
					var childSLI = new ShipFolderItem(LibraryParams.ForSubFolder(new(folder)), false);
					AddChild(childSLI);
				}
			}

			if (LibraryParams.VirtualSubFolders is not null)
			{
				foreach (var virtualFolder in LibraryParams.VirtualSubFolders)
				{
					var childSLI = new ShipFolderItem(LibraryParams.ForSubFolder(virtualFolder.Path, virtualFolder.Name, virtualFolder.WorkshopID), false);
					AddChild(childSLI);
				}
			}
		}

		/// <summary>
		/// Each child is disposed before the list is cleared, so its watcher stops and its list
		/// handlers are removed.
		/// </summary>
		void OnCollapsed(object? sender, EventArgs e)
		{
			foreach (var child in Children)
				child.Dispose();
			Children.Clear();
		}

		void OnSubFolderCreated(object sender, FileSystemEventArgs e)
		{
			// The entry may be gone again by the time the event arrives; a path that no longer
			// exists is ignored.
			if (!Directory.Exists(e.FullPath)) return;

			// GUI items must only be accessed from the main thread.
			App.Director.ExecuteOnMainThread(()=> {
				ShowToggle.SelfInputActive = (LibraryParams.Folder != null && Directory.GetDirectories(LibraryParams.Folder).Length > 0) ||
					LibraryParams.VirtualSubFolders?.Count > 0;
				SelfActive = LibraryParams.Folder != null ||
					LibraryParams.VirtualSubFolders?.Count > 0;

				// Only an expanded node holds children; a collapsed one picks the folder up at its
				// next expand.
				if (ShowToggle.IsSelected)
                {
					var subFolder = new AbsolutePath(e.FullPath);
					// Skipped when a child for this path already exists, for example when an
					// expand ran after the folder appeared and already listed it.
					if (Children.All(fi2 => fi2.LibraryParams.Folder != subFolder))
					{
						var childSLI = new ShipFolderItem(LibraryParams.ForSubFolder(subFolder), false);
						// Inserts before the first child whose folder sorts after the new one,
						// keeping ascending order. For example, with children A and C, a new B
						// goes in at index 1; with no greater child, the new one is appended.
						int insertIndex = Children.FindIndex(child => child.LibraryParams.Folder!.CompareTo(subFolder) > 0);
						if (insertIndex >= 0)
							Children.Insert(insertIndex, childSLI);
						else
							Children.Add(childSLI);
					}
				}

			});
        }
        void OnSubFolderDeleted(object sender, FileSystemEventArgs e)
		{
			// Ignores the event if the path exists again by the time it is handled, for example a
			// folder deleted and quickly recreated.
			if (Directory.Exists(e.FullPath)) return;

			// GUI items must only be accessed from the main thread.
			App.Director.ExecuteOnMainThread(() => { 

			// Directory.Exists is used rather than a null check, so the expression also covers the
			// library folder itself being gone; GetDirectories would throw on a missing folder.
			ShowToggle.SelfInputActive = (Directory.Exists(LibraryParams.Folder) && Directory.GetDirectories(LibraryParams.Folder!).Length > 0) ||
					LibraryParams.VirtualSubFolders?.Count > 0;
			SelfActive = LibraryParams.Folder != null ||
				LibraryParams.VirtualSubFolders?.Count > 0;

				if (ShowToggle.IsSelected)
                {
					var subFolder = new AbsolutePath(e.FullPath);
					// Children are matched by folder path; with no match, the list is left
					// unchanged.
					var child = Children.FirstOrDefault(fi2 => fi2.LibraryParams.Folder == subFolder);
					if (child != null)
					{
						Children.Remove(child);
						child.Dispose();
					}
				}
			});
        }
		void OnSubFolderRenamed(object sender, RenamedEventArgs e)
		{
			// A rename is handled as a delete of the old name followed by a create of the new one.
			// Each path is split into directory and name because FileSystemEventArgs takes them
			// separately.
			OnSubFolderDeleted(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, Path.GetDirectoryName(e.OldFullPath)!, e.OldName!));
			OnSubFolderCreated(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, Path.GetDirectoryName(e.FullPath)!, e.Name!));
		}

		void OnVirtualSubFoldersCreated(object? sender, DataRangeEventArgs e)
		{
			// Each added element is read from the list now, on the raising thread, and captured as
			// vsf, so the queued work uses that element even if the list changes before it runs.
			for (int i = e.StartIndex; i < e.StartIndex + e.Count; i++)
			{
				ShipLibrary.VirtualSubFolder vsf = LibraryParams.VirtualSubFolders![i];
				// GUI items must only be accessed from the main thread.
				App.Director.ExecuteOnMainThread(()=> {
					ShowToggle.SelfInputActive = (LibraryParams.Folder != null && Directory.GetDirectories(LibraryParams.Folder).Length > 0) ||
						LibraryParams.VirtualSubFolders?.Count > 0;
					SelfActive = LibraryParams.Folder != null ||
						LibraryParams.VirtualSubFolders?.Count > 0;

					if (ShowToggle.IsSelected)
                    {
						var subFolder = new AbsolutePath(vsf.Path);
						if (Children.All(fi2 => fi2.LibraryParams.Folder != subFolder))
						{
							var childSLI = new ShipFolderItem(LibraryParams.ForSubFolder(subFolder, vsf.Name, vsf.WorkshopID), false);
							// Virtual children are ordered by display name in current-culture
							// order, not by path. For example, a new "Beta" goes in before an
							// existing "Gamma".
							int insertIndex = Children.FindIndex(child => string.Compare(child.LibraryParams.Name.Text, vsf.Name, StringComparison.CurrentCulture) > 0);
							if (insertIndex >= 0)
								Children.Insert(insertIndex, childSLI);
							else
								Children.Add(childSLI);
						}
					}
				});
			}
        }
		void OnVirtualSubFoldersDeleting(object? sender, DataRangeEventArgs e)
		{
			// Reads the affected elements by index, so this relies on the range still being in the
			// list when the handler runs.
			for (int i = e.StartIndex; i < e.StartIndex + e.Count; i++)
			{
				ShipLibrary.VirtualSubFolder vsf = LibraryParams.VirtualSubFolders![i];
				// GUI items must only be accessed from the main thread.
				App.Director.ExecuteOnMainThread(()=> { 
					ShowToggle.SelfInputActive = (Directory.Exists(LibraryParams.Folder) && Directory.GetDirectories(LibraryParams.Folder!).Length > 0) ||
						LibraryParams.VirtualSubFolders?.Count > 0;
					SelfActive = LibraryParams.Folder != null ||
						LibraryParams.VirtualSubFolders?.Count > 0;

					if (ShowToggle.IsSelected)
                    {
						var subFolder = new AbsolutePath(vsf.Path);
						var child = Children.FirstOrDefault(fi2 => fi2.LibraryParams.Folder == subFolder);
						if (child != null)
						{
							Children.Remove(child);
							child.Dispose();
						}
					}
				});
			}
		}
		/// <summary>
		/// Only the toggle and activity are refreshed here, because the matching children were
		/// already removed in the Removing handler and the count may now be zero.
		/// </summary>
		void OnVirtualSubFoldersDeleted(object? sender, DataRangeEventArgs e)
		{
			// GUI items must only be accessed from the main thread.
			App.Director.ExecuteOnMainThread(()=> { 
				ShowToggle.SelfInputActive = (Directory.Exists(LibraryParams.Folder) && Directory.GetDirectories(LibraryParams.Folder!).Length > 0) ||
					LibraryParams.VirtualSubFolders?.Count > 0;
				SelfActive = LibraryParams.Folder != null ||
					LibraryParams.VirtualSubFolders?.Count > 0;
			});
        }

		/// <summary>
		/// A node with only virtual subfolders has no folder and gets no menu.
		/// </summary>
		private void OnRightClicked(object? sender, EventArgs e)
		{
			if (LibraryParams.Folder == null)
				return;

			var menu = new ContextMenu();

			if (LibraryParams.AllowModifications)
			{
				// The new subfolder appears in the tree through the watcher's Created event, not
				// through this handler.
				menu.AddItem(Strings.KeyString("ShipLibrary/NewFolder"), null, async (a, b) =>
				{
					var dialog = new TwoButtonTextEntryDialog(
						Strings.GetText("ShipLibrary/NewFolderMsg"),
						null,
						null,
						null,
						LibraryParams.Folder.IsNewFileValid
					);
					// Names are capped at 32 characters, and IsNewFileValid decides which entries
					// can be accepted.
					dialog.TextEditField.MaxTextLength = 32;
					await App.Director.PushState(dialog);
					// A null Text means there is no name to apply, so nothing is created or
					// expanded.
					string? dir = dialog.Text;
					if (dir != null)
					{
						try
						{
							Directory.CreateDirectory(new AbsolutePath(LibraryParams.Folder, dir));
						}
						catch (Exception ex)
						{
							OneButtonDialog.Show(
								StringTools.EscapeForXml(ex.Message)
							);
						}
						// Expand this folder so the new subfolder is shown.
						ShowToggle.IsSelected = true;
					}
				});

				if (!_isRoot)
				{
					menu.AddItem(Strings.KeyString("ShipLibrary/RenameFolder"), null, async (a, b) =>
					{
						var dialog = new TwoButtonTextEntryDialog(
							Strings.GetText("ShipLibrary/RenameFolderMsg"),
							LibraryParams.Folder.Filename,
							null,
							null,
							(str) => LibraryParams.Folder.IsNewFileValid(str)
						);
						dialog.TextEditField.MaxTextLength = 32;
						await App.Director.PushState(dialog);
						string? dir = dialog.Text;
						// An unchanged name is skipped, so Directory.Move is never asked to move a
						// folder onto itself.
						if (dir == null || dir == LibraryParams.Folder.Filename)
							return;
						try
						{
							// The folder keeps its parent; the parent node's watcher sees the
							// change as a rename and replaces this node, so this node is not
							// updated here.
							Directory.Move(
								LibraryParams.Folder,
								new AbsolutePath(LibraryParams.Folder.Directory!, dir)
							);
						}
						catch (Exception ex)
						{
							OneButtonDialog.Show(
								StringTools.EscapeForXml(ex.Message)
							);
						}
					});

					menu.AddItem(Strings.KeyString("ShipLibrary/DeleteFolder"), null, async (a, b) =>
					{
						var response = await TwoButtonDialog.Show(
							Strings.FormatText(
								"ShipLibrary/DeleteFolderFmt",
								StringTools.EscapeForXml(LibraryParams.Folder.Filename!)
							)
						);
						if (response == TwoButtonDialog.DialogResponse.Positive)
						{
							try
							{
								// Without recursion, Directory.Delete throws on a folder that is
								// not empty, and that message is what the dialog shows.
								Directory.Delete(LibraryParams.Folder);
							}
							catch (Exception ex)
							{
								OneButtonDialog.Show(
									StringTools.EscapeForXml(ex.Message)
								);
							}
						}
					});
				}

				menu.AddSeparator();
			}

			menu.AddItem(Strings.KeyString("ShipLibrary/OpenFolder"), null, (a, b) =>
			{
				try
				{
					Util.ShellExecute(LibraryParams.Folder);
				}
				catch (Exception ex)
				{
					OneButtonDialog.Show(
						StringTools.EscapeForXml(ex.Message)
					);
				}
			});

			// Workshop entries are added only when Steam is initialized; viewing also needs a
			// workshop ID, and uploading needs upload allowed.
			if(Steam.IsInitialized)
            {
				if(LibraryParams.WorkshopID != null)
				{
					menu.AddItem(Strings.KeyString("ShipLibrary/ViewInWorkshop"), null, (a, b) =>
					{
						Steam.OpenURL("steam://url/CommunityFilePage/" + LibraryParams.WorkshopID, out _);
					});
				}
				if(LibraryParams.AllowWorkshopUpload == ShipLibrary.WorkshopUpload.Allow)
                {
					menu.AddSeparator();
					menu.AddItem(Strings.KeyString("ShipLibrary/WorkshopUpload"), null, (a, b) =>
					{
						App.Director.PushState(new WorkshopUploaderDialog(LibraryParams), PopTaskMode.KeepDependent);
					});
				}
			}

			// Only offered while Shift and the tilde key are held.
			if (Keyboard.ViShift && Keyboard.ViTildeBacktick)
			{
				menu.AddItem("Process Unnamed Ships", null, OnProcessUnnamedShips);
			}

			menu.ShowNearCursor(Root);
		}
		/// <summary>
		/// Rejects nodes without a real folder and drops onto the item being dragged. A ship file
		/// is accepted only from another folder, since moving it into its own folder would change
		/// nothing.
		/// </summary>
		bool CanReceiveDragAndDrop(Widget? source, object? data)
		{
			if (LibraryParams.Folder == null)
				return false;
			if (source == Item)
				return false;

			if (data is ShipFile sf && sf.FilePath.Directory != LibraryParams.Folder)
				return true;

			// A folder can't be dropped into its current parent or into one of its own subfolders.
			if (data is ShipLibrary.Params slp && slp.Folder != null && slp.Folder.Directory != LibraryParams.Folder && !LibraryParams.Folder.IsSubPathOf(slp.Folder))
				return true;

			return false;
		}
		/// <summary>
		/// Moves the dropped file or folder into this folder under its current name. The tree
		/// updates through the watchers, not here. If the target name is taken, the move throws and
		/// its message is shown.
		/// </summary>
		void OnReceivedDragAndDrop(object? sender, DragAndDropEventArgs e)
		{
			if (LibraryParams.Folder == null)
				return;

			if (e.Data is ShipFile sf)
			{
				string newPath = Path.Combine(LibraryParams.Folder, sf.FilePath.Filename!);
				try
				{
					File.Move(sf.FilePath, newPath);
				}
				catch (Exception ex)
				{
					OneButtonDialog.Show(
						StringTools.EscapeForXml(ex.Message)
					);
				}
			}

			if (e.Data is ShipLibrary.Params slp && slp.Folder != null)
			{
				string newPath = Path.Combine(LibraryParams.Folder, slp.Folder.Filename!);
				try
				{
					Directory.Move(slp.Folder, newPath);
				}
				catch (Exception ex)
				{
					OneButtonDialog.Show(
						StringTools.EscapeForXml(ex.Message)
					);
				}
			}
		}

		/// <summary>
		/// Pushes a wait dialog without awaiting it, does the file work on a worker thread so the
		/// GUI keeps running, then pops the dialog.
		/// </summary>
		private async void OnProcessUnnamedShips(object sender, EventArgs e)
		{
			if (LibraryParams.Folder == null)
				return;

			var waitDialog = new ZeroButtonDialog("Processing unnamed ships...");
			_ = App.Director.PushState(waitDialog, PopTaskMode.KeepDependent);
			await Task.Run(() =>
			{
				foreach (var shipFileName in Directory.GetFiles(LibraryParams.Folder, "*.png"))
				{
					// Files already ending in .ship.png are left alone. Every other PNG is loaded
					// as a ship and renamed after its plain ship name.
					if (!shipFileName.EndsWith(".ship.png", StringComparison.Ordinal))
					{
						try
						{
							var ship = Ship.Load(shipFileName, 0, true, false, true);

							var shipName = ship.Metadata.PlainShipName;
							shipName = GetUniqueShipPath(shipName);
							File.Move(shipFileName, shipName);
						}
						catch
						{
							// A file that fails to load or rename is moved into an ERRORS
							// subfolder under its old name. CreateDirectory does nothing when that
							// folder already exists.
							Directory.CreateDirectory(LibraryParams.Folder / "ERRORS");
							var shipName = Path.GetFileName(shipFileName);
							var shipNewLocation = LibraryParams.Folder / "ERRORS" / shipName;
							File.Move(shipFileName, shipNewLocation);
						}
					}
				}
			});
			App.Director.PopState(waitDialog);
		}

        /// <summary>
        /// Returns a full path in this folder that does not exist yet. For the name Falcon, it
        /// tries Falcon.ship.png, then Falcon 2.ship.png, then Falcon 3.ship.png, and so on.
        /// </summary>
        private string GetUniqueShipPath(string shipName)
        {
			var path = LibraryParams.Folder / (shipName + ".ship.png");
			int addon = 2;
            while (File.Exists(path))
            {
				path = LibraryParams.Folder / (shipName + " " + addon + ".ship.png");
				addon++;
            }
			return path;
        }
    }
}
