/*
 * Keyed localized text formatted with named arguments. The constructor copies the argument
 * dictionary, formats through Strings.NamedFormatText and weakly subscribes to
 * Strings.LanguageLoaded. Each load reformats from the stored copy and raises TextChanged only
 * when the text changed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Halfling.Events;
using Halfling.Gui.Components.Text;
using Halfling.PortableHashing;
using JetBrains.Annotations;

namespace Garvetix.Localization
{
	[PublicAPI]
	internal class NameFormattedKeyString : ITextProvider, IPortableHashable
	{
		[NotNull]
		public string Key { get; set; }

		[NotNull]
		public IDictionary<string, object?> Args { get; }

		[NotNull]
		public string Text { get; private set; }

		public event EventHandler<ValueChangedEventArgs<string>>? TextChanged;

		public NameFormattedKeyString(
				[NotNull] string key,
				[NotNull] IDictionary<string, object?> args)
		{
			if (key == null)
			{
				throw new ArgumentNullException(nameof(key));
			}

			Key = key;
			// Copying detaches Args from the caller's dictionary, so the caller's later edits are
			// not seen on reload; a null args makes the Dictionary constructor throw
			// ArgumentNullException.
			Args = new Dictionary<string, object?>(args);
			// Formats from the caller's dictionary, which at this moment holds the same entries as
			// the copy used by later reloads.
			Text = Strings.NamedFormatText(Key, args);

			WeakEventHandler.SubscribeStatic<EventArgs>(
					typeof(Strings),
					nameof(Strings.LanguageLoaded),
					OnLanguageLoaded,
					false);
		}

		public override string ToString()
		{
			return Text;
		}

		/// <summary>
		/// Portable hashing is refused for this type.
		/// </summary>
		int IPortableHashable.GetPortableHash(PortableHasher hasher, MemberInfo? member)
		{
			throw new NotSupportedException("Cannot portable hash NameFormattedKeyString objects.");
		}

		#region Event handlers

		private void OnLanguageLoaded(object? sender, EventArgs? e)
		{
			string prevText = Text;
			Text = Strings.NamedFormatText(Key, Args);

			if (prevText != Text)
			{
				TextChanged?.Invoke(this, new ValueChangedEventArgs<string>(prevText, Text));
			}
		}

		#endregion
	}
}
