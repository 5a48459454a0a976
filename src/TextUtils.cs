/*
 * Cleans user-entered names and chat text by keeping only letters, numbers, space separators,
 * punctuation and symbols. Most sanitizers also trim and pass the text through Truncate with a
 * limit for each kind. When the input is null or only whitespace remains, they substitute a
 * localized default. Chat text is the exception: it gets no default, so it can come back empty.
 */
using Halfling;
using Halfling.Pooling;

namespace Garvetix
{
    static class TextUtils
    {
        public static string SanitizeShipName (string shipName)
        {
            // Not trimmed or truncated, unlike the other names; null input reaches the default
            // through the null-conditional.
            shipName = shipName?.RemoveInvalidChars();
            if (string.IsNullOrWhiteSpace(shipName))
                return Localization.Strings.GetText("Misc/DefaultShipName");
            return shipName;
        }


        public static string SanitizePlayerName (string playerName)
        {
            // Trim runs before filtering, so whitespace uncovered by removed characters stays: a
            // zero-width space followed by " Bob" comes back as " Bob".
            playerName = playerName?.Trim().RemoveInvalidChars().Truncate(20);
            if (string.IsNullOrWhiteSpace(playerName))
                return Localization.Strings.GetText("Multiplayer/DefaultPlayerName");
            return playerName;
        }


        public static string SanitizeMPGameName (string gameName)
        {
            gameName = gameName?.Trim().RemoveInvalidChars().Truncate(30);
            if (string.IsNullOrWhiteSpace(gameName))
                return Localization.Strings.GetText("Multiplayer/DefaultGameName");
            return gameName;
        }


        public static string SanitizeModName (string modName)
        {
            modName = modName?.Trim().RemoveInvalidChars();
            if (string.IsNullOrWhiteSpace(modName))
                return Localization.Strings.GetText("Misc/Unknown");
            return modName;
        }


        public static string SanitizeChatText (string text) => text.Trim().RemoveInvalidChars().Truncate(200);


        /// <summary>
        /// Drops every character outside the listed categories: control characters such as tabs and
        /// newlines, format characters, combining marks, and surrogates, so characters encoded as
        /// surrogate pairs vanish entirely; "Ship\tOne" becomes "ShipOne".
        /// </summary>
        private static string RemoveInvalidChars (this string str)
        {
            using (TempStringBuilder.Alloc(out var b))
            {
                foreach (char c in str)
                {
                    switch (char.GetUnicodeCategory(c))
                    {
                        case System.Globalization.UnicodeCategory.UppercaseLetter:
                        case System.Globalization.UnicodeCategory.LowercaseLetter:
                        case System.Globalization.UnicodeCategory.TitlecaseLetter:
                        case System.Globalization.UnicodeCategory.ModifierLetter:
                        case System.Globalization.UnicodeCategory.OtherLetter:

                        case System.Globalization.UnicodeCategory.DecimalDigitNumber:
                        case System.Globalization.UnicodeCategory.LetterNumber:
                        case System.Globalization.UnicodeCategory.OtherNumber:

                        // Only space separators count as whitespace here; line and paragraph
                        // separators are dropped.
                        case System.Globalization.UnicodeCategory.SpaceSeparator:

                        case System.Globalization.UnicodeCategory.ConnectorPunctuation:
                        case System.Globalization.UnicodeCategory.DashPunctuation:
                        case System.Globalization.UnicodeCategory.OpenPunctuation:
                        case System.Globalization.UnicodeCategory.ClosePunctuation:
                        case System.Globalization.UnicodeCategory.InitialQuotePunctuation:
                        case System.Globalization.UnicodeCategory.FinalQuotePunctuation:
                        case System.Globalization.UnicodeCategory.OtherPunctuation:

                        case System.Globalization.UnicodeCategory.MathSymbol:
                        case System.Globalization.UnicodeCategory.CurrencySymbol:
                        case System.Globalization.UnicodeCategory.ModifierSymbol:
                        case System.Globalization.UnicodeCategory.OtherSymbol:
                            b.Append(c);
                            break;
                    }
                }
                return b.ToString();
            }
        }
    }
}
