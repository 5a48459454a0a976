using System;

namespace Garvetix.Game
{
	/// <summary>
	/// What a part targeter may pick as its target: whole ships, single parts, or both.
	/// </summary>
	[Flags]
	enum PartTargeterTypes
	{
		Ships = 1 << 0,
		Parts = 1 << 1,
	}
}
