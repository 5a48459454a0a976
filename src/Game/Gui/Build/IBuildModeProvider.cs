using Garvetix.Ships;

namespace Garvetix.Game.Gui.Build;

/// <summary>
/// Tells a build state which ship it works on and how: on its blueprints or on the built ship,
/// with which mirror axes, and whether doors are added on their own.
/// </summary>
internal interface IBuildModeProvider
{
	/// <summary>
	/// The ship being built on, or null when there is none.
	/// </summary>
	Ship? Ship { get; }

	bool IsEditingBlueprints { get; }

	/// <summary>
	/// The axes parts are mirrored across, or null when mirroring is off.
	/// </summary>
	MirrorAxis? Mirror { get; }

	bool NoAutoDoors { get; }
}
