using System.IO;
using Garvetix.Steamworks;
using Halfling.Gui.Components.DataBinding;
using Halfling.IO;
using Steamworks;

namespace Garvetix.Ships
{
	/// <summary>
	/// The Steam Workshop fleets the user is subscribed to, as the virtual subfolders of the Steam
	/// Workshop ship library: one for each installed item that holds ships and is not a mod. Without
	/// Steam the list is empty.
	/// </summary>
	internal class WorkshopFleetFolders : ListDataSource<ShipLibrary.VirtualSubFolder>
	{
		public WorkshopFleetFolders()
		{
			if (!Steam.IsInitialized)
				return;

			uint subscribedCount = SteamUGC.GetNumSubscribedItems();
			if (subscribedCount == 0)
				return;

			var fileIDs = new PublishedFileId_t[subscribedCount];
			// Steam may fill fewer entries than it first reported.
			subscribedCount = SteamUGC.GetSubscribedItems(fileIDs, (uint)fileIDs.Length);
			for (int i = 0; i < subscribedCount; i++)
			{
				var fileID = fileIDs[i];
				var state = (EItemState)SteamUGC.GetItemState(fileID);
				if (!state.HasFlag(EItemState.k_EItemStateInstalled)
				    || !SteamUGC.GetItemInstallInfo(fileID, out _, out string folder, 10240, out _))
					continue;

				// A fleet is uploaded as its folder, which Steam may install as the only subfolder
				// of the item's folder; the fleet then keeps that folder's name.
				var fleetFolder = new AbsolutePath(folder);
				var subFolders = Directory.GetDirectories(fleetFolder);
				if (subFolders.Length == 1 && Directory.GetFiles(fleetFolder).Length == 0)
					fleetFolder = new AbsolutePath(subFolders[0]);

				// Mods are subscribed through the same workshop; they have their mod.rules.
				if (File.Exists(fleetFolder / "mod.rules")
				    || Directory.GetFiles(fleetFolder, "*.ship.png", SearchOption.AllDirectories).Length == 0)
					continue;

				Add(new ShipLibrary.VirtualSubFolder(fleetFolder, fleetFolder.Filename, fileID.ToString()));
			}
		}
	}
}
