// Stand-in for the missing Halfling engine: file paths (AbsolutePath, a full path; FilePath, any path) and SpecialFolder.
using IOPath = System.IO.Path;

namespace Halfling.IO;

/// <summary>A full, normalized path to a file or folder. Converts to a string implicitly; <c>folder / "name"</c> goes into it.</summary>
public sealed class AbsolutePath : IEquatable<AbsolutePath>, IComparable<AbsolutePath>
{
	readonly string _path;

	public AbsolutePath(string path) { _path = Normalize(IOPath.GetFullPath(path)); }
	public AbsolutePath(AbsolutePath path) { _path = path._path; }
	public AbsolutePath(FilePath path) : this(path.Path) { }
	/// <summary>The parts joined in order (a later absolute part starts over).</summary>
	public AbsolutePath(params FilePath[] parts) : this(IOPath.Combine(parts.Select(p => p.Path).ToArray())) { }
	public AbsolutePath(string folder, string relative) : this(IOPath.Combine(folder, relative)) { }
	public AbsolutePath(AbsolutePath folder, string relative) : this(IOPath.Combine(folder.Path, relative)) { }

	static string Normalize(string full)
	{
		string root = IOPath.GetPathRoot(full) ?? "";
		return full.Length > root.Length ? full.TrimEnd(IOPath.DirectorySeparatorChar, IOPath.AltDirectorySeparatorChar) : full;
	}

	public string Path => _path;
	/// <summary>The last part of the path (file or folder name).</summary>
	public string Filename => IOPath.GetFileName(Path);
	public string FilenameWithoutExtension => IOPath.GetFileNameWithoutExtension(Path);
	public string Extension => IOPath.GetExtension(Path);
	/// <summary>The folder holding this path (a root is its own folder).</summary>
	public AbsolutePath Directory
	{
		get
		{
			string? dir = IOPath.GetDirectoryName(Path);
			return dir == null ? this : new AbsolutePath(dir);
		}
	}
	public bool Exists => File.Exists(Path) || System.IO.Directory.Exists(Path);

	/// <summary>True if this path lies inside <paramref name="folder"/> (or is it).</summary>
	public bool IsSubPathOf(AbsolutePath? folder)
	{
		if (folder is null)
			return false;
		string parent = folder.Path;
		if (Path == parent)
			return true;
		string withSep = parent.EndsWith(IOPath.DirectorySeparatorChar.ToString()) ? parent : parent + IOPath.DirectorySeparatorChar;
		return Path.StartsWith(withSep, StringComparison.Ordinal);
	}

	/// <summary>True if a new file of that name could be made in this folder: the name is valid and nothing has it yet.</summary>
	public bool IsNewFileValid(string name)
		=> FilePath.IsValidFileName(name) && !File.Exists(IOPath.Combine(Path, name)) && !System.IO.Directory.Exists(IOPath.Combine(Path, name));


	public static AbsolutePath operator /(AbsolutePath folder, string relative) => new AbsolutePath(IOPath.Combine(folder.Path, relative));
	public static AbsolutePath operator /(AbsolutePath folder, FilePath relative) => new AbsolutePath(IOPath.Combine(folder.Path, relative.Path));
	public static bool operator ==(AbsolutePath? a, AbsolutePath? b) => ReferenceEquals(a, b) || (a is not null && a.Equals(b));
	public static bool operator !=(AbsolutePath? a, AbsolutePath? b) => !(a == b);

	public static implicit operator string(AbsolutePath? p) => p?.Path!;
	public static implicit operator FilePath(AbsolutePath? p) => p is null ? null! : new FilePath(p.Path);
	public static implicit operator AbsolutePath(string path) => new AbsolutePath(path);
	public static explicit operator AbsolutePath(FilePath path) => new AbsolutePath(path.Path);

	public bool Equals(AbsolutePath? other) => other is not null && string.Equals(Path, other.Path, StringComparison.Ordinal);
	public override bool Equals(object? obj) => obj is AbsolutePath p && Equals(p);
	public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Path);
	public int CompareTo(AbsolutePath? other) => string.CompareOrdinal(Path, other?.Path);
	public override string ToString() => Path;
}

/// <summary>A path as written (relative or absolute). Converts to and from strings implicitly.</summary>
public sealed class FilePath : IEquatable<FilePath>, IComparable<FilePath>
{
	public FilePath(string path) { Path = path ?? throw new ArgumentNullException(nameof(path)); }

	public AbsolutePath AbsolutePath => new AbsolutePath(Path);

	public string Path { get; }
	public string Filename => IOPath.GetFileName(Path);
	public string FilenameWithoutExtension => IOPath.GetFileNameWithoutExtension(Path);
	public string Extension => IOPath.GetExtension(Path);
	/// <summary>The folder part of the path, or null if it has none.</summary>
	public string? Directory
	{
		get
		{
			string? dir = IOPath.GetDirectoryName(Path);
			return string.IsNullOrEmpty(dir) ? null : dir;
		}
	}
	public bool IsAbsolute => IOPath.IsPathRooted(Path);

	/// <summary>True if this path lies inside <paramref name="folder"/> (or is it), comparing full paths.</summary>
	public bool IsSubPathOf(FilePath? folder) => folder != null && new AbsolutePath(Path).IsSubPathOf(new AbsolutePath(folder.Path));

	/// <summary>True if the name can be a file name here: not empty, no path separators or invalid characters, not "." or "..".</summary>
	public static bool IsValidFileName(string? name)
	{
		if (string.IsNullOrWhiteSpace(name) || name == "." || name == "..")
			return false;
		if (name!.IndexOfAny(IOPath.GetInvalidFileNameChars()) >= 0)
			return false;
		// Names that Windows reserves are refused everywhere, so saved files stay portable.
		if (name.IndexOfAny(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }) >= 0 || name.EndsWith(" ") || name.EndsWith("."))
			return false;
		string stem = IOPath.GetFileNameWithoutExtension(name).ToUpperInvariant();
		string[] reserved = { "CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9", "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9" };
		return Array.IndexOf(reserved, stem) < 0;
	}

	public static FilePath operator /(FilePath folder, string relative) => new FilePath(IOPath.Combine(folder.Path, relative));
	public static bool operator ==(FilePath? a, FilePath? b) => ReferenceEquals(a, b) || (a is not null && a.Equals(b));
	public static bool operator !=(FilePath? a, FilePath? b) => !(a == b);

	public static implicit operator string(FilePath? p) => p?.Path!;
	public static implicit operator FilePath(string path) => new FilePath(path);

	public bool Equals(FilePath? other) => other is not null && string.Equals(Path, other.Path, StringComparison.Ordinal);
	public override bool Equals(object? obj) => obj is FilePath p && Equals(p);
	public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Path);
	public int CompareTo(FilePath? other) => string.CompareOrdinal(Path, other?.Path);
	public override string ToString() => Path;
}

/// <summary>Folders the platform knows the place of.</summary>
public enum SpecialFolder
{
	Desktop,
	RoamingAppData,
}
