/*
 * Base for text providers whose text comes from an overridable GetText. The value is computed on
 * first read and cached, and Reload recomputes it, raising TextChanged when it differs. Each
 * instance weakly subscribes to Strings.LanguageLoaded, so every language load triggers a Reload.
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
	internal abstract class ReloadableString : ITextProvider, IPortableHashable
	{
		/// <summary>
		/// Null means not yet computed.
		/// </summary>
		private string? _text;

		[NotNull]
		public string Text
		{
			get
			{
				if (_text == null)
				{
					_text = GetText();
				}

				return _text;
			}
		}

		public event EventHandler<ValueChangedEventArgs<string>>? TextChanged;

		/// <summary>
		/// GetText is not called here, so fields that derived constructors assign are set before
		/// the first read of Text.
		/// </summary>
		protected ReloadableString()
		{
			WeakEventHandler.SubscribeStatic<EventArgs>(
					typeof(Strings),
					nameof(Localization.Strings.LanguageLoaded),
					OnLanguageLoaded,
					false);
		}

		public void Reload()
		{
			// Reading Text first forces the lazy value; if Reload is the first access, GetText
			// runs twice and the event fires only if the two calls return different text.
			string prevText = Text;
			_text = GetText();

			if (prevText != Text)
			{
				TextChanged?.Invoke(this, new ValueChangedEventArgs<string>(prevText, Text));
			}
		}

		[NotNull]
		protected abstract string GetText();

		int IPortableHashable.GetPortableHash(PortableHasher hasher, MemberInfo? member)
		{
			throw new NotSupportedException("Cannot portable hash ReloadableString objects.");
		}

		public override string ToString()
		{
			return Text;
		}

		#region Event handlers

		private void OnLanguageLoaded(object? sender, EventArgs? e)
		{
			Reload();
		}

		#endregion
	}
}
