using System;
using System.IO;
using System.Runtime.CompilerServices;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectText;
using Halfling.Windows;
using Xunit;

namespace Garvetix.Tests
{
	/// <summary>The engine services that the game's code reads, set as the app sets them at start.</summary>
	static class TestApp
	{
		static readonly object s_lock = new object();

		/// <summary>The project's root, where the game finds its Data folder (xunit runs in the test assembly's folder).</summary>
		public static string Root { get; } = FindRoot();

		static string FindRoot()
		{
			var root = new DirectoryInfo(System.IO.Path.GetDirectoryName(new Uri(typeof(TestApp).Assembly.CodeBase!).LocalPath)!);
			while (!File.Exists(System.IO.Path.Combine(root.FullName, "Data", "rules.rules")))
				root = root.Parent ?? throw new DirectoryNotFoundException("The project's Data folder was not found above the tests.");
			return root.FullName;
		}

		public static void Init()
		{
			lock (s_lock)
			{
				if (App.ObjectTextSerializer is not null)
					return;
				App.Setters.Preferences = new Preferences();
				App.Setters.Window = new Window("Garvetix.Tests", new IntVector2(1600, 900));
				App.Setters.BinarySerializer = new BinarySerializer();
				App.Setters.ObjectTextSerializer = new ObjectTextSerializer();
			}
		}
	}

	/// <summary>
	/// A temporary folder that is the working folder (where the game finds Data and Mods) and holds
	/// the user's application data (config/Garvetix) while the test runs; deleted at the end.
	/// </summary>
	sealed class TempFolder : IDisposable
	{
		readonly string _oldCwd = TestApp.Root;
		readonly string? _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

		public TempFolder()
		{
			TestApp.Init();
			// Strings takes the game's strings folder from the working folder the first time it is used.
			Directory.SetCurrentDirectory(TestApp.Root);
			RuntimeHelpers.RunClassConstructor(typeof(Localization.Strings).TypeHandle);
			Path = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "garvetix-test-" + Guid.NewGuid().ToString("N"))).FullName;
			Directory.SetCurrentDirectory(Path);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", System.IO.Path.Combine(Path, "config"));
		}

		public string Path { get; }

		/// <summary>Writes a file under the folder (making its folders) and returns its full path.</summary>
		public string Write(string relativePath, string text)
		{
			string full = System.IO.Path.Combine(Path, relativePath);
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
			File.WriteAllText(full, text);
			return full;
		}

		public void Dispose()
		{
			Directory.SetCurrentDirectory(_oldCwd);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
			Directory.Delete(Path, true);
		}
	}

	/// <summary>Tests that change the working folder or the game's static state run alone, one at a time.</summary>
	[CollectionDefinition(Name, DisableParallelization = true)]
	public class WorkingFolder
	{
		public const string Name = "Working folder";
	}
}
