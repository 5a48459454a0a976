/*
 * Holds a localization key with positional arguments and keeps its formatted text current. The
 * constructor formats once through Strings.FormatText and weakly subscribes to
 * Strings.LanguageLoaded. Each language load reformats from Key and Args, and TextChanged is
 * raised only when the new text differs from the old.
 */
using System;
using System.Reflection;
using Halfling.Events;
using Halfling.Gui.Components.Text;
using Halfling.PortableHashing;
using JetBrains.Annotations;

namespace Garvetix.Localization
{
	[PublicAPI]
	internal class FormattedKeyString : ITextProvider, IPortableHashable
	{
		[NotNull]
		public string Key { get; set; }

		[NotNull]
		public object?[] Args { get; set; }

		[NotNull]
		public string Text { get; private set; }

		public event EventHandler<ValueChangedEventArgs<string>>? TextChanged;

		public FormattedKeyString([NotNull] string key, params object?[] args)
		{
			if (key == null)
			{
				throw new ArgumentNullException(nameof(key));
			}

			Key = key;
			// The array is stored by reference, so later edits to it change the next reformat but
			// not the current Text.
			Args = args;
			Text = Strings.FormatText(Key, args);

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
		/// Portable hashing is refused outright, so an instance placed where a portable hash is
		/// computed throws.
		/// </summary>
		int IPortableHashable.GetPortableHash(PortableHasher hasher, MemberInfo? member)
		{
			throw new NotSupportedException("Cannot portable hash FormattedKeyString objects.");
		}

		#region Event handlers

		private void OnLanguageLoaded(object? sender, EventArgs? e)
		{
			string prevText = Text;
			Text = Strings.FormatText(Key, Args);

			if (prevText != Text)
			{
				TextChanged?.Invoke(this, new ValueChangedEventArgs<string>(prevText, Text));
			}
		}

		#endregion
	}
}
