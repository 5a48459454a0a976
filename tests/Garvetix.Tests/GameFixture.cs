using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Garvetix.Gui;
using Halfling;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garvetix.Tests
{
	/// <summary>
	/// The program, started as its Main starts it (with --nosteam) on a thread of its own, from the
	/// project's root, with a fresh user folder; it runs its frames until the title screen is up.
	/// Tests act on it on its own thread, through <see cref="Run"/>; disposing ends it.
	/// </summary>
	public sealed class GameFixture : IDisposable
	{
		static readonly MethodInfo s_main = typeof(GameApp).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
		readonly Thread _thread;
		readonly string _userFolder;
		Exception? _crash;

		public GameFixture()
		{
			Directory.SetCurrentDirectory(TestApp.Root);
			_userFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "garvetix-game-" + Guid.NewGuid().ToString("N"))).FullName;
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _userFolder);
			// An earlier run of the program in this process leaves its Director behind until this one makes its own.
			var previousDirector = App.Director;
			_thread = new Thread(() =>
			{
				try
				{
					s_main.Invoke(null, new object[] { new[] { "--nosteam" } });
				}
				catch (Exception ex)
				{
					_crash = ex;
				}
			}) { IsBackground = true, Name = "Garvetix" };
			_thread.Start();
			var end = DateTime.UtcNow + TimeSpan.FromSeconds(120);
			while (App.Director == previousDirector && _crash == null && DateTime.UtcNow < end)
				Thread.Sleep(50);
			WaitFor(() => App.Director.States.Any(s => s is TitleScreen), TimeSpan.FromSeconds(120));
		}

		/// <summary>True once Main has returned.</summary>
		public bool HasExited => !_thread.IsAlive;

		/// <summary>Waits (on the test's thread) until the condition, read on the game's thread, holds.</summary>
		public void WaitFor(Func<bool> condition, TimeSpan? timeout = null)
		{
			var end = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(30));
			while (true)
			{
				if (_crash != null)
					throw new Exception("The program ended with an exception.", _crash);
				if (!HasExited && App.Director != null && Run(condition))
					return;
				if (DateTime.UtcNow > end)
					throw new TimeoutException("The program did not reach the expected state in time.");
				Thread.Sleep(50);
			}
		}

		/// <summary>Runs the function on the game's thread, between two frames, and returns its result.</summary>
		public T Run<T>(Func<T> function)
		{
			var done = new TaskCompletionSource<T>();
			App.Director.ExecuteOnMainThread(() =>
			{
				try
				{
					done.SetResult(function());
				}
				catch (Exception ex)
				{
					done.SetException(ex);
				}
			});
			if (!done.Task.Wait(TimeSpan.FromSeconds(60)))
				throw new TimeoutException("The game's thread did not run the work.");
			return done.Task.Result;
		}

		public void Run(Action action) => Run(() => { action(); return true; });

		/// <summary>Lets the program run the given number of frames.</summary>
		public void Frames(int count)
		{
			long target = Run(() => App.Director.FrameCount) + count;
			WaitFor(() => App.Director.FrameCount >= target);
		}

		/// <summary>Waits for the thread of the program to end (after it has been asked to exit).</summary>
		public bool WaitForExit(TimeSpan timeout) => _thread.Join(timeout);

		public void Dispose()
		{
			if (!HasExited)
			{
				Run(() => App.Director.Exit());
				_thread.Join(TimeSpan.FromSeconds(60));
			}
			try
			{
				Directory.Delete(_userFolder, true);
			}
			catch (IOException)
			{
				// A file the program still held; the temporary folder goes with the system's cleanup.
			}
		}
	}

	/// <summary>Finds the widgets of a screen the way a player sees them: by the key of their text.</summary>
	static class TestWidgets
	{
		public static T Find<T>(Halfling.Gui.Widget root, string key) where T : Halfling.Gui.Widget
			=> root.Descendants.OfType<T>().Single(w => w is Halfling.Gui.Button b && b.TextProvider is Localization.KeyString k && k.Key == key
				|| w is Halfling.Gui.Label l && l.TextProvider is Localization.KeyString lk && lk.Key == key);

		public static Halfling.Gui.Button FindButton(Halfling.Gui.Widget root, string key) => Find<Halfling.Gui.Button>(root, key);

		/// <summary>The text of the program's log of this run.</summary>
		public static string ReadLog() => File.ReadAllText(new DirectoryInfo(Paths.LogsFolder).GetFiles("*.txt").OrderBy(f => f.LastWriteTimeUtc).Last().FullName);
	}
}
