// Stands in for the missing Halfling engine: the ObjectText parser, which reads the text of .rules files into nodes.
//
// The ObjectText format (the engine's text format of the .rules files):
//
//   A file is a group: a sequence of entries.
//     Name = Value;              an entry ("," may end it instead of ";"; the end mark may be left out)
//     Name { ... }  Name [ ... ] an entry whose value is a group or a list ("=" may be left out)
//     Name;                      an entry with no value: it reads as null
//     include "other.rules";     the entries of another file, merged here (path relative to this file)
//   Values:
//     12  -4.5  1e3  0x1F        numbers (invariant culture; Infinity, -Infinity and NaN too)
//     true  false  null
//     "text"  'text'             strings, with escapes \" \' \\ \n \r \t \0 \uXXXX; may span lines
//     word                       a bare word is text too: letters, digits and _ . - + # / : ! $ % & * < > ^ | ~ ?
//                                (enum values: Red, or flags: "Red, Blue" or Red|Blue)
//     { entries }                a group
//     [ v1, v2, v3 ]             a list; items are separated by "," or ";" (or just spaces)
//     @Path/To/Node              a reference to the node at that path, from the root of the tree
//     @Path/To/Group { entries } a group that inherits the entries of that group, overriding and adding some
//     include "other.rules"      the root group of another file
//     ?                          an empty placeholder (reads as null)
//   Names are bare words or quoted strings. A path names entries joined by "/"; a list item is named by its
//   index. Comments: // to the end of the line, and /* ... */.
//   How values map to types: a number or word for numbers, bools and enums; Angle and Direction in degrees;
//   Time in seconds; paths as strings (an AbsolutePath relative to the file's folder); plain structs such as
//   Vector2 as a group of their fields { X = 1; Y = 2; } or a list [1, 2]; Color also as "#RRGGBB[AA]";
//   collections as lists; dictionaries with string or enum keys as groups, others as lists of
//   { Key = ...; Value = ...; } groups; polymorphic values name their type in a Type entry.
using System.Globalization;
using System.Text;

namespace Halfling.ObjectText;

internal sealed class OTParser
{
	readonly string _text;
	readonly string? _path;
	readonly string _sourceName;
	readonly HashSet<string> _including;
	int _pos;
	int _line = 1;
	int _lineStart;

	enum Kind { End, Word, String, LBrace, RBrace, LBracket, RBracket, Equals, Separator, At }

	struct Token
	{
		public Kind Kind;
		public string Text;
		public int Line;
		public int Column;
	}

	Token _token;

	OTParser(string text, string? path, HashSet<string> including)
	{
		_text = text;
		_path = path;
		_sourceName = path ?? "<text>";
		_including = including;
		Next();
	}

	/// <summary>Parses a whole file into <paramref name="root"/>.</summary>
	public static void ParseFile(string text, string? path, OTGroupNode root)
	{
		var including = new HashSet<string>(StringComparer.Ordinal);
		if (path != null)
			including.Add(Path.GetFullPath(path));
		new OTParser(text, path, including).ParseEntries(root, true);
	}

	/// <summary>Parses entries (for a group) or items (for a list) that are added to an existing tree.</summary>
	public static List<OTNode> ParseFragment(string text, bool asItems, string? path)
	{
		var parser = new OTParser(text, path, new HashSet<string>(StringComparer.Ordinal));
		if (asItems)
		{
			var list = new OTListNode(null);
			parser.ParseItems(list, true);
			return parser.Detach(list);
		}
		var group = new OTGroupNode(null);
		parser.ParseEntries(group, true);
		return parser.Detach(group);
	}

	List<OTNode> Detach(OTCollectionNode collection)
	{
		var nodes = collection.LocalChildren.Nodes.ToList();
		foreach (var node in nodes)
		{
			string? name = node.LocalName;
			collection.LocalChildren.Remove(node);
			node.LocalName = name;
		}
		return nodes;
	}

