using System;
using System.Collections.Generic;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Logging;
using Halfling.Timing;

namespace Garvetix.Recording
{
	/// <summary>
	/// Keeps the last Settings.GifRecorderSeconds of the screen while Settings.EnableGifRecorder is
	/// on: Record, called after every draw, takes a frame Settings.GifRecorderFramerate times a
	/// second, shrunk to Settings.GifRecorderResolution pixels high. The capture-GIF hotkey takes
	/// the frames (GetRecordedFrames) and saves them as a GIF.
	/// </summary>
	internal static class GifRecorder
	{
		private static readonly Queue<TextureData> s_frames = new Queue<TextureData>();

		private static Time s_lastFrameTime = Time.NegativeInfinity;

		private static bool s_isCapturing;

		/// <summary>
		/// With the recorder off, the frames kept so far are dropped.
		/// </summary>
		public static async void Record()
		{
			if (!Settings.EnableGifRecorder)
			{
				Clear();
				return;
			}
			if (s_isCapturing || App.Clock.Time < s_lastFrameTime + (Time)(1f / Mathx.Max(Settings.GifRecorderFramerate, 1)))
			{
				return;
			}

			s_isCapturing = true;
			s_lastFrameTime = App.Clock.Time;
			try
			{
				TextureData frame = await App.Graphics.GetEndOfFrameScreenShot();
				int height = Mathx.Max(Settings.GifRecorderResolution, 1);
				if (frame.PixelSize.Y > height)
				{
					// Keeps the screen's aspect ratio.
					int width = Mathx.Max((int)((long)frame.PixelSize.X * height / frame.PixelSize.Y), 1);
					frame.Resize(new IntVector2(width, height));
				}

				lock (s_frames)
				{
					s_frames.Enqueue(frame);
					int maxFrames = Mathx.Max(Settings.GifRecorderSeconds * Settings.GifRecorderFramerate, 1);
					while (s_frames.Count > maxFrames)
					{
						s_frames.Dequeue().Dispose();
					}
				}
			}
			catch (Exception e)
			{
				// async void: a failed capture is logged and the next one is tried at the next
				// frame time.
				Logger.LogError("Error recording GIF frame: " + e);
			}
			finally
			{
				s_isCapturing = false;
			}
		}

		/// <summary>
		/// The frames kept, oldest first. With clear, the recorder lets go of them and the caller
		/// owns them; otherwise the caller gets copies.
		/// </summary>
		public static TextureData[] GetRecordedFrames(bool clear)
		{
			lock (s_frames)
			{
				TextureData[] frames = s_frames.ToArray();
				if (clear)
				{
					s_frames.Clear();
					return frames;
				}
				for (int i = 0; i < frames.Length; i++)
				{
					frames[i] = frames[i].Clone();
				}
				return frames;
			}
		}

		private static void Clear()
		{
			lock (s_frames)
			{
				while (s_frames.Count > 0)
				{
					s_frames.Dequeue().Dispose();
				}
			}
		}
	}
}
