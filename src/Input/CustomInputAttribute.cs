/*
 * Marks an input field with the localization keys for its display name and optional description.
 */
using Garvetix.Localization;

namespace Garvetix.Input
{
    [AttributeUsage(AttributeTargets.Field)]
    internal class CustomInputAttribute : Attribute
    {
        private readonly string _nameKey;
        private readonly string? _descKey;

        /// <summary>
        /// Looked up through Strings.KeyString on each read, which caches one KeyString per key.
        /// </summary>
        public KeyString Name => Strings.KeyString(_nameKey);
        //Is only optionally set.
        public KeyString? Description => _descKey != null ? Strings.KeyString(_descKey) : null;

        public CustomInputAttribute(string nameKey, string? descKey = null)
        {
            if (nameKey == null)
                throw new ArgumentNullException(nameof(nameKey));

            _nameKey = nameKey;
            _descKey = descKey;
        }
    }
}
