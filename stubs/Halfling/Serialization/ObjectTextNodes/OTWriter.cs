// Stands in for the missing Halfling engine: the ObjectText writer and its layouts (OTFormatters).
using System.Text;

namespace Halfling.ObjectText;

/// <summary>A layout of ObjectText: one entry a line with tabs, or all on one line.</summary>
public sealed class OTFormatter
{
	internal OTFormatter(bool multiLine)
	{
		MultiLine = multiLine;
	}

	internal bool MultiLine { get; }
}

public static class OTFormatters
{
	/// <summary>One entry a line, indented with tabs; short lists of values on one line.</summary>
	public static OTFormatter HumanReadable { get; } = new(true);
	/// <summary>Everything on one line.</summary>
	public static OTFormatter Compact { get; } = new(false);
}

internal static class OTWriter
{
	public static string Write(OTGroupNode root, OTFormatter formatter)
	{
		var sb = new StringBuilder();
		WriteEntries(sb, root.LocalChildren.Nodes, formatter, 0, root.Root);
		return sb.ToString();
	}

	/// <summary>The text of some of the entries of a tree (those an included file gave it).</summary>
	public static string Write(IEnumerable<OTNode> entries, OTFormatter formatter, OTNode root)
	{
		var sb = new StringBuilder();
		WriteEntries(sb, entries, formatter, 0, root);
		return sb.ToString();
	}

	static void WriteEntries(StringBuilder sb, IEnumerable<OTNode> entries, OTFormatter f, int depth, OTNode root)
	{
		foreach (var child in entries)
		{
			if (f.MultiLine)
				sb.Append('\t', depth);
			sb.Append(FormatName(child.LocalName ?? ""));
			sb.Append(" = ");
			WriteValue(sb, child, f, depth, root);
			sb.Append(';');
			sb.Append(f.MultiLine ? "\n" : " ");
		}
	}

	static void WriteValue(StringBuilder sb, OTNode node, OTFormatter f, int depth, OTNode root)
	{
		switch (node)
		{
			case OTFieldNode field:
				sb.Append(FormatScalar(field));
				break;
			case OTReferenceNode reference:
				var target = reference.Target;
				if (target == null)
					sb.Append('@').Append(FormatName(reference.TargetPath ?? ""));
				else if (target.Root == root)
					sb.Append('@').Append(FormatName(target.Path));
				else
					WriteValue(sb, target, f, depth, root);
				break;
			case OTGroupNode group:
				if (group.BasePath != null)
					sb.Append('@').Append(FormatName(group.BasePath)).Append(' ');
				if (group.LocalChildren.Count == 0)
				{
					sb.Append("{}");
					break;
				}
				sb.Append('{').Append(f.MultiLine ? "\n" : " ");
				WriteEntries(sb, group.LocalChildren.Nodes, f, depth + 1, root);
				if (f.MultiLine)
					sb.Append('\t', depth);
				sb.Append('}');
				break;
			case OTListNode list:
				if (list.LocalChildren.Count == 0)
				{
					sb.Append("[]");
					break;
				}
				bool oneLine = !f.MultiLine || (list.LocalChildren.Count <= 8 && list.LocalChildren.Nodes.All(n => n is OTFieldNode { Value: null or { Length: < 24 } }));
				sb.Append('[');
				for (int i = 0; i < list.LocalChildren.Count; i++)
				{
					if (oneLine)
						sb.Append(i == 0 ? "" : ", ");
					else
						sb.Append('\n').Append('\t', depth + 1);
					WriteValue(sb, list.LocalChildren.Nodes[i], f, depth + 1, root);
					if (!oneLine)
						sb.Append(',');
				}
				if (!oneLine)
					sb.Append('\n').Append('\t', depth);
				sb.Append(']');
				break;
		}
	}

	static bool IsBareWord(string text)
	{
		if (text.Length == 0 || text == "null" || text == "include" || text == "?" || text == "true" || text == "false")
			return false;
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			if (!(char.IsLetterOrDigit(c) || "_.-+#/:!$%&*<>^|~?".IndexOf(c) >= 0))
				return false;
			if (c == '/' && i + 1 < text.Length && (text[i + 1] == '/' || text[i + 1] == '*'))
				return false;
		}
		return true;
	}

	internal static string FormatName(string name) => IsBareWord(name) ? name : Quote(name);

	static string FormatScalar(OTFieldNode field)
	{
		if (field.Value == null)
			return "null";
		if (field.IsString)
			return Quote(field.Value);
		return IsBareWord(field.Value) || field.Value is "true" or "false" ? field.Value : Quote(field.Value);
	}

	internal static string Quote(string text)
	{
		var sb = new StringBuilder(text.Length + 2);
		sb.Append('"');
		foreach (char c in text)
		{
			switch (c)
			{
				case '"': sb.Append("\\\""); break;
				case '\\': sb.Append("\\\\"); break;
				case '\n': sb.Append("\\n"); break;
				case '\r': sb.Append("\\r"); break;
				case '\t': sb.Append("\\t"); break;
				case '\0': sb.Append("\\0"); break;
				default:
					if (char.IsControl(c))
						sb.Append("\\u").Append(((int)c).ToString("X4"));
					else
						sb.Append(c);
					break;
			}
		}
		sb.Append('"');
		return sb.ToString();
	}
}
