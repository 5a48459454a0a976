using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ftl;

namespace Garvetix.Game.Gui.Build;

/// <summary>
/// An FTL drive among the parts a build state is about to add, so the state can mark it on the
/// ship before it is placed.
/// </summary>
internal class PendingFtlDrive
{
	public PartInfo Part { get; }

	public FtlDriveRules Rules { get; }

	public PendingFtlDrive(PartInfo part, FtlDriveRules rules)
	{
		Part = part;
		Rules = rules ?? throw new System.ArgumentNullException(nameof(rules));
	}
}