	void ParseEntries(OTGroupNode group, bool toEnd)
	{
		while (true)
		{
			switch (_token.Kind)
			{
				case Kind.End:
					if (!toEnd)
						throw Error("a '}' is missing");
					return;
				case Kind.RBrace:
					if (toEnd)
						throw Error("this '}' has no '{'");
					return;
				case Kind.Separator:
					Next();
					continue;
				case Kind.Word when _token.Text == "include":
					Next();
					var included = ParseIncludedFile();
					foreach (var node in included.LocalChildren.Nodes.ToList())
					{
						included.LocalChildren.Remove(node);
						AddEntry(group, node);
					}
					SkipSeparator();
					continue;
				case Kind.Word:
				case Kind.String:
					var nameToken = _token;
					Next();
					OTNode entry;
					switch (_token.Kind)
					{
						case Kind.Equals:
							Next();
							entry = ParseValue(false);
							break;
						case Kind.LBrace:
						case Kind.LBracket:
							entry = ParseValue(false);
							break;
						case Kind.Separator:
						case Kind.RBrace:
						case Kind.End:
							entry = new OTFieldNode(null, null);
							break;
						default:
							throw Error($"'=' is expected after the name '{nameToken.Text}'");
					}
					entry.LocalName = nameToken.Text;
					AddEntry(group, entry, nameToken);
					SkipSeparator();
					continue;
				default:
					throw Error("an entry name is expected");
			}
		}
	}

	void AddEntry(OTGroupNode group, OTNode entry, Token? at = null)
	{
		if (group.LocalChildren.Contains(entry.LocalName!))
			throw Error($"the entry '{entry.LocalName}' is there twice", at);
		entry.SourcePath ??= _path;
		group.LocalChildren.Add(entry);
	}

	void ParseItems(OTListNode list, bool toEnd)
	{
		while (true)
		{
			switch (_token.Kind)
			{
				case Kind.End:
					if (!toEnd)
						throw Error("a ']' is missing");
					return;
				case Kind.RBracket:
					if (toEnd)
						throw Error("this ']' has no '['");
					return;
				case Kind.Separator:
					Next();
					continue;
				default:
					var item = ParseValue(true);
					item.SourcePath = _path;
					list.LocalChildren.Add(item);
					continue;
			}
		}
	}

	OTNode ParseValue(bool inList)
	{
		var token = _token;
		switch (token.Kind)
		{
			case Kind.LBrace:
			{
				Next();
				var group = inList ? new OTListedGroupNode() : new OTGroupNode(null);
				ParseEntries(group, false);
				Next();
				return group;
			}
			case Kind.LBracket:
			{
				Next();
				var list = new OTListNode(null);
				ParseItems(list, false);
				Next();
				return list;
			}
			case Kind.At:
			{
				Next();
				if (_token.Kind != Kind.Word && _token.Kind != Kind.String)
					throw Error("a path is expected after '@'");
				string path = _token.Text;
				Next();
				if (_token.Kind == Kind.LBrace)
				{
					Next();
					var group = inList ? new OTListedGroupNode() : new OTGroupNode(null);
					group.BasePath = path;
					ParseEntries(group, false);
					Next();
					return group;
				}
				return new OTReferenceNode(null, path);
			}
			case Kind.String:
				Next();
				return new OTFieldNode(null, token.Text, true);
			case Kind.Word:
				Next();
				switch (token.Text)
				{
					case "null":
					case "?":
						return new OTFieldNode(null, null);
					case "include":
					{
						var included = ParseIncludedFile();
						OTGroupNode group = inList ? new OTListedGroupNode() : new OTGroupNode(null);
						foreach (var node in included.LocalChildren.Nodes.ToList())
						{
							included.LocalChildren.Remove(node);
							group.LocalChildren.Add(node);
						}
						return group;
					}
					default:
						return new OTFieldNode(null, token.Text, false);
				}
			default:
				throw Error("a value is expected");
		}
	}

	OTGroupNode ParseIncludedFile()
	{
		if (_token.Kind != Kind.String && _token.Kind != Kind.Word)
			throw Error("a file name is expected after 'include'");
		string relative = _token.Text;
		var at = _token;
		Next();
		string folder = _path != null ? Path.GetDirectoryName(Path.GetFullPath(_path)) ?? "" : Directory.GetCurrentDirectory();
		string full = Path.GetFullPath(Path.Combine(folder, relative));
		if (!_including.Add(full))
			throw Error($"'{relative}' includes itself", at);
		try
		{
			if (!System.IO.File.Exists(full))
				throw Error($"the included file '{full}' doesn't exist", at);
			var root = new OTGroupNode(null);
			new OTParser(System.IO.File.ReadAllText(full), full, _including).ParseEntries(root, true);
			return root;
		}
		finally
		{
			_including.Remove(full);
		}
	}

