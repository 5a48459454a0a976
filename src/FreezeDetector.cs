/*
 * A freeze watchdog. The constructor starts a background thread that wakes every second and
 * measures how long ago OnNotFrozen last ran. Once that reaches FREEZE_TIMEOUT, it logs memory use
 * and starts a second copy of the executable with "--freezelog", the current process id and an
 * anonymous pipe handle, then logs each line read from the pipe. The static methods serve that
 * child side: GetFreezeLog attaches to the frozen process with ClrMD and lists each managed
 * thread's stack, and WriteFreezeLogToAnonPipe sends the text back. _lastNotFrozen is shared
 * between the watched thread and the watchdog under lock(this).
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Halfling.Logging;
using Microsoft.Diagnostics.Runtime;

namespace Garvetix
{
	class FreezeDetector
	{
		public FreezeDetector()
		{
			// Set before the thread starts, so the first check does not compare against DateTime's
			// default value and report at once. As a background thread, the watchdog does not keep
			// the process alive.
			_lastNotFrozen = DateTime.Now;

			Thread thread = new Thread(FreezeCheckThread);
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// Each call restarts the countdown. If calls stop for FREEZE_TIMEOUT, a freeze is
		/// reported.
		/// </summary>
		public void OnNotFrozen()
		{
			lock (this)
			{
				_lastNotFrozen = DateTime.Now;
			}
		}

		public void Stop()
		{
			// The loop only checks this flag between one-second sleeps, so stopping can take up to
			// about a second.
			_stop = true;
		}

		private void FreezeCheckThread()
		{
			while (!_stop)
			{
				DateTime lastNotFrozen;
				lock (this)
				{
					lastNotFrozen = _lastNotFrozen;
				}

				var timeSinceNotFrozen = DateTime.Now - lastNotFrozen;

				if (timeSinceNotFrozen >= FREEZE_TIMEOUT)
				{
					Logger.Log($"Game froze for longer than {FREEZE_TIMEOUT.TotalSeconds} seconds! Freezelog follows...");

					using (var proc = Process.GetCurrentProcess())
					{
						proc.Refresh();
						Logger.Log($"Memory usage at time of freeze detection: {proc.PrivateMemorySize64:n0}");
					}

					try
					{
						// The pipe handle is inheritable so the child process can open it from the
						// string passed on its command line.
						using (var pipe = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable))
						{
							var args = Environment.GetCommandLineArgs();
							string exeName = Path.Combine(Path.GetDirectoryName(args[0]),
								Path.GetFileNameWithoutExtension(args[0]) + ".exe");

							int ourID = Process.GetCurrentProcess().Id;
							Process.Start(exeName, $"--freezelog {ourID} \"{pipe.GetClientHandleAsString()}\"");

							// Closing the server's copy of the client handle lets ReadLine return
							// null once the child closes its end. Otherwise the read loop would
							// never finish.
							pipe.DisposeLocalCopyOfClientHandle();

							using (var reader = new StreamReader(pipe))
							{
								while (true)
								{
									string line = reader.ReadLine();
									if (line == null)
										break;

									Logger.Log(line);
								}
							}
						}
					}
					catch (Exception ex)
					{
						Logger.Log("Exception trying to get freezelog: " + ex);
					}

					lock (this)
					{
						// MaxValue makes the elapsed time negative, so each freeze is reported
						// only once, until OnNotFrozen runs again.
						_lastNotFrozen = DateTime.MaxValue;
					}
				}

				Thread.Sleep(1000);
			}
		}

		public static string GetFreezeLog(int processID)
		{
			var builder = new StringBuilder();

			using (var dataTarget = DataTarget.AttachToProcess(processID, true))
			{
				// Uses only the first CLR runtime found in the target and caps each thread's stack
				// at 100 frames.
				using (var runtime = dataTarget.ClrVersions[0].CreateRuntime())
				{
					foreach (var thread in runtime.Threads)
					{
						builder.AppendLine($"ManagedThreadId: {thread.ManagedThreadId}, OSThreadId: {thread.OSThreadId}, IsAlive: {thread.IsAlive}, IsBackground: {thread.IsBackground}");

						int lineCount = 0;
						foreach (var frame in thread.EnumerateStackTrace(false))
						{
							builder.AppendLine($"  | {frame.Method}");

							if (++lineCount >= 100)
								break;
						}
					}
				}
			}

			return builder.ToString();
		}

		public static int? GetOtherGarvetixProcessID()
		{
			int currentProcessID = Process.GetCurrentProcess().Id;

			// Returns the id of the first process named Garvetix other than this one, or null if
			// there is none.
			var processes = Process.GetProcessesByName("Garvetix");
			foreach (var process in processes)
			{
				if (process.Id != currentProcessID)
					return process.Id;
			}

			return null;
		}

		public static void WriteFreezeLogToFile(int processID, string filename)
		{
			Console.WriteLine($"Getting freezelog for process {processID}...");
			string freezelog = GetFreezeLog(processID);

			Console.WriteLine($"Writing freezelog to " + filename + "...");
			File.WriteAllText(filename, freezelog);

			Console.WriteLine($"Done!");
		}

		public static void WriteFreezeLogToAnonPipe(int processID, string clientHandle)
		{
			string freezelog = GetFreezeLog(processID);

			using (var pipe = new AnonymousPipeClientStream(PipeDirection.Out, clientHandle))
			{
				// Disposing the writer flushes it and closes the pipe, which ends the parent's
				// read loop.
				using (var writer = new StreamWriter(pipe))
				{
					writer.Write(freezelog);
				}
			}
		}

		private static readonly TimeSpan FREEZE_TIMEOUT = TimeSpan.FromSeconds(10);

		DateTime _lastNotFrozen;
		bool _stop;
	}
}
