/*
 * Marks a field holding several inputs and carries localization keys whose texts are formatted
 * with per-entry arguments, such as an index.
 */
using Garvetix.Localization;

namespace Garvetix.Input
{
    [AttributeUsage(AttributeTargets.Field)]
    internal class CustomInputArrayAttribute : Attribute
    {
        private readonly string _nameFmtKey;
        private readonly string? _descFmtKey;

        public int IndexOffset { get; set; }

        public CustomInputArrayAttribute(string nameFmtKey, string? descFmtKey = null)
        {
            if (nameFmtKey == null)
                throw new ArgumentNullException(nameof(nameFmtKey));

            _nameFmtKey = nameFmtKey;
            _descFmtKey = descFmtKey;
        }

        public FormattedKeyString FormatName(params object[] args) => new FormattedKeyString(_nameFmtKey, args);

        /// <summary>
        /// Returns null when the attribute was made without a description key; the name key is
        /// required.
        /// </summary>
        public FormattedKeyString? FormatDescription(params object[] args) => _descFmtKey != null ? new FormattedKeyString(_descFmtKey, args) : null;
    }
}
