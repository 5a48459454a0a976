/*
 * A ReloadableString whose text comes from a supplied delegate, called on the first read of Text
 * and again on each Reload.
 */
using System;
using JetBrains.Annotations;

namespace Garvetix.Localization
{
	[PublicAPI]
	internal class ReloadableFuncString : ReloadableString
	{
		private readonly Func<string> _getText;

		public ReloadableFuncString([NotNull] Func<string> getText)
		{
			if (getText == null)
			{
				throw new ArgumentNullException(nameof(getText));
			}

			_getText = getText;
		}

		protected override string GetText()
		{
			return _getText();
		}
	}
}
