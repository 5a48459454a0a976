// Stands in for the missing Halfling engine: OTFile, an ObjectText file (its root group), read from and saved to text.
using System.Text;
using Halfling.IO;

namespace Halfling.ObjectText;

/// <summary>An ObjectText file: the root group of a tree, with the path it was read from or is saved to.</summary>
public class OTFile : OTGroupNode
{
	AbsolutePath? _filePath;

	/// <summary>An empty file.</summary>
	public OTFile() : base(null)
	{
	}

	/// <summary>Reads the file at <paramref name="path"/>.</summary>
	public OTFile(string path) : base(null)
	{
		_filePath = new AbsolutePath(path);
		OTParser.ParseFile(System.IO.File.ReadAllText(_filePath.Path), _filePath.Path, this);
	}

	public OTFile(AbsolutePath path) : this(path.Path)
	{
	}

	/// <summary>Reads the text of a file from <paramref name="reader"/>.</summary>
	public OTFile(TextReader reader) : base(null)
	{
		OTParser.ParseFile(reader.ReadToEnd(), null, this);
	}

	/// <summary>Reads the text of a file (UTF-8) from <paramref name="stream"/>, which stays open.</summary>
	public OTFile(Stream stream) : base(null)
	{
		using var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, leaveOpen: true);
		OTParser.ParseFile(reader.ReadToEnd(), null, this);
	}

	/// <summary>The path the file was read from or is saved to.</summary>
	public AbsolutePath FilePath
	{
		get => _filePath ?? default;
		set => _filePath = value;
	}

	internal string? FilePathString => _filePath?.Path;

	internal string FileName => _filePath != null ? _filePath.Path : "<text>";

	/// <summary>The layout used by <see cref="Save"/> and <see cref="GetDefiningText"/>.</summary>
	public OTFormatter Formatter { get; private set; } = OTFormatters.HumanReadable;

	/// <summary>Sets the layout of the text this file is saved as.</summary>
	public void Format(OTFormatter formatter)
	{
		Formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
	}

	/// <summary>The text of the file.</summary>
	public string GetDefiningText() => OTWriter.Write(this, Formatter);

	/// <summary>Writes the file to <see cref="FilePath"/>.</summary>
	public void Save()
	{
		if (_filePath == null)
			throw new InvalidOperationException("The file has no path to be saved to.");
		string? folder = System.IO.Path.GetDirectoryName(_filePath.Path);
		if (!string.IsNullOrEmpty(folder))
			Directory.CreateDirectory(folder);
		System.IO.File.WriteAllText(_filePath.Path, GetDefiningText(), new UTF8Encoding(false));
	}

	/// <summary>Writes the file to <paramref name="path"/> (which becomes its path), or to its own path if null.</summary>
	public void SaveAs(string? path)
	{
		if (path != null)
			_filePath = new AbsolutePath(path);
		Save();
	}

	/// <summary>Removes every entry.</summary>
	public void Clear()
	{
		LocalChildren.Clear();
		BasePath = null;
	}
}
