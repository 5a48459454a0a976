using System;
using System.IO;
using Garvetix.Recording;
using Halfling.Graphics;
using Halfling.Logging;

namespace Garvetix.Gui
{
	/// <summary>
	/// Asks where to save a screenshot or a recorded GIF, with the system's save dialog, and saves
	/// it there. The dialog starts in the user's pictures folder with a name from the date and time.
	/// While it is open, IsDisplayed is true, so the capture hotkeys do not open another.
	/// </summary>
	internal static class SaveMediaDialog
	{
		public static bool IsDisplayed { get; private set; }

		/// <summary>
		/// The image stays the caller's; it is saved before this returns.
		/// </summary>
		public static void SaveImage(TextureData image)
		{
			if (image == null)
				throw new ArgumentNullException(nameof(image));

			// The image is saved in the format chosen in the Settings dialog's Misc tab.
			ImageFileFormat format = Settings.DefaultScreenshotFormat;
			string extension = format == ImageFileFormat.Jpeg ? "jpg" : format == ImageFileFormat.Bmp ? "bmp" : "png";
			string? path = AskSavePath(extension, $"{extension.ToUpperInvariant()} image (*.{extension})|*.{extension}");
			if (path == null)
				return;
			try
			{
				image.SaveTo(path, format);
			}
			catch (Exception e)
			{
				ReportError(path, e);
			}
		}

		/// <summary>
		/// Saves the texture's pixels; the texture stays the caller's.
		/// </summary>
		public static void SaveImage(Texture texture)
		{
			if (texture == null)
				throw new ArgumentNullException(nameof(texture));

			using (TextureData data = texture.ToData())
			{
				SaveImage(data);
			}
		}

		/// <summary>
		/// Takes the frames (as GifRecorder.GetRecordedFrames gives them) and disposes them once
		/// saved, or when the user cancels.
		/// </summary>
		public static void SaveGif(TextureData[] frames, int framerate)
		{
			if (frames == null)
				throw new ArgumentNullException(nameof(frames));

			try
			{
				string? path = AskSavePath("gif", "GIF animation (*.gif)|*.gif");
				if (path == null)
					return;
				try
				{
					using (FileStream stream = File.Create(path))
					{
						GifEncoder.Write(stream, frames, framerate);
					}
				}
				catch (Exception e)
				{
					ReportError(path, e);
				}
			}
			finally
			{
				foreach (TextureData frame in frames)
					frame.Dispose();
			}
		}

		private static string? AskSavePath(string extension, string filter)
		{
			IsDisplayed = true;
			try
			{
				using (var dialog = new System.Windows.Forms.SaveFileDialog
				{
					Filter = filter,
					DefaultExt = extension,
					FileName = $"Garvetix {DateTime.Now:yyyy-MM-dd HH_mm_ss}.{extension}",
					InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
					RestoreDirectory = true,
				})
				{
					return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.FileName : null;
				}
			}
			finally
			{
				IsDisplayed = false;
			}
		}

		private static void ReportError(string path, Exception e)
		{
			Logger.LogError($"Error saving '{path}': {e}");
			Halfling.Gui.Dialogs.OneButtonDialog.Show(e.Message);
		}
	}
}
