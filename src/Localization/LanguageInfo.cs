/*
 * Immutable pair of a language ID and display name, both required non-null.
 */
using System;
using JetBrains.Annotations;

namespace Garvetix.Localization
{
	[PublicAPI]
	internal class LanguageInfo
	{
		[NotNull]
		public string ID { get; }

		[NotNull]
		public string Name { get; }

		public LanguageInfo([NotNull] string id, [NotNull] string name)
		{
			if (id == null)
			{
				throw new ArgumentNullException(nameof(id));
			}

			if (name == null)
			{
				throw new ArgumentNullException(nameof(name));
			}

			ID = id;
			Name = name;
		}

		public override string ToString()
		{
			// Renders the ID, a space, then the name in double quotes, so ID en and name English
			// give: en "English".
			return $@"{ID} ""{Name}""";
		}
	}
}
