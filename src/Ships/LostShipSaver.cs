/*
 * Saves a ship that still has unsaved changes to a lost-ships folder, either queued on a
 * background task queue or run directly. Afterwards it prunes older saved files there, and it
 * disposes the ship when the caller asks for that.
 */
using Garvetix.Data;
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.IO;
using Halfling.Logging;
using Halfling.Performance;
using System;
using System.IO;
using System.Threading;

#nullable enable

namespace Garvetix.Ships
{
	/// <summary>
	/// Saves ships with unsaved changes that may have been lost.
	/// </summary>
	static class LostShipSaver
	{
		//- QUEUE

		private static readonly ThreadedTaskQueue _queue = new(1, ThreadPriority.Normal);

		/// <summary>
		/// False while any save is still queued.
		/// </summary>
		public static bool IsReadyToExit => ! _queue.HasQueuedTasks;

		//- CALLBACKS

		public static void OnShipPotentiallyLost(Ship ship, bool disposeWhenDone, bool asynchronous = true)
		{
			if (ship is null)
				throw new ArgumentNullException(nameof(ship));

			// When the ship has no unsaved changes or the setting is off, nothing runs and the
			// ship is not disposed either.
			if (ship.Metadata.HasUnsavedChanges && Settings.SaveLostShips)
			{
				if (asynchronous)
				{
					_queue.Post(_ => SaveLostShip(ship, disposeWhenDone));
				}
				else
					SaveLostShip(ship, disposeWhenDone);
			}
		}

		private static void SaveLostShip(Ship ship, bool disposeWhenDone)
		{
			try
			{
				Directory.CreateDirectory(Paths.LostShipsFolder);
				var path = GetFilepath(ship.Metadata.PlainShipName);
				ship.SaveDesignAs(path, false, out _);

				// Keeps at least one file even when the setting is zero or negative.
				GameApp.RemoveOldFiles(Paths.LostShipsFolder, ".ship.png", Mathx.Max(Settings.LostShipsToKeep, 1), null);
			}
			catch (Exception e)
			{
				Logger.LogError("Error saving lost ship:");
				Logger.LogError(e.ToString());
			}

			// Runs after failed saves too, because the error is caught and logged above.
			if (disposeWhenDone)
				ship.Dispose();
		}

		private static AbsolutePath GetFilepath(string shipName)
		{
			if (string.IsNullOrWhiteSpace(shipName))
				shipName = Strings.GetText("Misc/DefaultShipName");

			var filename = shipName + ".ship.png";
			var full = Paths.LostShipsFolder / filename;
			// Name clashes get suffixes starting at 2: Name.ship.png, then Name (2).ship.png, then
			// Name (3).ship.png.
			int i = 2;
			while (File.Exists(full))
			{
				filename = shipName + $" ({i})" + ".ship.png";
				full = Paths.LostShipsFolder / filename;
				i += 1;
			}
			return full;
		}
	}
}
