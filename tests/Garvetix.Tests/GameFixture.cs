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
		static readonly string s_userFolder = Path.Combine(Path.GetTempPath(), "garvetix-game-" + Guid.NewGuid().ToString("N"));
		readonly string _userFolder;
		Exception? _crash;

		public GameFixture() : this(Array.Empty<string>()) { }

		/// <summary>
		/// Starts the program with these arguments after --nosteam; <paramref name="prepare"/> first fills the
		/// user's game folder (the one of settings.rules and Mods/), given its path.
		/// </summary>
		public GameFixture(string[] args, Action<string>? prepare = null)
		{
			Directory.SetCurrentDirectory(TestApp.Root);
			// One user folder for the process, emptied for each program: the game keeps some of its folders in
			// statics (ShipLibrary's libraries: the saved and the lost ships), which a process fills once.
			if (Directory.Exists(s_userFolder))
				Directory.Delete(s_userFolder, true);
			_userFolder = Directory.CreateDirectory(s_userFolder).FullName;
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _userFolder);
			prepare?.Invoke(Directory.CreateDirectory(Path.Combine(_userFolder, "Garvetix")).FullName);
			// Inputs.ReadFrom fills its hotkey tables once a process: a program started after another one here starts
			// with them empty, as in a process of its own.
			foreach (var table in typeof(Input.Inputs).GetFields(BindingFlags.NonPublic | BindingFlags.Static).Select(f => f.GetValue(null)).OfType<System.Collections.IDictionary>())
				table.Clear();
			// Strings keeps the strings folders added before (by tests of the strings, or a mod) for the process: the
			// program starts with the game's folder alone, and lists its languages anew.
			var strings = typeof(Localization.Strings);
			var folders = (System.Collections.IList)strings.GetField("s_stringFolders", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
			while (folders.Count > 1)
				folders.RemoveAt(folders.Count - 1);
			strings.GetField("s_availableLanguages", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
			// The settings are static: a program started after another one here starts with their defaults (its
			// settings file sets the rest), as in a process of its own.
			foreach (var field in typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Where(f => !f.IsLiteral && !f.IsInitOnly))
				field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
			typeof(Settings).TypeInitializer!.Invoke(null, null);
			// So is the engine's input, which the game's static input bindings are made with: a program started after
			// another one here starts with no key or mouse button held and the mouse at the window's corner, as in a
			// process of its own (the view takes no wheel while the mouse is out of the window).
			App.Input.ClearAllInputs();
			App.Mouse.MoveTo(Halfling.Geometry.IntVector2.Zero);
			// The network messenger of an earlier program here was shut down when it ended: this one makes its own.
			typeof(GameApp).GetField("s_messenger", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
			// The texts of an earlier program here (its parts' tooltips) would be asked again when this one
			// loads its language, before its rules are read: they go with that program.
			typeof(Localization.Strings).GetField("LanguageLoaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
			// An earlier run of the program in this process leaves its Director behind until this one makes its own.
			var previousDirector = App.Director;
			_thread = new Thread(() =>
			{
				try
				{
					s_main.Invoke(null, new object[] { new[] { "--nosteam" }.Concat(args).ToArray() });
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

		/// <summary>
		/// Waits (on the test's thread) until the condition, read on the game's thread, holds. While a game runs, the
		/// timeout counts in its simulation's time as well as in real time, since a busy machine runs the simulation
		/// slower than real time; five times the timeout in real time ends the wait in any case.
		/// </summary>
		public void WaitFor(Func<bool> condition, TimeSpan? timeout = null)
		{
			double seconds = (timeout ?? TimeSpan.FromSeconds(30)).TotalSeconds, simSeconds = 0, lastSimTime = 0;
			var start = DateTime.UtcNow;
			object? lastSim = null;
			// The condition, and else the running game's simulation and its time, read in one visit to the game's thread.
			(bool, object?, double) Poll() => condition() ? (true, null, 0)
				: App.Director.States.OfType<Game.GameRoot>().LastOrDefault()?.Sim is { } s ? (false, s, (double)s.LogicalTime) : (false, null, 0);
			while (true)
			{
				if (_crash != null)
					throw new Exception("The program ended with an exception.", _crash);
				if (HasExited)
					throw new Exception("The program has ended (its log tells why).");
				var (holds, sim, simTime) = App.Director == null ? (false, null, 0) : Run(Poll);
				if (holds)
					return;
				if (sim != null && sim == lastSim)
					simSeconds += Math.Max(0, simTime - lastSimTime);
				(lastSim, lastSimTime) = (sim, simTime);
				double real = (DateTime.UtcNow - start).TotalSeconds;
				if (real > seconds && (sim == null || simSeconds > seconds) || real > 5 * seconds)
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
			var end = DateTime.UtcNow + TimeSpan.FromSeconds(60);
			while (!done.Task.Wait(50))
			{
				if (HasExited)
					throw new Exception("The program has ended (its log tells why).");
				if (DateTime.UtcNow > end)
					throw new TimeoutException("The game's thread did not run the work.");
			}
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
			// The program's freeze detector would outlive it here, and start the --freezelog helper once no frame
			// has come for a while; a program of its own stops it with its process.
			if (GameApp.Instance != null)
				((FreezeDetector?)typeof(GameApp).GetField("_fd", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(GameApp.Instance))?.Stop();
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
