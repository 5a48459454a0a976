// Stand-in for the missing Halfling engine: Logger, which writes timestamped lines to the app's log file and keeps them in memory.
using System.Text;

namespace Halfling.Logging;

/// <summary>
/// The engine's log. Each line goes to the log file set with <see cref="SetLogFile"/> (the app does that at start-up),
/// to the console's error stream, and into <see cref="History"/>.
/// </summary>
public static class Logger
{
	static readonly object s_lock = new();
	static StreamWriter? s_writer;

	/// <summary>Every line logged since the process started.</summary>
	public static LogHistory History { get; } = new LogHistory();

	/// <summary>Starts writing to the file (made with its folder if needed); lines logged before are written first.</summary>
	public static void SetLogFile(string path)
	{
		lock (s_lock)
		{
			s_writer?.Dispose();
			string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
			if (!string.IsNullOrEmpty(dir))
				Directory.CreateDirectory(dir);
			s_writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
			s_writer.Write(History.ToString());
		}
	}

	public static void Log(string message) => Write("INFO", message);


	public static void LogError(string message) => Write("ERROR", message);

	public static void LogError(Exception ex) => Write("ERROR", ex.ToString());

	static void Write(string level, string message)
	{
		string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {level}: {message}";
		lock (s_lock)
		{
			History.Append(line);
			s_writer?.WriteLine(line);
		}
		Console.Error.WriteLine(line);
	}
}

/// <summary>The lines logged so far; <see cref="ToString"/> gives them as one text.</summary>
public sealed class LogHistory
{
	readonly StringBuilder _text = new();
	readonly List<string> _lines = new();

	internal void Append(string line)
	{
		lock (_lines)
		{
			_lines.Add(line);
			_text.AppendLine(line);
		}
	}

	public int Count
	{
		get { lock (_lines) return _lines.Count; }
	}

	public IReadOnlyList<string> Lines
	{
		get { lock (_lines) return _lines.ToArray(); }
	}

	public override string ToString()
	{
		lock (_lines)
			return _text.ToString();
	}
}
