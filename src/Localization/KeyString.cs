/*
 * Wraps a single localization key whose text is resolved through Strings.GetText and resolved
 * again on every Strings.LanguageLoaded, raising TextChanged only on a real change. Equality and
 * the hash code depend on Key alone, so two instances with the same key are equal whatever their
 * current text. Serialization writes only the key, and reading hands that key back to
 * Strings.KeyString to obtain the instance.
 */
using System;
using System.Reflection;
using Halfling.Events;
using Halfling.Gui.Components.Text;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using JetBrains.Annotations;

namespace Garvetix.Localization
{
	[PublicAPI]
	internal class KeyString : ITextProvider, IGenericSerializable, IPortableHashable
	{
		[NotNull]
		public string Key { get; }

		[NotNull]
		public string Text { get; private set; }

		public event EventHandler<ValueChangedEventArgs<string>>? TextChanged;

		public KeyString([NotNull] string key)
		{
			if (key == null)
			{
				throw new ArgumentNullException(nameof(key));
			}

			Key = key;
			Text = Strings.GetText(Key);

			WeakEventHandler.SubscribeStatic<EventArgs>(
					typeof(Strings),
					nameof(Strings.LanguageLoaded),
					OnLanguageLoaded,
					false);
		}

		/// <summary>
		/// Throws on null rather than returning false; the public Equals(object) screens out null
		/// before calling this.
		/// </summary>
		protected bool Equals(KeyString other)
		{
			if (other == null)
			{
				throw new ArgumentNullException(nameof(other));
			}

			return string.Equals(Key, other.Key);
		}

		public override bool Equals(object? obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			// The exact runtime types must match, so a derived instance never equals a plain
			// KeyString with the same key.
			if (obj.GetType() != GetType())
			{
				return false;
			}

			return Equals((KeyString)obj);
		}

		public override int GetHashCode()
		{
			// Matches Equals because both use only Key, so equal instances land in the same hash
			// bucket.
			return Key.GetHashCode();
		}

		public override string ToString()
		{
			return Text;
		}

		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
		{
			writer.Write(Key);
		}

		[GenericConstructor]
		protected static KeyString? ReadFrom(GenericSerialReader reader, MemberInfo? member)
		{
			// The key is read as nullable and passed on unchecked, so null handling is left to
			// Strings.KeyString.
			string? key = reader.Read<string>();

			return Strings.KeyString(key);
		}

		/// <summary>
		/// Portable hashing is refused, even though ordinary hashing and serialization are
		/// supported.
		/// </summary>
		int IPortableHashable.GetPortableHash(PortableHasher hasher, MemberInfo? member)
		{
			throw new NotSupportedException("Cannot portable hash KeyString objects.");
		}

		#region Event handlers

		private void OnLanguageLoaded(object? sender, EventArgs? e)
		{
			string prevText = Text;
			Text = Strings.GetText(Key);

			if (prevText != Text)
			{
				TextChanged?.Invoke(this, new ValueChangedEventArgs<string>(prevText, Text));
			}
		}

		#endregion
	}
}
