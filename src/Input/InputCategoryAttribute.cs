/*
 * Marks a class with the localization key of its input category's display name; a null key throws.
 */
using Garvetix.Localization;

namespace Garvetix.Input
{
    [AttributeUsage(AttributeTargets.Class)]
    internal class InputCategoryAttribute : Attribute
    {
        private readonly string _nameKey;

        public KeyString Name => Strings.KeyString(_nameKey);

        public InputCategoryAttribute(string nameKey)
        {
            if (nameKey == null)
                throw new ArgumentNullException(nameof(nameKey));

            _nameKey = nameKey;
        }
    }
}