	void SkipSeparator()
	{
		if (_token.Kind == Kind.Separator)
			Next();
	}

	FormatException Error(string message, Token? at = null)
	{
		var token = at ?? _token;
		return new FormatException($"{_sourceName}({token.Line},{token.Column}): {message}.");
	}

	// Tokens ---------------------------------------

	static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || "_.-+#/:!$%&*<>^|~?".IndexOf(c) >= 0;

	void Next()
	{
		SkipSpaceAndComments();
		var token = new Token { Line = _line, Column = _pos - _lineStart + 1 };
		if (_pos >= _text.Length)
		{
			token.Kind = Kind.End;
			token.Text = "";
			_token = token;
			return;
		}
		char c = _text[_pos];
		switch (c)
		{
			case '{': token.Kind = Kind.LBrace; break;
			case '}': token.Kind = Kind.RBrace; break;
			case '[': token.Kind = Kind.LBracket; break;
			case ']': token.Kind = Kind.RBracket; break;
			case '=': token.Kind = Kind.Equals; break;
			case ';':
			case ',': token.Kind = Kind.Separator; break;
			case '@': token.Kind = Kind.At; break;
			case '"':
			case '\'':
				token.Kind = Kind.String;
				token.Text = ReadString(c, token);
				_token = token;
				return;
			default:
				if (!IsWordChar(c))
				{
					_token = token;
					throw Error($"the character '{c}' is not expected here");
				}
				int start = _pos;
				while (_pos < _text.Length && IsWordChar(_text[_pos]) && !IsCommentStart(_pos))
					_pos++;
				token.Kind = Kind.Word;
				token.Text = _text.Substring(start, _pos - start);
				_token = token;
				return;
		}
		token.Text = c.ToString();
		_pos++;
		_token = token;
	}

	bool IsCommentStart(int pos) => _text[pos] == '/' && pos + 1 < _text.Length && (_text[pos + 1] == '/' || _text[pos + 1] == '*');

	void SkipSpaceAndComments()
	{
		while (_pos < _text.Length)
		{
			char c = _text[_pos];
			if (c == '\n')
			{
				_pos++;
				_line++;
				_lineStart = _pos;
			}
			else if (char.IsWhiteSpace(c) || c == '\uFEFF')
				_pos++;
			else if (IsCommentStart(_pos) && _text[_pos + 1] == '/')
			{
				while (_pos < _text.Length && _text[_pos] != '\n')
					_pos++;
			}
			else if (IsCommentStart(_pos))
			{
				int end = _text.IndexOf("*/", _pos + 2, StringComparison.Ordinal);
				if (end < 0)
				{
					_token = new Token { Line = _line, Column = _pos - _lineStart + 1 };
					throw Error("a '/*' comment has no '*/'");
				}
				for (int i = _pos; i < end; i++)
				{
					if (_text[i] == '\n')
					{
						_line++;
						_lineStart = i + 1;
					}
				}
				_pos = end + 2;
			}
			else
				return;
		}
	}

	string ReadString(char quote, Token start)
	{
		var sb = new StringBuilder();
		_pos++;
		while (true)
		{
			if (_pos >= _text.Length)
			{
				_token = start;
				throw Error("a string has no closing quote");
			}
			char c = _text[_pos++];
			if (c == quote)
				return sb.ToString();
			if (c == '\n')
			{
				_line++;
				_lineStart = _pos;
			}
			if (c != '\\')
			{
				sb.Append(c);
				continue;
			}
			if (_pos >= _text.Length)
				continue;
			char e = _text[_pos++];
			switch (e)
			{
				case 'n': sb.Append('\n'); break;
				case 'r': sb.Append('\r'); break;
				case 't': sb.Append('\t'); break;
				case '0': sb.Append('\0'); break;
				case 'u' when _pos + 4 <= _text.Length:
					sb.Append((char)int.Parse(_text.Substring(_pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
					_pos += 4;
					break;
				default: sb.Append(e); break;
			}
		}
	}
}
