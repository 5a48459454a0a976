/*
 * Describes one serializable binding as key and mouse-button arrays. It supports order-sensitive
 * value equality, a localized " + "-joined display text, and a check of whether pressing this
 * binding would also satisfy another. CustomInput turns these into live buttons and compares them
 * with its defaults.
 */
using Garvetix.Localization;
using Halfling;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Serialization;
using System.Text;

namespace Garvetix.Input
{
    [ReflectiveSerialization(Explicit = true)]
    internal class CustomInputInfo : IEquatable<CustomInputInfo>
    {
        [Serialize(Optional = true)]
        public readonly ViKey[]? Keys;
        [Serialize(Optional = true)]
        public readonly MouseButton[]? MouseButtons;

        public CustomInputInfo(ViKey[]? keys, MouseButton[]? mouseButtons)
        {
            // Arrays are cloned so later changes to the caller's arrays don't alter a stored
            // binding.
            Keys = (ViKey[]?)keys?.Clone();
            MouseButtons = (MouseButton[]?)mouseButtons?.Clone();
        }

        public CustomInputInfo(params ViKey[]? keys)
        {
            Keys = (ViKey[]?)keys?.Clone();
        }

        public CustomInputInfo(ViKey key) => Keys = new[] { key };
        public CustomInputInfo(MouseButton mouseButton) => MouseButtons = new[] { mouseButton };
        public CustomInputInfo(ViKey key, MouseButton mouseButton) : this(key)
        {
            MouseButtons = new[] { mouseButton };
        }

        public override bool Equals(object? obj) => obj is CustomInputInfo ci && Equals(ci);

        public bool Equals(CustomInputInfo? other)
        {
            if (other == null)
                return false;

            // Null and empty arrays both count as length 0, so they compare equal. The elements
            // are then compared in order, so {LeftControl, S} differs from {S, LeftControl}.
            if ((Keys?.Length ?? 0) != (other.Keys?.Length ?? 0))
                return false;

            if ((MouseButtons?.Length ?? 0) != (other.MouseButtons?.Length ?? 0))
                return false;

            for (var i = 0; i < (Keys?.Length ?? 0); i++)
            {
                if (Keys![i] != other.Keys![i])
                    return false;
            }

            for (var i = 0; i < (MouseButtons?.Length ?? 0); i++)
            {
                if (MouseButtons![i] != other.MouseButtons![i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Throws, so instances can't serve as keys in hashed collections.
        /// </summary>
        public override int GetHashCode()
        {
            //This class can't be implemented as a record, since it has 'readonly array' members,
            //but will probably never need a hashcode anyway.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Keys come first, then mouse buttons, each shown by its localized name or by its enum
        /// name when no text exists. An info with neither yields an empty string.
        /// </summary>
        public override string ToString()
        {
            using var _ = TempStringBuilder.Alloc(out StringBuilder sb);

            if (Keys != null)
            {
                foreach (var key in Keys)
                {
                    if (sb.Length > 0)
                        sb.Append(" + ");

                    if (Strings.TryGetText("Inputs/KeyNames/" + key, out var keyString))
                        sb.Append(keyString);
                    else
                        sb.Append(key);
                }
            }
            if (MouseButtons != null)
            {
                foreach (var mb in MouseButtons)
                {
                    if (sb.Length > 0)
                        sb.Append(" + ");

                    if (Strings.TryGetText("Inputs/MouseButtonNames/" + mb, out var mouseButtonString))
                        sb.Append(mouseButtonString);
                    else
                        sb.Append(mb);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// True when every key and mouse button of other is also in this binding. If other uses
        /// exclusive modifiers, every modifier held here must also appear in other. For example,
        /// this {LeftControl, S} against other {S} gives false when exclusive and true otherwise.
        /// </summary>
        public bool WillTrigger(CustomInputInfo other, bool otherUsesExclusiveModifiers)
        {
            if (other == null)
                throw new ArgumentNullException(nameof(other));

            if (other.Keys != null)
            {
                foreach (var key in other.Keys)
                {
                    if (Keys == null || !Keys.Contains(key))
                        return false;
                }
            }

            if (other.MouseButtons != null)
            {
                foreach (var mouseButton in other.MouseButtons)
                {
                    if (MouseButtons == null || !MouseButtons.Contains(mouseButton))
                        return false;
                }
            }

            if (otherUsesExclusiveModifiers && Keys != null)
            {
                foreach (var mod in Keys)
                {
                    if (mod == ViKey.LeftControl || App.Keyboard.HotkeyExclusiveModifiers.Contains(mod.ToKey()))
                    {
                        if (other.Keys == null || !other.Keys.Contains(mod))
                            return false;
                    }
                }
            }

            return true;
        }
    }
}
