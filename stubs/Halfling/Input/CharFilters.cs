// Stands in for the missing Halfling engine: the character filters of text entry fields.
namespace Halfling.Input;

/// <summary>Takes a typed character and returns it (or a replacement) to accept it, or '\0' to refuse it.</summary>
public delegate char CharFilter(char c);

public static class CharFilters
{
	static readonly HashSet<char> s_invalidFileNameChars = new(Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }));

	public static char UnsignedInteger(char c) => c >= '0' && c <= '9' ? c : '\0';

	public static char UnsignedDecimal(char c) => (c >= '0' && c <= '9') || c == '.' ? c : '\0';

	public static char Hexadecimal(char c) =>
		(c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F') ? c : '\0';

	/// <summary>Refuses the characters a file name can't hold on any system the game runs on.</summary>
	public static char FileName(char c) => c < ' ' || s_invalidFileNameChars.Contains(c) ? '\0' : c;
}
